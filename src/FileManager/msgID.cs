// Message table of the FileManager namespace: message ids and their texts.
using System.Collections.Generic;

namespace FileManager
{
    /// <summary>
    /// Ids without an explicit value are numbered from 0 in declaration order, and GetLogMessage
    /// prints that number after "#". So Gnr_Init_Cfg_Fail logs as "#0: " and laserOpsSWInterlockOn,
    /// the last implicit id, as "#99: ". Inserting or removing an id shifts the log number of every
    /// later implicit id. The comment lines between groups take no number.
    /// </summary>
    public enum msgID
    {
        // General
        Gnr_Init_Cfg_Fail,
        /// <summary>
        /// General group: numbers 0 to 4, so a "#1: " entry is Gnr_Not_Idle.
        /// </summary>
        Gnr_Not_Idle,
        Controls_serrorLog,
        Controls_serrorMethod,
        hardwareCommand,

        // Files and XML
        FILE_NOTFOUNDERR,
        /// <summary>
        /// Files and XML group: FILE_NOTFOUNDERR is 5, this is 6, and the group ends at
        /// NoInstrumentDescriptionFound, 13.
        /// </summary>
        FilReadError,
        FileMgr_XMLRead,
        FileMgr_Exception,
        XMLDataException,
        XMLDeserializeError,
        ErrorWritingXMLFile,
        ControlFileWriteError,
        NoInstrumentDescriptionFound,

        // Serial link and stepper card
        Ser_Init_Start,
        /// <summary>
        /// Serial group: Ser_Init_Start is 14, this is 15, and the group runs to
        /// StepperStatusUnknown, 21.
        /// </summary>
        Ser_Init_Success,
        /// <summary>
        /// Its text has three placeholders, {0} to {2}; string.Format throws FormatException if a
        /// caller passes fewer arguments.
        /// </summary>
        Ser_Cmd_Err,
        Ser_Exe_Fail,
        Ser_Exe_Move,
        Ser_Exe_Stop,
        ErrorStepperCardCommsDown,
        StepperStatusUnknown,

        // Cap robot
        Caprobot_Homing_Start,
        /// <summary>
        /// Cap robot: Caprobot_Homing_Start is 22 and this is 23.
        /// </summary>
        Caprobot_Homing,

        // Fluorescence
        INSTRUMENT_ERROR,
        /// <summary>
        /// Fluorescence group: INSTRUMENT_ERROR is 24, this is 25, and INSTRUMENT_TEXPSHUTTERNOTCLO
        /// ends it at 32.
        /// </summary>
        INSTRUMENT_HARDWARE_ERR,
        INSTRUMENT_INIT_COMMAND,
        INSTRUMENT_INIT_COMPLETE,
        INSTRUMENT_ERRORCOMMAND,
        INSTRUMENT_INTERNAL_ERR,
        /// <summary>
        /// Its text takes one argument, the lamp state, e.g. "on" gives "Lamp is already on.".
        /// </summary>
        INSTRUMENT_CURRENTSTATEERR,
        INSTRUMENT_TEXPLAMPNOTON,
        INSTRUMENT_TEXPSHUTTERNOTCLO,

        // Focus
        FirmwareCommunication_StopNow,
        /// <summary>
        /// Focus group: FirmwareCommunication_StopNow is 33, this is 34, up to
        /// Focus_SetMoveProfile_End at 47.
        /// </summary>
        UnexpectedFirmwareResponse,
        FirmwareCommunication_Initialize_InvalidXML,
        FirmwareCommunication_Initialize,
        FirmwareCommunication_Initialize_End,
        FirmwareCommunication_ShutDown,
        FirmwareCommunication_State,
        FocusRange,
        Focus_Exception,
        /// <summary>
        /// Both target-Z texts take the requested value first and the limit second, e.g. ("12.5",
        /// "10") gives "Target Z 12.5 is above the maximum 10; using the maximum.".
        /// </summary>
        FirmwareCommunication_targetZ,
        FirmwareCommunication_targetZMin,
        FirmwareCommunication_Home,
        FirmwareCommunication_Home_End,
        Focus_SetMoveProfile,
        Focus_SetMoveProfile_End,

        // Motorized focus drive
        Hardware_Stage_Initialize,
        /// <summary>
        /// Motorized focus drive group: Hardware_Stage_Initialize is 48, this is 49, up to
        /// Focus_HomingResult at 59. Several of its texts match Focus group texts, so only the
        /// number tells them apart in the log.
        /// </summary>
        Hardware_Stage_Shutdown,
        Exception_HardwareInitialization,
        Exception_HardwareNotReady,
        Exception_IllegalCaseSection,
        Exception_HardwareCommandExecute,
        Focus_GetParZ,
        Focus_MoveProfile,
        Focus_OutOfRangeZtarget,
        Focus_OutOfRangeZtargetMin,
        Focus_Homing,
        Focus_HomingResult,

