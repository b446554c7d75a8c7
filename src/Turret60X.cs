/*
 * Turret for the objective whose position comes from the objective60X configuration field. The
 * constructor's 6 holds only until GetConfigParameters loads the file, and Initialize then copies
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
	/// Summary description for Turret60X.
	/// </summary>
	public class Turret60X : Turret
	{
		public Turret60X()
		{
			objectivePosition=6;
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

			objectivePosition = tser.objective60X;
			return true;
    	
		}
	}
}
