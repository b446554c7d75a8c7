/*
 * Turret for the objective whose position comes from the objective2X configuration field. The
 * constructor's 1 holds only until GetConfigParameters loads the file, and Initialize then copies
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
	/// Summary description for Turret2X.
	/// </summary>
	public class Turret2X : Turret
	{
		public Turret2X()
		{
			objectivePosition=1;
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

			objectivePosition = tser.objective2X;
			return true;
    	
		}
	}
}
