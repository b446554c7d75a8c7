/*
 * Drives an objective turret over the firmware link; each subclass instance stands for one
 * objective, and its ID is that objective's turret position. Initialize loads the move, query and
 * stop command strings, then GetConfigParameters fills the static turretData table, Dist2Stage and
 * the 100X position shared by all instances. A move runs ChangeLens: GetCommandIndex queries the
 * current position and picks a direction, SendCommandToFirmware runs the move and query on
 * Instrument.commandThread, and ChangeLens waits for that thread and retries after timeouts. The
 * haGet commands answer position, height and magnification questions from query replies and
 * turretData.
 */
using System;
using System.Xml.Serialization;
using System.Threading;
using CommonTypesParms;
using FileManager;
using HardwareBase;
using JH.CommBase;

namespace Hardware
{
	/// <summary>
	/// The base for an objective turret.
	/// </summary>
	public class Turret : Instrument, ICloneable
	{
		/// <summary>
		/// Order must match the command ID 3 strings, which Initialize copies in file order.
		/// </summary>
		public enum moveCommandIndex
		{
			gotoPosition,
			gotoNextSlow,
			gotoPositionClkwise,
			gotoPositionCounter,
		}

		/// <summary>
		/// Column indexes into turretData; each row describes one objective slot.
		/// </summary>
		public enum tdIndex
		{
			height,
			position,
			magnification,
		}


		/// <summary>
		/// Static, so it is shared by all turrets and replaced by every GetSerializer call. It is
		/// compared with objective heights plus a depth.
		/// </summary>
		public static float Dist2Stage=55000;
		/// <summary>
		/// Rows 0 to 6 are filled by GetObjTurretInfo in GetSerializer.
		/// </summary>
		public static float[,] turretData = new float[7,3];

		public string[] stopCommands = new string[2];
		public string[] queryCommands = new string[2];
		public string[] moveCommands = new string[4];
		/// <summary>
		/// Copied into ID by Initialize and used as the move target.
		/// </summary>
		public int objectivePosition=0; // this objective position.
		public int objective100XPosition=0;
		/// <summary>
		/// Passed as the move thread's timer period; GetSerializer replaces it with ChangeLensTime.
		/// </summary>
		public int moveTime=15000;
		private int MaxRetries=3;
		private volatile bool stopRequested=false;	// set by a stop through Execute; ends a move's retries.
			
		/// <summary>
		/// Constructor
		/// </summary>
		public Turret()
		{
			queryInterval=1000;	// Moving the turret may require much time since it has only two motions, i.e. clockwise
			// and counter-clockwise. One full move may require 10 seconds.

		}

		/// <summary>
		/// Stop the current motion of the turret.
		/// </summary>
		/// <returns></returns>
		public override bool StopNow()
		{
			if (_CriticalState != hardwareCriticalState.HCSNormal)
				return false;

			// Only the first stop string is sent.
			string cmd=stopCommands[0];
			string returnString=null;
  
            firmwareComm.SendCommand(cmd, comPort.enmCOMMode.SEND_CMD_ONLY, true, ref returnString);

            firmwareComm.log.WriteToLog(msgID.LogStopTurret);
			// Sets the field directly to idle once the stop is sent.
			_currentState = hardwareState.HardwareIdle;

			return true;
		}

		/// <summary>
		/// Temporary fix for Thread not going back to HardwareIdle state at end
		/// of execution. Just make it HardwareIdle state manually
		/// in a delegate.
		/// </summary>
		/// <param name="state"></param>
		public void endOfThread(hardwareState state)
		{
			// SendCommandToFirmware puts this first in the end-method chain, so the state passed
			// from the thread is applied before any caller method.
			CurrentState=state;
		}
		public bool threadCondition(string s) {return true;}

		/// <summary>
		/// Initialize the turret.
		/// </summary>
		/// <returns></returns>
		public override bool Initialize()
		{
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
				throw new System.Exception(string.Format(msg, "Turret", xmlfilename));
			}

			for (int i=0; i < hops.Commands.Length; i++)
			{
				int j;
				if (hops.Commands[i].HardwareType == (int) hardwareType.Turret)
				{
					// IDs 3, 8 and 6 fill moveCommands, queryCommands and stopCommands, in file
					// order.
					if (hops.Commands[i].CommandID== 3)
						for(j=0;j<hops.Commands[i].Commandstrings.Length;j++)
						{
							moveCommands[j] = hops.Commands[i].Commandstrings[j];
						}
					else if (hops.Commands[i].CommandID== 8)
						for(j=0;j<hops.Commands[i].Commandstrings.Length;j++)
						{
							queryCommands[j] = hops.Commands[i].Commandstrings[j];
						}
					else if (hops.Commands[i].CommandID== 6)
						for(j=0;j<hops.Commands[i].Commandstrings.Length;j++)
						{
							stopCommands[j] = hops.Commands[i].Commandstrings[j];
						}
				}
			}

