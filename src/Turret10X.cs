/*
 * Turret for the objective whose position comes from the objective10X configuration field. The
 * constructor's 3 holds only until GetConfigParameters loads the file, and Initialize then copies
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
	/// Summary description for Turret10X.
	/// </summary>
	public class Turret10X : Turret
	{
		public Turret10X()
		{
			objectivePosition=3;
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

			objectivePosition = tser.objective10X;
			return true;
    	
		}
	}
}
