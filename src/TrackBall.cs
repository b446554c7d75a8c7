/*
 * Polls a trackball device over the firmware link and turns its replies into stage-position and
 * lens-change callbacks. Initialize loads the command strings from hardwareoperations.xml and the
 * objectives' turret positions from the turret configuration. A switch-on through Execute sends
 * the on command with the registration step limits and starts a 200 ms timer. On each tick,
 * timerProcedure pauses the timer and parses a position reply through QueryTrackBall. It then
 * reports motion start, moves and stop through actioncallbackMethod, requests a lens change when
 * the reported target changes, and restarts the timer only while still switched on; timerLock
 * orders timer disposal against those restarts.
 */
using System;
using System.Threading;
using FileManager;
using System.Xml.Serialization;
using CommonTypesParms;
using HardwareBase;
using JH.CommBase;

namespace Hardware
{
	/// <summary>
	/// This class defines a trackball.
	/// </summary>
	public class TrackBall : Instrument, ICloneable
	{
		/// <summary>
		/// Indexes into tbExecutionCommands. Initialize copies the command ID 4 strings in file
		/// order, so that order must be SwitchOn, SwitchOff, SwitchOnEx, position.
		/// </summary>
		private enum tbExeCommandIndex
		{
			SwitchOn,
			SwitchOff,
			SwitchOnEx,
			position,
		}
		//private variables
		private Timer queryTimer;
		private TimerCallback timerDelegate;
		private AutoResetEvent autoEvent;
		private object timerLock = new object();
		/// <summary>
		/// Last position parsed by QueryTrackBall, already scaled by micronPerStep and reduced by
		/// parX/parY. Each tick compares the new values with these to detect motion.
		/// </summary>
		private float curXPos;
		private float curYPos;
		private bool stageMoving = false;
		private string[] tbExecutionCommands = new string[4];
		/// <summary>
		/// Scale and offsets set by hcSetMicronPerStep. The defaults of 1 and 0 pass the raw reply
		/// values through unchanged.
		/// </summary>
		private float micronPerStep=1;
		private float parX=0, parY=0;
		/// <summary>
		/// Last target digit seen in a reply. A lens change is requested only when a nonzero target
		/// differs from it.
		/// </summary>
		private int newObjPosition=0;
		/// <summary>
		/// Turret position of each objective, index 0 to 6 in the order objective2X to
		/// objective100X. GetNextObjective treats 0 as an empty slot and returns an index into this
		/// array.
		/// </summary>
		private int[] objPosition = new int[7];
		// Memory registration parameters.
		private int minRegStepX=100000;
		private int maxRegStepX=250000;
		private int minRegStepY=100000;
		private int maxRegStepY=250000;

		/// <summary>
		/// Read by timerProcedure on the timer thread; clearing it stops the timer from being
		/// restarted.
		/// </summary>
		private bool _isSwitchedOn=false;
		/// <summary>
		/// Set while a tick is running so that an overlapping tick returns at once.
		/// </summary>
		private bool procRunning=false;

		/// <summary>
		/// Constructor.
		/// </summary>
		public TrackBall()
		{
			// Only the callback is prepared here; queryTimer stays null until the first switch-on
			// calls StartQueryTimer.
			timerDelegate = new TimerCallback(timerProcedure);
			autoEvent = new AutoResetEvent(false);
		}

		/// <summary>
		/// Initializes the trackball variables and puts it in the "CurrentState"
		/// position.
		/// </summary>
		/// <returns></returns>
		public override bool Initialize()
		{
			// Relative path, resolved against the working directory; the FileStream is opened
			// outside the try, so a missing file throws its own IO exception.
			string xmlfilename = "hardwareoperations.xml";

            System.IO.FileStream fs = new System.IO.FileStream(xmlfilename, System.IO.FileMode.Open, System.IO.FileAccess.Read);

			FileManager.HardwareOperations hops;

			try
			{
				XmlSerializer s = new XmlSerializer(typeof(HardwareOperations));
				hops = (HardwareOperations)s.Deserialize(fs);
				fs.Close();
			}
			catch
			{
                fs.Close();
				string msg = firmwareComm.log.GetMessage(msgID.XMLDeserializeError);
				throw new System.Exception(string.Format(msg, "Trackball", xmlfilename));
			}

			for (int i=0; i < hops.Commands.Length; i++)
			{
				if (hops.Commands[i].HardwareType == (int) hardwareType.Trackball)
				{
					int j=0;
					switch (hops.Commands[i].CommandID)
					{
						case 4:
							for(int k=0;k<hops.Commands[i].Commandstrings.Length;k++)
							{
								// j restarts at 0 for each matching entry, so a later ID 4 entry
								// overwrites an earlier one, and more than four strings would
								// overrun the array.
								tbExecutionCommands[j++] = hops.Commands[i].Commandstrings[k];
							}
							break;
					}
				}
			}


			GetConfigurationParameters();

			CurrentState = (hardwareState.HardwareIdle);
			this.Type = hardwareType.Trackball;

			return true;
		}

