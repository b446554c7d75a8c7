/*
 * Turret for the objective whose position comes from the objective20X configuration field. The
 * constructor's 4 holds only until GetConfigParameters loads the file, and Initialize then copies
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
	/// Summary description for Turret20X.
	/// </summary>
	public class Turret20X : Turret
	{
		public Turret20X()
		{
			objectivePosition=4;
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

			objectivePosition = tser.objective20X;
			return true;
    	
		}
	}
}