        // Light path
        TI_LIGHTPATH_INIT,
        /// <summary>
        /// Light path group: TI_LIGHTPATH_INIT is 60, this is 61, up to HW_DEVICE_ERR at 65.
        /// </summary>
        TI_LIGHTPATH_EXIT,
        HW_EXCEPTION,
        HW_GET_CMD_INVALID,
        HW_CMD_MISMATCH,
        HW_DEVICE_ERR,

        // IR laser and microscope lamp
        InstrumentCannotExecute,
        /// <summary>
        /// IR laser and lamp group: InstrumentCannotExecute is 66, this is 67, and
        /// IRCapMissingNoSwBypass ends it at 70.
        /// </summary>
        InstrumentExecuteException,
        IRTowerTilted,
        IRCapMissingNoBypass,
        IRCapMissingNoSwBypass,

        // Stage
        HardwareStageStopped,
        /// <summary>
        /// Stage group: HardwareStageStopped is 71, this is 72, and the group ends at
        /// StageManualHomingEnd, 88.
        /// </summary>
        StageInitializeInitCommands,
        StageInitializeParamCommands,
        HardwareDeviceException,
        StageShutdownBegin,
        StageShutdownComplete,
        StageLensInvalid,
        InstrumentInUse,
        InstrumentCommandInvalid,
        ErrorStageInstrumentException,
        StageMoveParametersStart,
        StageMoveParametersDone,
        /// <summary>
        /// UVLaserCutStarted is 83; its text takes one argument, the point count.
        /// </summary>
        UVLaserCutStarted,
        UVLaserCutStopping,
        UVLaserCutStopped,
        ErrorStageTimeout,
        StageManualHomingBegin,
        StageManualHomingEnd,

        // Trackball
        LogExecOp,
        /// <summary>
        /// Trackball group: LogExecOp is 89, this is 90, and ObjChangeTostand is 92.
        /// </summary>
        QueryTrackBallFailed,
        TrackBallCurTargetObj,
        ObjChangeTostand,

        // Turret
        LogStopTurret,
        /// <summary>
        /// Turret group: LogStopTurret is 93, this is 94, and ChangingObjective is 95.
        /// </summary>
        CommandExecFailBusy,
        ChangingObjective,

        // UV laser
        exTestFail,
        /// <summary>
        /// UV laser group: exTestFail is 96, this is 97, and laserOpsSWInterlockOn is 99, the
        /// highest implicit number.
        /// </summary>
        laserOpsTowerTilt,
        laserOpsNoCapWeight,
        laserOpsSWInterlockOn,

        // Fixed numbers
        I2011 = 2011,
        /// <summary>
        /// I2011 and these ids carry explicit values, so their log numbers stay fixed when ids are
        /// added above them. All lie above the implicit range 0 to 99, so none collides with an
        /// implicit id. An id added after I9508 without a value would get 9509.
        /// </summary>
        I4035 = 4035,
        I4041 = 4041,
        I4043 = 4043,
        I9508 = 9508
    }

    /// <summary>
    /// Maps each id to its text. Most texts are composite format strings whose {n} placeholders
    /// callers fill with string.Format after GetLogMessage adds the "#n: " prefix. Instrument, for
    /// example, formats FILE_NOTFOUNDERR with "Instrument" and "SerialComm.XML", which gives "#5:
    /// Instrument: file SerialComm.XML not found or could not be read.". Texts without
    /// placeholders, such as Ser_Init_Start, can go through WriteToLog(msgID) as they are.
    /// </summary>
    public static class msgText
    {
        /// <summary>
        /// Some ids share a text: Controls_serrorLog and Ser_Exe_Fail have one, and HW_EXCEPTION
        /// and HardwareDeviceException another. Only the "#n" prefix tells them apart in the log.
        /// </summary>
        private static readonly Dictionary<msgID, string> texts;