		/// <summary>
		/// Shuts down the stage in a legal state, i.e. puts it asleep if it is awake and
		/// does not allow the computer to shutdown if the stage is at risk.
		/// </summary>
		/// <returns></returns>
		public override bool Shutdown()
		{
			try
			{
				if (_isSwitchedOn)
				{
					// Cleared before disposing so a tick already running skips its restart.
					_isSwitchedOn=false;
					lock (timerLock) queryTimer.Dispose();

					// The plain off command is sent only in the normal critical state; any
					// exception is swallowed and Shutdown still returns true.
					if (_CriticalState == hardwareCriticalState.HCSNormal)
						SendCommandOnOff(false, false);
				}
			}
			catch
			{}

			return true;
		}

		/// <summary>
		/// Execute a given command with its associated parameters.
		/// </summary>
		/// <param name="action"></param>
		/// <param name="command"></param>
		/// <param name="parmsIn"></param>
		/// <param name="parms"></param>
		/// <returns></returns>
		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters parmsIn, 
			out HardwareParameters parms)
		{
			HardwareParameters tmpParms=new HardwareParameters();
			parms = tmpParms;

			if(_CriticalState != hardwareCriticalState.HCSNormal)
				return false;

			// Sets the static mode shared by every Instrument, not just this one.
			Instrument.mode = comPort.enmCOMMode.SEND_CMD_ONLY;

			try
			{
				if (action == hardwareAction.haSwitchOnOff)
				{
					switch (command)
					{
						case hardwareCommands.hcSwitchOnOff:
							if (parmsIn != null)
							{
								// Max limits come from the int fields and min limits from the
								// single fields, truncated to int. OnOff equal to 1 switches on;
								// any other value switches off.
								maxRegStepX=parmsIn.intValue1;
								maxRegStepY=parmsIn.intValue2;
								minRegStepX=(int)parmsIn.singleValue1;
								minRegStepY=(int)parmsIn.singleValue2; 
								SwitchOnOff(parmsIn.OnOff);
							}
							break;
					}
				}
				else if (action == hardwareAction.haSetMovePositions)
				{
					switch (command)
					{
						case hardwareCommands.hcSetMicronPerStep:
							if (parmsIn != null)
							{
								parX=parmsIn.PositionX;
								parY=parmsIn.PositionY;
								micronPerStep=parmsIn.singleValue1;
							}
							break;
					}
				}
				else if (action == hardwareAction.haGetPositions)
				{
					switch (command)
					{
						case hardwareCommands.hcGetPosXYAbs:
							// Example: micronPerStep 2, raw field 100, parX 50 gives curXPos 150.
							// boolValue true returns 150, false adds parX back and returns 200.
							if (parmsIn.boolValue)
							{
								tmpParms.PositionX=curXPos;
								tmpParms.PositionY=curYPos;
							}
							else
							{
								tmpParms.PositionX=curXPos+parX;
								tmpParms.PositionY=curYPos+parY;
							}
							break;
					}
				}

			}
			catch (Exception ex)
			{
				// The exception is logged with action and command, then rethrown to the caller.
				string msg=firmwareComm.log.GetLogMessage(msgID.LogExecOp);
				firmwareComm.log.WriteToLog(string.Format(msg, "Trackball",action,command));
				firmwareComm.log.WriteToLog(ex.Message);
				parms = tmpParms;
				throw ex;
			}

			parms = tmpParms;
			return true;
		}

		/// <summary>
		/// Get the configuration parameters for the stage.
		/// </summary>
		/// <returns></returns>
		private bool GetConfigurationParameters()
		{
			string configfile = files.GetXMLFilename(XMLFile.Turret,false);
			System.IO.FileStream fs = new System.IO.FileStream(configfile,System.IO.FileMode.Open);
			turretSerializer tser;

			try
			{
				XmlSerializer s = new XmlSerializer(typeof(turretSerializer));
				tser = (turretSerializer)s.Deserialize(fs);
				fs.Close();
			}
			catch
			{
                fs.Close();
				string msg = firmwareComm.log.GetMessage(msgID.XMLDeserializeError);
				throw new System.Exception(string.Format(msg, "Trackball", configfile));
			}

			// Turret positions are copied from the turret configuration; the file is read through
			// the same pattern as Initialize.
			objPosition[0]=tser.objective2X;
			objPosition[1]=tser.objective4X;
			objPosition[2]=tser.objective10X;
			objPosition[3]=tser.objective20X;
			objPosition[4]=tser.objective40X;
			objPosition[5]=tser.objective60X;
			objPosition[6]=tser.objective100X;

			return true;
		}

