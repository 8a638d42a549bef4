/*
 * Fixed timer intervals for the business layer, each a read-only property that returns a new
 * TimeSpan on every read. CheckLicenseInterval is declared public, but the class is internal, so
 * it can still be reached only from this assembly.
 */
using System;
using System.Timers;

namespace ValteMex.NPM.BusinessLayer
{
	internal static class Settings
	{
		internal static TimeSpan BusinessLayerKeepAliveTimer 
		{ 
			get 
			{
				return TimeSpan.FromSeconds(30); 
			}
		}

		internal static TimeSpan CheckNpmNodesTimer 
		{ 
			get 
			{
				return TimeSpan.FromMinutes(5); 
			}
		}

        internal static TimeSpan CheckVSANsInterfacesTimer
        {
            get
            {
                return TimeSpan.FromMinutes(9);
            }
        }

        internal static TimeSpan CreateJobsForOldCustomPollersTimer
        {
            get
            {
                return TimeSpan.FromDays(30);
            }
        }

        public static TimeSpan CheckLicenseInterval
        {
            get
            {
                return TimeSpan.FromMinutes(1);
            }
        }
	}
}
