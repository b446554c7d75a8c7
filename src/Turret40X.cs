/*
 * Turret for the objective whose position comes from the objective40X configuration field. The
 * constructor's 5 holds only until GetConfigParameters loads the file, and Initialize then copies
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
	/// Summary description for Turret40X.
	/// </summary>
	public class Turret40X : Turret
	{
		public Turret40X()
		{
			objectivePosition=5;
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

			objectivePosition = tser.objective40X;
			return true;
    	
		}
	}
}