		/// <summary>
		/// Clone this object.
		/// </summary>
		/// <returns></returns>
		public object Clone()
		{
			return null;
		}

		/// <summary>
		/// Determines if the trackball is switched on.
		/// </summary>
		public bool isSwitchedOn
		{
			get {return _isSwitchedOn;}
		}

		#region private methods

		#region Query timer

		private void StartQueryTimer()
		{
			// The old timer is disposed first so that only one timer fires timerProcedure. Both
			// the first tick and the period are 200 ms.
			if (queryTimer != null) queryTimer.Dispose(); 
			queryTimer=new Timer(timerDelegate, autoEvent, 200, 200);
			// Reset so a flag left set by an earlier run cannot block the new timer.
			procRunning=false;
		}

		private void timerProcedure(Object stateInfo)
		{
			if (!_isSwitchedOn || procRunning || _CriticalState == hardwareCriticalState.HCSFatal)
				return;

			procRunning=true;

			// Pauses the timer so slow replies cannot stack ticks. The check runs under the lock
			// because a switch-off may have disposed the timer.
			lock (timerLock) if (_isSwitchedOn) queryTimer.Change(Timeout.Infinite, Timeout.Infinite);			

			float tmpCurXPos=0, tmpCurYPos=0;

			int curObj=0, targetObj=0;
			int newObj=0;

			string msg;

			bool ret=false;

			QueryTrackBall(out curObj, out targetObj, out tmpCurXPos, out tmpCurYPos, out ret);

			// On a failed query, the values are left unchanged, the failure is logged and polling
			// resumes.
			if (!ret) 
			{
				procRunning=false;
                firmwareComm.log.WriteToLog(msgID.QueryTrackBallFailed);
				lock (timerLock) if (_isSwitchedOn) queryTimer.Change(200,200);
				return;
			}

		
			if (targetObj!=0 && actioncallbackMethod != null && newObjPosition != targetObj)
			{
				// The result is an index into objPosition, not a turret position, and the callback
				// receives that index.
				if (GetNextObjective(curObj, targetObj, out newObj))
				{
					actioncallbackMethod(callbackAction.caChangeLens, newObj, 0);
					msg = firmwareComm.log.GetLogMessage(msgID.TrackBallCurTargetObj);
					firmwareComm.log.WriteToLog(string.Format(msg, curObj, targetObj));
					msg = firmwareComm.log.GetLogMessage(msgID.ObjChangeTostand);
					firmwareComm.log.WriteToLog(string.Format(msg, newObj));
				}
			}

			newObjPosition = targetObj;


			// Exact float comparison: any change starts or continues motion. caStageRunning fires
			// once at the start, caStageMoved on every change, and caStageStopped on the first
			// unchanged poll after motion.
			if (tmpCurXPos!=curXPos || tmpCurYPos!=curYPos)
			{
				if (!stageMoving && actioncallbackMethod != null) 
					actioncallbackMethod(callbackAction.caStageRunning,0,0);

				stageMoving=true;
				curXPos=tmpCurXPos;
				curYPos=tmpCurYPos;

				if (actioncallbackMethod != null)
					actioncallbackMethod(callbackAction.caStageMoved, tmpCurXPos, tmpCurYPos);
				
			}
			else if (stageMoving)
			{
				stageMoving=false;
				if (actioncallbackMethod != null)
					actioncallbackMethod(callbackAction.caStageStopped, curXPos, curYPos);
			}

			procRunning=false;

			// The timer is restarted only while switched on, so a switch-off during the query
			// leaves it stopped; the lock keeps a switch-off from disposing it in between.
			lock (timerLock) if (_isSwitchedOn) queryTimer.Change(200,200);
		}

		#endregion

