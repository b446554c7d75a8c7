// The part a host program plays for the drivers: create each one, set what it needs, Initialize,
// Execute, Shutdown. Run it in a working directory that holds a copy of config/, with the device
// stand-in on COM3 there (see README).
using System;
using System.Collections;
using CommonTypesParms;
using Hardware;
using HardwareBase;

public static class Program
{
    /// <summary>
    /// Makes one Execute call on any driver and prints the driver's class name, the action, the
    /// command and whether Execute returned true. It returns the output parameters whatever the
    /// result, so the calls below print values from failed calls as well.
    /// </summary>
    private static HardwareParameters Run(Instrument driver, hardwareAction action, hardwareCommands command, HardwareParameters parmsIn)
    {
        HardwareParameters parms;
        bool ok = driver.Execute(action, command, parmsIn, out parms);
        Console.WriteLine("{0} {1}/{2}: {3}", driver.GetType().Name, action, command, ok ? "ok" : "failed");
        return parms;
    }

    /// <summary>
    /// This has the actionDelegate signature (callbackAction, float, float), so it can be assigned
    /// as a driver's action callback; it only prints what the driver reports.
    /// </summary>
    private static void Report(callbackAction action, float value1, float value2)
    {
        Console.WriteLine("  callback {0} {1} {2}", action, value1, value2);
    }