        /// <summary>
        /// Runs once, before the first use of msgText; after that the dictionary is only read, by
        /// Get.
        /// </summary>
        static msgText()
        {
            // The collection initializer calls Add for each pair, so an id listed twice throws
            // ArgumentException here. The static constructor then fails, and every later use of
            // msgText throws TypeInitializationException.
            texts = new Dictionary<msgID, string>
            {
                { msgID.Gnr_Init_Cfg_Fail, "{0}: could not read initialization file {1}." },
                { msgID.Gnr_Not_Idle, "{0} is not idle; {1} command refused." },
                { msgID.Controls_serrorLog, "Error during {0}: {1}" },
                { msgID.Controls_serrorMethod, "Error in {0}." },
                { msgID.hardwareCommand, "Unknown hardware command in {0}." },

                { msgID.FILE_NOTFOUNDERR, "{0}: file {1} not found or could not be read." },
                { msgID.FilReadError, "{0}: error reading file {1}." },
                { msgID.FileMgr_XMLRead, "{0}: error reading XML file {1}." },
                { msgID.FileMgr_Exception, "Error loading configuration data in {0}." },
                { msgID.XMLDataException, "{0}: invalid data in XML file {1}." },
                { msgID.XMLDeserializeError, "{0}: could not deserialize XML file {1}." },
                { msgID.ErrorWritingXMLFile, "{0}: error writing XML file {1}." },
                { msgID.ControlFileWriteError, "{0}: error accessing control file {1}." },
                { msgID.NoInstrumentDescriptionFound, "{0}: no valid instrument description found in {1}." },

                { msgID.Ser_Init_Start, "Sending configuration parameters." },
                { msgID.Ser_Init_Success, "Configuration parameters sent." },
                { msgID.Ser_Cmd_Err, "{0}: error in {1} command {2}." },
                { msgID.Ser_Exe_Fail, "Error during {0}: {1}" },
                { msgID.Ser_Exe_Move, "Serial command execution started." },
                { msgID.Ser_Exe_Stop, "Serial command execution finished." },
                { msgID.ErrorStepperCardCommsDown, "Stepper card communication could not be initialized." },
                { msgID.StepperStatusUnknown, "{0}: unexpected stepper status at {1} limit." },

                { msgID.Caprobot_Homing_Start, "Cap robot homing started." },
                { msgID.Caprobot_Homing, "Cap robot homing finished." },

                { msgID.INSTRUMENT_ERROR, "{0} is not in the correct state for {1} commands." },
                { msgID.INSTRUMENT_HARDWARE_ERR, "{0}: hardware error during {1} {2}." },
                { msgID.INSTRUMENT_INIT_COMMAND, "Sending instrument initialization commands." },
                { msgID.INSTRUMENT_INIT_COMPLETE, "Instrument initialization commands complete." },
                { msgID.INSTRUMENT_ERRORCOMMAND, "Instrument command error: {0}" },
                { msgID.INSTRUMENT_INTERNAL_ERR, "Instrument internal error: {0}" },
                { msgID.INSTRUMENT_CURRENTSTATEERR, "Lamp is already {0}." },
                { msgID.INSTRUMENT_TEXPLAMPNOTON, "Timed exposure not possible: lamp is not on." },
                { msgID.INSTRUMENT_TEXPSHUTTERNOTCLO, "Timed exposure not possible: shutter is not closed." },

                { msgID.FirmwareCommunication_StopNow, "Focus stopped." },
                { msgID.UnexpectedFirmwareResponse, "{0}: unexpected firmware response at {1} limit." },
                { msgID.FirmwareCommunication_Initialize_InvalidXML, "Focus initialization failed: invalid configuration." },
                { msgID.FirmwareCommunication_Initialize, "Focus initialization started." },
                { msgID.FirmwareCommunication_Initialize_End, "Focus initialization finished." },
                { msgID.FirmwareCommunication_ShutDown, "Focus shut down." },
                { msgID.FirmwareCommunication_State, "{0} is not in the correct state for {1} commands." },
                { msgID.FocusRange, "Focus range requested for objective {0}." },
                { msgID.Focus_Exception, "{0}: error during {1} {2}." },
                { msgID.FirmwareCommunication_targetZ, "Target Z {0} is above the maximum {1}; using the maximum." },
                { msgID.FirmwareCommunication_targetZMin, "Target Z {0} is below the minimum {1}; using the minimum." },
                { msgID.FirmwareCommunication_Home, "Focus homing started." },
                { msgID.FirmwareCommunication_Home_End, "Focus homing finished." },
                { msgID.Focus_SetMoveProfile, "Setting focus move profile." },
                { msgID.Focus_SetMoveProfile_End, "Focus move profile set." },

                { msgID.Hardware_Stage_Initialize, "Focus drive initialized." },
                { msgID.Hardware_Stage_Shutdown, "Focus drive shut down." },
                { msgID.Exception_HardwareInitialization, "Exception during {0}: {1}" },
                { msgID.Exception_HardwareNotReady, "{0} is not ready for {1} commands." },
                { msgID.Exception_IllegalCaseSection, "Unsupported command in {0}." },
                { msgID.Exception_HardwareCommandExecute, "{0}: error executing {1} {2}." },
                { msgID.Focus_GetParZ, "Focus limits requested for objective {0}." },
                { msgID.Focus_MoveProfile, "Focus move profile set." },
                { msgID.Focus_OutOfRangeZtarget, "Focus target {0} is above the maximum {1}; using the maximum." },
                { msgID.Focus_OutOfRangeZtargetMin, "Focus target {0} is below the minimum {1}; using the minimum." },
                { msgID.Focus_Homing, "Focus homing started." },
                { msgID.Focus_HomingResult, "Focus homing finished." },

                { msgID.TI_LIGHTPATH_INIT, "Light path initialized." },
                { msgID.TI_LIGHTPATH_EXIT, "Light path shut down." },
                { msgID.HW_EXCEPTION, "Exception during {0}: {1}" },
                { msgID.HW_GET_CMD_INVALID, "Invalid Get command in {0}." },
                { msgID.HW_CMD_MISMATCH, "{0}: state does not allow {1} commands." },
                { msgID.HW_DEVICE_ERR, "{0}: device error during {1} {2}." },

                { msgID.InstrumentCannotExecute, "{0} is not idle and cannot run {1} commands." },
                { msgID.InstrumentExecuteException, "{0}: exception during {1} {2}." },
                { msgID.IRTowerTilted, "IR laser tower is tilted. " },
                { msgID.IRCapMissingNoBypass, "Cap weight missing and hardware interlock not bypassed." },
                { msgID.IRCapMissingNoSwBypass, "Cap weight missing and software interlock not bypassed." },

                { msgID.HardwareStageStopped, "Stage stopped." },
                { msgID.StageInitializeInitCommands, "Sending stage initialization commands." },
                { msgID.StageInitializeParamCommands, "Sending stage configuration parameters." },
                { msgID.HardwareDeviceException, "Exception during {0}: {1}" },
                { msgID.StageShutdownBegin, "Stage shutdown: saving settings." },
                { msgID.StageShutdownComplete, "Stage shutdown complete." },
                { msgID.StageLensInvalid, "Stage {0} {1}: no valid objective selected." },
                { msgID.InstrumentInUse, "{0} is in use; {1} command refused." },
                { msgID.InstrumentCommandInvalid, "Invalid command in {0}." },
                { msgID.ErrorStageInstrumentException, "{0}: exception during {1} {2}." },
                { msgID.StageMoveParametersStart, "Sending stage move parameters." },
                { msgID.StageMoveParametersDone, "Stage move parameters sent." },
                { msgID.UVLaserCutStarted, "Laser cut started with {0} points." },
                { msgID.UVLaserCutStopping, "Laser cut stopping." },
                { msgID.UVLaserCutStopped, "Laser cut stopped." },
                { msgID.ErrorStageTimeout, "Stage move timed out." },
                { msgID.StageManualHomingBegin, "Stage homing started." },
                { msgID.StageManualHomingEnd, "Stage homing finished." },

                { msgID.LogExecOp, "{0}: error during {1} {2}." },
                { msgID.QueryTrackBallFailed, "Trackball query failed." },
                { msgID.TrackBallCurTargetObj, "Trackball: current objective {0}, target objective {1}." },
                { msgID.ObjChangeTostand, "Changing objective to {0}." },

                { msgID.LogStopTurret, "Turret stopped." },
                { msgID.CommandExecFailBusy, "{0} is busy; {1} command refused." },
                { msgID.ChangingObjective, "Objective change did not complete." },

                { msgID.exTestFail, "{0}: error during {1} {2}." },
                { msgID.laserOpsTowerTilt, "Laser tower is tilted. " },
                { msgID.laserOpsNoCapWeight, "Cap weight missing and hardware interlock not bypassed." },
                { msgID.laserOpsSWInterlockOn, "Cap weight missing and software interlock is on." },

                { msgID.I2011, "{0}: configuration file {1} not found or unreadable." },
                { msgID.I4035, "{0}: instrument is not idle, {1} command refused." },
                { msgID.I4041, "{0}: error during {1} ({2})." },
                { msgID.I4043, "Turret did not reach the target position." },
                { msgID.I9508, "Turret shut down." },
            };
        }

        /// <summary>
        /// Returns the text unformatted; the number prefix and the arguments are left to LogFile
        /// and its callers.
        /// </summary>
        public static string Get(msgID id)
        {
            string text;
            if (texts.TryGetValue(id, out text))
                return text;
            // An id without an entry falls back to its enum name. A number cast to msgID that
            // matches no member falls back to its digits, e.g. (msgID)500 gives "500", which is
            // logged as "#500: 500".
            return id.ToString();
        }
    }
}