			// Must run before ID is set, because subclasses set objectivePosition here. The base
			// version leaves it at 0.
			GetConfigParameters();

			Type = hardwareType.Turret;
			CurrentState = hardwareState.HardwareIdle;
			ID = this.objectivePosition;

			CurrentState = hardwareState.HardwareIdle;

			return true;
		}

		/// <summary>
		/// Do nothing.
		/// </summary>
		/// <returns></returns>
		public override bool Shutdown()
		{
			return true;
		}

		/// <summary>
		/// Executes a command.
		/// </summary>
		/// <param name="action">The action to be performed, e.g. get, set, do.</param>
		/// <param name="command">The actual command, e.g. move.</param>
		/// <param name="parmsIn">Input parameters.</param>
		/// <param name="parms">Output parameters.</param>
		/// <returns></returns>
		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters parmsIn, 
			out HardwareParameters parms)
		{
			bool ret=true;

			HardwareParameters tmpParms=new HardwareParameters();
			parms = tmpParms;

			if(_CriticalState != hardwareCriticalState.HCSNormal)
				return false;

			try
			{

				if (action == hardwareAction.haDo)
				{
					// Only a stop is accepted while busy; any other haDo command throws.
					if (CurrentState != hardwareState.HardwareIdle && command != hardwareCommands.hcStop)
					{
						string msg=firmwareComm.log.GetMessage(msgID.CommandExecFailBusy);
						throw new System.Exception(string.Format(msg, "Turret","Execute"));
					}

					CurrentState = hardwareState.HardwareBusy;

					switch (command)
					{
						case hardwareCommands.hcStop:
							// Volatile, so a ChangeLens loop running in another call sees the stop
							// and ends its retries.
							stopRequested=true;
							StopNow();
							break;

						case hardwareCommands.hcMove:
							// On success the objective reported back is this turret's own ID.
							if (ret=ChangeLens()) tmpParms.Objective=ID;
							break;

					}
				}
				else if (action == hardwareAction.haGet)
				{	
					if (CurrentState != hardwareState.HardwareIdle)
					{
						string msg=firmwareComm.log.GetMessage(msgID.CommandExecFailBusy);
						throw new System.Exception(string.Format(msg, "Turret","Get"));
					}

					int curpos;
					float height;
					commandEndMethod = null; //set back to null for all commands except move command.

					switch (command)
					{
						case hardwareCommands.hcGetPosition:
							if (ret=GetPosition(out curpos)) tmpParms.Objective=curpos;
							break;

						case hardwareCommands.hcGetPositionEx:
							if (ret=GetPosition(out curpos))
							{
								tmpParms.Objective=curpos;
								// intValue1 receives the index of the lowest objective row, not
								// the current one.
								GetHeightInfo(curpos, out height, out tmpParms.intValue1);
								tmpParms.PositionZ=height;
							}
							break;

						case hardwareCommands.hcGetPositionTarget:
							tmpParms.Objective=objective100XPosition;
							break;
						case hardwareCommands.hcGetObjKnockStage:
							// A null input breaks out with ret still true and an empty result.
							if (parmsIn == null) break;
							ret=GetObjKnockStage(parmsIn.intValue1, parmsIn.singleValue1);
							break;
						case hardwareCommands.hcGetNextHighestMag:
							if (parmsIn == null) break;
							ret=GetNextHighestMag(parmsIn.intValue1, parmsIn.singleValue1, out tmpParms.intValue1);
							break;
						case hardwareCommands.hcGetMagRatio:
							if (parmsIn == null) break;
							ret=GetMagRatio(parmsIn.intValue1, parmsIn.intValue2, out tmpParms.singleValue1);
							break;
						default:
							break;
					}

				}

			}
			catch (Exception ex)
			{
				string msg=firmwareComm.log.GetLogMessage(msgID.LogExecOp);
				firmwareComm.log.WriteToLog(string.Format(msg, "Turret",action,command));
				firmwareComm.log.WriteToLog(ex.Message);
				parms = tmpParms;
				throw ex;
			}

			parms = tmpParms;
			return ret;
		}

		public override bool GetConfigParameters()
		{
			return true;
		}

		/// <summary>
		/// Runs the move and its query on a new thread. endOfThread restores the state when the
		/// thread ends, then an end method the caller supplied is called.
		/// </summary>
		public override bool SendCommandToFirmware(string c1, string c2, string exp, int timerperiod)
		{
			Instrument.mode = comPort.enmCOMMode.SEND_CMD_ONLY;
			Instrument.FirmwareThreadCommunication ftc = new Instrument.FirmwareThreadCommunication(c1,
				c2,exp, firmwareComm, 0);
			ftc.timerPeriod = timerperiod;
			ftc.waitBetweenCommandsPeriod = queryInterval;
			// Multicast delegate: endOfThread runs first, then the caller's end method.
			if (commandEndMethod != null)
				ftc.commandEndMethod = new instrumentDelegate(endOfThread) + commandEndMethod;
			else
				ftc.commandEndMethod = new instrumentDelegate(endOfThread);
			ftc.threadEndCondition = null;

			// Stored in a static field, so ChangeLens waits on whichever command thread was last
			// started.
			Instrument.commandThread = new Thread(new ThreadStart(ftc.FirmwareCommandThread));
			Instrument.commandThread.Start();	
			return true;
		}

		protected void GetSerializer(out FileManager.turretSerializer tser)
		{
			string configfile = files.GetXMLFilename(XMLFile.Turret,false);
			// A missing file throws from the FileStream constructor, outside the try.
			System.IO.FileStream fs = new System.IO.FileStream(configfile,System.IO.FileMode.Open);
			tser = null;
			try
			{
				XmlSerializer s = new XmlSerializer(typeof(turretSerializer));
				tser = (turretSerializer)s.Deserialize(fs);
				fs.Close();
				moveTime= tser.ChangeLensTime; 
				objective100XPosition = tser.objective100X; 
				// Fills the static table, so all turret instances see the last file read.
				tser.GetObjTurretInfo(ref turretData);
				Dist2Stage = tser.Dist2Stage;

			}
			catch (System.Exception ex)
			{
                fs.Close();
				string msg = firmwareComm.log.GetMessage(msgID.XMLDeserializeError);
				string exStr=string.Format(msg, "Turret", configfile);
                firmwareComm.log.WriteToLog(exStr);
                firmwareComm.log.WriteToLog(ex.Message);
				throw new System.Exception(exStr);
			}
		}
		private bool ChangeLens()
		{
			bool ret=false;
			moveCommandIndex cmdIndex;
			int counter=0;
			stopRequested=false;
			

			if (!GetCommandIndex(out cmdIndex))
			{
				CurrentState = hardwareState.HardwareIdle;
				return false;
			}
			
			// The move and the expected reply both end with ID; the thread treats the query plus
			// ID as the expected reply.
			string cmd1= moveCommands[(int)cmdIndex]+ID.ToString();
			string cmd2 = queryCommands[0];
			string exp = queryCommands[0] + ID.ToString();

			string msg;

			// Each retry first stops the turret and asks the caller to sleep for 1000 ms. After
			// MaxRetries timeouts, or a stop through Execute, the method throws.
			while (!ret && counter < MaxRetries && !stopRequested)
			{
				if (counter >0)
				{
					StopNow();
                    if (actioncallbackMethod != null) actioncallbackMethod(callbackAction.caSleep, 1000, 0);
					msg = firmwareComm.log.GetMessage(msgID.ChangingObjective) + string.Format(" Turret move: {0}.",counter);
					firmwareComm.log.WriteToLog(msg);
				}
				SendCommandToFirmware(cmd1, cmd2, exp, moveTime);

				// Blocks the caller, polling every 100 ms until the command thread has stopped.
				while (commandThread != null && commandThread.ThreadState != ThreadState.Stopped) {Thread.Sleep(100);}

				// timeoutFlag is shared base state, presumably set by the command thread.
				if (timeoutFlag)
				{
					counter++;
				}
				else ret=true;
			}
			// The stopped attempt ends in a timeout; the turret stays idle as the stop left it.
			if (stopRequested) _currentState = hardwareState.HardwareIdle;
            if (statuscallbackMethod != null)
            {
                // Reports idle on success, error otherwise.
                statuscallbackMethod(hardwareType.Turret, (ret) ? hardwareState.HardwareIdle : hardwareState.Error);
                statuscallbackMethod = null; // used once, then invalidate.
            }
			actioncallbackMethod = null; // always invalidate at the end of execution.
			commandEndMethod = null;
			if (!ret)
			{
				msg = firmwareComm.log.GetMessage(msgID.ChangingObjective);
			    throw new System.Exception(msg);
			}

			return ret;
		}

		private bool GetObjKnockStage (int obj, float depth)
		{
			// Example: Dist2Stage 55000 and depth 200 give a limit of 55200, so a height of 55300
			// returns true.
			return (turretData[obj,(int)tdIndex.height] > (Dist2Stage +depth));
		}

		private bool GetNextHighestMag(int obj, float depth, out int nextobj)
		{
			bool ret=false;
			// Search for the highest magnification below the current one among rows 0 to 5 with a
			// height below Dist2Stage plus depth and a positive position. Example: current 40 with
			// candidates 10 and 20 gives 20. With no candidate, nextobj is −1 and the result is
			// false.
			float curmag = turretData[obj, (int)tdIndex.magnification];
			float maxmag=0f;
			nextobj=-1;

			for (int i=0; i < 6; i++)
			{
				if (turretData[i,(int)tdIndex.magnification] < curmag &&
					turretData[i,(int)tdIndex.height] < (Dist2Stage + depth) &&
					turretData[i, (int)tdIndex.position] > 0 &&
					turretData[i, (int)tdIndex.magnification] >maxmag)
				{
					maxmag=turretData[i, (int)tdIndex.magnification];
					nextobj=i;
					ret=true;
				}
			}
			return ret;

		}

		private bool GetMagRatio(int curobj, int newobj, out float magRatio)
		{
			// A negative index on either side gives a ratio of 1. A zero current magnification
			// gives infinity or NaN, as float division does.
			if (curobj <0 || newobj <0)	magRatio=1;
			else
				magRatio=turretData[newobj,(int)tdIndex.magnification]/turretData[curobj, (int)tdIndex.magnification];

			return true;
		}

		private bool GetPosition(out int ipos)
		{
			string cmd2 = queryCommands[0];
			string reply=null;

			bool ret=false;

			int pos;
			string exp;
			int counter=0;

			int maxCounter=3;
			int sleepPeriod=10; //time in milliseconds.

			exp = queryCommands[0] + ID.ToString();

			ipos=0;

			// Up to four attempts, each sending the query and waiting 100 ms plus 10 ms.
			while (counter <= maxCounter)
			{
				counter++;
                firmwareComm.SendCommand(cmd2, comPort.enmCOMMode.SEND_CMD_ONLY, true, ref reply);
				Thread.Sleep(100);

				if (firmwareComm.commandReturnString.Length > 2)
				{
					pos = reply.IndexOf(cmd2);
					if (pos > -1) 
					{
						// Reads the single character two places after the query string's start. A
						// non-digit throws FormatException to the caller.
						ipos = Convert.ToInt32(reply.Substring(pos+2,1));
						ret=true;
						break;
					}
				}

				Thread.Sleep(sleepPeriod);

			}
			return ret;
		}

		private bool GetHeightInfo(int ipos, out float height, out int sobj)
		{
			float minHeight=100000;
			height=0;
			sobj=-1;

			// All seven rows are scanned. sobj keeps the first row with the smallest height under
			// 100000, and height takes the row whose position equals ipos, the last match winning;
			// it stays 0 if none match.
			for (int i=0;i<7;i++)
			{
				if (minHeight > turretData[i,(int)tdIndex.height])
				{
					sobj=i;
					minHeight=turretData[i,(int)tdIndex.height];
				}
				if (ipos == turretData[i,(int)tdIndex.position])
				{
					height=turretData[i,(int)tdIndex.height];
				}
			}

			return true;
		}
		private bool GetCommandIndex(out moveCommandIndex cmdIndex)
		{
			int curposition=0;
			int stepsToTarget=0;
			int stepsTo100X=0;

			cmdIndex=moveCommandIndex.gotoPositionCounter;

			// A failed position query returns false; ChangeLens then sets the turret idle.
			if (!GetPosition(out curposition)) return false;
                      
			// Steps counted downward on six positions. Example: current 2 and ID 5 give 6+2−5 = 3,
			// and current equal to ID gives 6.
			stepsToTarget = curposition > ID ? (curposition - ID): (6+curposition - ID);

			// With no 100X position to consider, the move goes clockwise when more than 3 steps
			// away, otherwise counter-clockwise, the default.
			if (objective100XPosition == 0 || objective100XPosition == ID || curposition == 0 ||curposition == objective100XPosition) 
			{
				if (stepsToTarget > 3 ) cmdIndex =moveCommandIndex.gotoPositionClkwise;
			}
			else
			{
				stepsTo100X = curposition > objective100XPosition ? (curposition - objective100XPosition): (6+curposition - objective100XPosition);
				// Goes clockwise when counting down would reach the 100X position before the
				// target.
				if (stepsToTarget > stepsTo100X) cmdIndex =moveCommandIndex.gotoPositionClkwise;
			}

			return true;
		}

		public object Clone()
		{
			return null;
		}
	}
}