    public static int Main()
    {
        // Each driver below follows the same order: construct it, set lens and callbacks, call
        // Initialize, make Execute calls, then call Shutdown. The stage gets its lens and callback
        // before Initialize.
        Stage stage = new Stage();
        stage.CurrentLens = 4;
        stage.actioncallbackMethod = Report;
        stage.Initialize();
        // Objective in the request is the same 4 that CurrentLens was set to above.
        Run(stage, hardwareAction.Set, hardwareCommands.Move, new HardwareParameters { Objective = 4, PositionX = 40000, PositionY = 30000 });
        // A Get passes an empty HardwareParameters and reads the position from the returned
        // object, not from the one passed in.
        HardwareParameters p = Run(stage, hardwareAction.Get, hardwareCommands.GetPosition, new HardwareParameters());
        Console.WriteLine("  stage at {0}, {1} um", p.PositionX, p.PositionY);
        ArrayList cut = new ArrayList();
        // The three points trace an L in microns: from (40000, 30000), 80 along X to (40080,
        // 30000), then 60 along Y to (40080, 30060). Each point is marked LaserOn.
        foreach (float[] xy in new[] { new[] { 40000f, 30000f }, new[] { 40080f, 30000f }, new[] { 40080f, 30060f } })
            cut.Add(new MicronPoint { X = xy[0], Y = xy[1], LaserOn = true });
        // The point list travels in the untyped O field as an ArrayList of MicronPoint objects.
        p = Run(stage, hardwareAction.Set, hardwareCommands.UVLaserlCut, new HardwareParameters { Objective = 4, O = cut, intValue1 = 2000 });
        Console.WriteLine("  cut {0} points", p.intValue1);
        stage.Shutdown();

        Focus focus = new Focus();
        focus.CurrentLens = 4;
        focus.Initialize();
        // Focus takes its own action and command members (haExecute, arbitraryMove) where the
        // stage took Set and Move; each driver is addressed with the members it handles.
        Run(focus, hardwareAction.haExecute, hardwareCommands.arbitraryMove, new HardwareParameters { Objective = 4, PositionZ = 3000 });
        p = Run(focus, hardwareAction.haGet, hardwareCommands.position, new HardwareParameters { Objective = 4 });
        Console.WriteLine("  focus at {0} um", p.PositionZ);
        focus.Shutdown();

        CapRobot robot = new CapRobot();
        robot.actioncallbackMethod = Report;
        robot.Initialize();
        // InitCaptureDevice comes after Initialize and before any robot command.
        robot.InitCaptureDevice();
        // Commands without inputs pass null instead of a HardwareParameters.
        Run(robot, hardwareAction.actionSET, hardwareCommands.CMD_HOME, null);
        // crPosition.middle is 1, sent as intValue1.
        Run(robot, hardwareAction.actionSET, hardwareCommands.CMD_MOVEEX, new HardwareParameters { intValue1 = (int)crPosition.middle });
        p = Run(robot, hardwareAction.actionGET, hardwareCommands.CMD_GET_POSITION, null);
        Console.WriteLine("  cap robot at {0} um", p.PositionZ);
        robot.Shutdown();

        // The variable is typed as the base Turret while the object is a Turret40X.
        Turret turret = new Turret40X();
        // The turret reports through a statusDelegate (hardwareType, hardwareState). Because
        // hardwareState has several names per value, the state printed may be any of its aliases.
        turret.statuscallbackMethod = (type, state) => Console.WriteLine("  status {0} {1}", type, state);
        turret.Initialize();
        p = Run(turret, hardwareAction.haDo, hardwareCommands.hcMove, null);
        Console.WriteLine("  objective {0}", p.Objective);
        p = Run(turret, hardwareAction.haGet, hardwareCommands.hcGetPositionEx, null);
        Console.WriteLine("  position {0}, height {1}", p.Objective, p.PositionZ);
        turret.Shutdown();

        TrackBall trackball = new TrackBall();
        // Here the callback is attached after Initialize, unlike the stage and the cap robot.
        trackball.Initialize();
        trackball.actioncallbackMethod = Report;
        Run(trackball, hardwareAction.haSwitchOnOff, hardwareCommands.hcSwitchOnOff, new HardwareParameters { OnOff = 1, intValue1 = 9999999, intValue2 = 9999999 });
        // Half a second passes with the trackball switched on before its position is read.
        System.Threading.Thread.Sleep(500);
        p = Run(trackball, hardwareAction.haGetPositions, hardwareCommands.hcGetPosXYAbs, new HardwareParameters { boolValue = true });
        Console.WriteLine("  trackball at {0}, {1}", p.PositionX, p.PositionY);
        // OnOff = 0 switches it off through the same action and command that switched it on.
        Run(trackball, hardwareAction.haSwitchOnOff, hardwareCommands.hcSwitchOnOff, new HardwareParameters { OnOff = 0 });
        trackball.Shutdown();

        UVLaser uv = new UVLaser();
        uv.Initialize();
        Run(uv, hardwareAction.heCommand, hardwareCommands.heLaserPower, new HardwareParameters { Power = 40, boolValue = true });
        p = Run(uv, hardwareAction.heStatus, hardwareCommands.heLaserStatus, new HardwareParameters { boolValue = true });
        Console.WriteLine("  UV laser safe: {0} {1}", p.boolValue, p.stringValue);
        uv.Shutdown();

        IRLaser ir = new IRLaser();
        ir.Initialize();
        // Setting and reading the configuration use two different commands; the read passes null
        // and takes Power from the reply.
        Run(ir, hardwareAction.SetConfigurationElement, hardwareCommands.irLaserConfigurationSet, new HardwareParameters { intValue1 = 10, Power = 50, intValue2 = 200 });
        p = Run(ir, hardwareAction.GetConfigurationElement, hardwareCommands.irLaserConfigurationGet, null);
        Console.WriteLine("  IR laser power {0}", p.Power);
        ir.Shutdown();

        MicroscopeLamp lamp = new MicroscopeLamp();
        lamp.Initialize();
        // lampTopDiffuser is 1; the reply's singleValue1 is printed as a brightness factor.
        p = Run(lamp, hardwareAction.SetConfigurationElement, hardwareCommands.microscopeLampDiffuserSelect, new HardwareParameters { intValue1 = (int)lampDiffState.lampTopDiffuser });
        Console.WriteLine("  brightness x{0}", p.singleValue1);
        lamp.Shutdown();

        Fluorescence fluorescence = new Fluorescence();
        fluorescence.Initialize();
        Run(fluorescence, hardwareAction.SET, hardwareCommands.LAMPON, new HardwareParameters { OnOff = 1 });
        p = Run(fluorescence, hardwareAction.RETRIEVEOBJ, hardwareCommands.VERSION, null);
        Console.WriteLine("  fluorescence version {0}", p.stringValue);
        fluorescence.Shutdown();

        // All four microscope drivers are initialized before the first one is shut down, and they
        // are shut down in the reverse order of their Initialize calls.
        NikonTiFocus tiFocus = new NikonTiFocus();
        // Lens 2 here is matched by Objective = 2 in both focus requests.
        tiFocus.CurrentLens = 2;
        tiFocus.Initialize();
        Run(tiFocus, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HardwareParameters { Objective = 2, PositionZ = 3000 });
        p = Run(tiFocus, hardwareAction.Get, hardwareCommands.FocusPosZ, new HardwareParameters { Objective = 2 });
        Console.WriteLine("  microscope focus at {0} um", p.PositionZ);
        NikonTiLightPath lightPath = new NikonTiLightPath();
        lightPath.Initialize();
        Run(lightPath, hardwareAction.Set, hardwareCommands.SetLightPathIndex, new HardwareParameters { intValue1 = 1 });
        NikonTiCondenser condenser = new NikonTiCondenser();
        condenser.Initialize();
        Run(condenser, hardwareAction.SetParmsVal, hardwareCommands.SET_CONDENSER_TYPE, new HardwareParameters { intValue1 = 0, Objective = 4 });
        p = Run(condenser, hardwareAction.GetParmsVal, hardwareCommands.GET_CONDENSER_POSITION, null);
        // This expects the reply's O to hold a ComponentInfo whose Name labels the slot; the
        // filter turret below is read the same way.
        Console.WriteLine("  condenser slot {0}: {1}", p.intValue1, ((ComponentInfo)p.O).Name);
        NikonTiFluoTurret fluoTurret = new NikonTiFluoTurret();
        fluoTurret.Initialize();
        Run(fluoTurret, hardwareAction.Execute, hardwareCommands.MoveToFluoFilter, new HardwareParameters { intValue1 = 13 });
        p = Run(fluoTurret, hardwareAction.Get, hardwareCommands.Position, null);
        Console.WriteLine("  filter slot {0}: {1}", p.intValue1, ((ComponentInfo)p.O).Name);
        fluoTurret.Shutdown();
        condenser.Shutdown();
        lightPath.Shutdown();
        tiFocus.Shutdown();

        // Main returns 0 whatever Execute reported; failures show only in the console lines.
        return 0;
    }
}
