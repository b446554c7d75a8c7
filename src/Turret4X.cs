/*
 * Turret for the objective whose position comes from the objective4X configuration field. The
 * constructor's 2 holds only until GetConfigParameters loads the file, and Initialize then copies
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
	/// Summary description for Turret4X.
	/// </summary>
	public class Turret4X : Turret
	{
		public Turret4X()
		{
			objectivePosition=2;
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

			objectivePosition = tser.objective4X;
			return true;
    	
		}
	}
}