		#region Query
		private void QueryTrackBall(out int curLens, out int targetLens, out float x, out float y,
			out bool ret)
		{
			string cmd;

			string returnString="";

			ret=false;

			curLens=0;
			targetLens=0;
			// The outputs default to the current position, so a failed parse reads as no motion.
			x = curXPos;
			y = curYPos;

			try
			{
				cmd = tbExecutionCommands[(int)tbExeCommandIndex.position];

                firmwareComm.SendCommand(cmd, comPort.enmCOMMode.SEND_CMD_ONLY, true, ref returnString);

				// The reply must hold "@t", one lens digit and two seven-character coordinate
				// fields, 17 characters from pos in all.
				if (returnString.Length > 16)
				{

					int pos = returnString.IndexOf("@t");

					if (pos >= 0)
					{
                        firmwareComm.log.WriteToLog(returnString.Substring(pos));

						char c = Convert.ToChar(returnString.Substring(pos+2,1));
						// The character's code minus 48 is split by 10. For any single digit the
						// quotient curLens is 0 and targetLens is the digit; for example, '3'
						// gives 0 and 3.
						curLens = Math.DivRem((int)c-48,10, out targetLens); 
						// Example: micronPerStep 0.5, field "0001000" and parX 20 give x = 500 −
						// 20 = 480.
						x = micronPerStep*Convert.ToSingle(returnString.Substring(pos+3,7))-parX;
                        y = micronPerStep * Convert.ToSingle(returnString.Substring(pos+10,7)) - parY;
						ret=true;
					}
				}
			}
			catch (Exception ex)
			{
                firmwareComm.log.WriteToLog(ex.Message);
			}
		}
		#endregion

		#region Switch on and off

		private void SwitchOnOff(int OnOff)
		{
			_isSwitchedOn=(OnOff==1?true:false);

			if (!_isSwitchedOn)
			{
				// The flag is cleared before disposing, so a running tick does not restart the
				// timer.
				if (queryTimer != null) lock (timerLock) queryTimer.Dispose();
				System.Threading.Thread.Sleep(10);
			}
            
            SendCommandOnOff(_isSwitchedOn, true);
            
            if (_isSwitchedOn) 
			{
				// A 30 ms wait after the on command before polling begins.
				System.Threading.Thread.Sleep(30);
				StartQueryTimer();
			}
			else 
				System.Threading.Thread.Sleep(10);
		}
		
		private void SendCommandOnOff(bool bOn, bool bOnEx)
		{
			string returnString=null;

			// Every on or off command is preceded by a 30 ms pause.
			System.Threading.Thread.Sleep(30);
			string cmd;

			if (bOn)
			{
				if (maxRegStepX<0)	maxRegStepX=0;
				if (maxRegStepY<0)	maxRegStepY=0;
				if (minRegStepX<0)	minRegStepX=0;
				if (minRegStepY<0)	minRegStepY=0; 
				if (bOnEx)
				{
					// Fields are seven-digit and zero-padded in the order minY, maxY, minX, maxX;
					// for example, 100000 becomes "0100000". Values are not capped above, so one
					// over 9,999,999 prints more than seven digits.
					cmd=tbExecutionCommands[(int)tbExeCommandIndex.SwitchOnEx]+"r"+minRegStepY.ToString("0000000")+
						maxRegStepY.ToString("0000000")+minRegStepX.ToString("0000000")+maxRegStepX.ToString("0000000");
				}
				else
					cmd=tbExecutionCommands[(int)tbExeCommandIndex.SwitchOn];
			}
			else
				cmd=tbExecutionCommands[(int)tbExeCommandIndex.SwitchOff];

			firmwareComm.SendCommand(cmd, comPort.enmCOMMode.SEND_CMD_ONLY, true, ref returnString);
		}
		#endregion Switch on and off

		#region private methods

		private bool GetNextObjective(int curposition, int position, out int objective)
		{
			int minPosition=0;
			int maxPosition=7;
			int targetMinIndex=0;
			int targetMaxIndex=0;

			objective=0;

			int i;
			// An exact match returns its index. Otherwise the loop keeps the nonzero slot with the
			// largest position below the target and the slot with the smallest position above it,
			// bounded by 0 and 7.
			for(i=0;i<7;i++)
			{
				if (objPosition[i]==position)
				{
					objective=i;
					break;
				}
				else if (objPosition[i]!=0)
				{
					if (objPosition[i] < position && objPosition[i] > minPosition) 
					{
						minPosition=objPosition[i];
						targetMinIndex=i;
					}
					else if (objPosition[i] > position && objPosition[i] < maxPosition) 
					{
						maxPosition=objPosition[i];
						targetMaxIndex=i;
					}
				}

			}
			if (i==7)
			{
				// Without a match, the forward distance on six positions picks the side. For
				// example, current 5 and target 2 gives 6+2−5 = 3, so the lower slot is chosen;
				// current 1 and target 2 gives 1, so the upper slot is chosen. The result is
				// always true.
				int diff=position >curposition? (position-curposition): (6+position-curposition);
				if (diff < 3) objective=targetMaxIndex;
				else objective=targetMinIndex;
			}

			return true;
		}
		#endregion
		#endregion private methods
	}
}
