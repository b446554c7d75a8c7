/*
 * Turret for the objective whose position comes from the objective100X configuration field. The
 * constructor's 7 holds only until GetConfigParameters loads the file, and Initialize then copies
 * the loaded value into ID.
 */
using System;
using System.Xml.Serialization;
using CommonTypesParms;
using FileManager;
using HardwareBase;

namespace Hardware
{
	/// <summary>
	/// Summary description for Turret100X.
	/// </summary>
	public class Turret100X : Turret
	{
		public Turret100X()
		{
			objectivePosition=7;
		}

		public override bool GetConfigParameters()
		{
			FileManager.turretSerializer tser;

			try
			{
				GetSerializer(out tser);
			}
			catch (System.Exception ex)
			{
				throw ex;
			}

			objectivePosition = tser.objective100X;
			return true;
    	
		}
	}
}
