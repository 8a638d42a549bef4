using System;
using System.Data.SqlClient;
using System.Linq;

using ValteMex.Logging;

using ValteMex.Orion.Core.Common.Models;
using ValteMex.Orion.Core.BusinessLayer.DAL;
using ValteMex.Orion.Common;

namespace ValteMex.NPM.BusinessLayer
{
    class WebResourcesDAL
    {
        private static Log log = new Log();

        /// <summary>
        /// Retrieves all Universal Device Poller resources
        /// </summary>
        /// <param name="viewID">The view ID</param>
        /// <returns>A WebResources object containing the UDP resources for the specified view</returns>
        public static WebResources GetUDPChartResources(int viewID)
        {
            // Matches chart resources named with "Universal Device Poller" followed by "Chart",
            // but PATINDEX returning 0 drops any name that also contains "MIN/MAX" or
            // "Comparison".
            string resourceFilter = "ResourceName LIKE '%Universal Device Poller%Chart%' "
                + "AND PATINDEX ( '%MIN/MAX%', ResourceName) = 0 "
                + "AND PATINDEX ( '%Comparison%', ResourceName) = 0";

            return ValteMex.Orion.Core.BusinessLayer.DAL.WebResourcesDAL.GetSpecificResources(viewID, resourceFilter);
        }

        /// <summary>
        /// Retrieves all Tabular Universal Device Poller resources
        /// </summary>
        /// <param name="viewID">The view ID</param>
        /// <returns>A WebResources object containing the Tabular UDP resources for the specified view</returns>
        public static WebResources GetUDPTabularResources(int viewID)
        {
            // The leading wildcard also matches names with text before "Tabular", which makes it
            // broader than the gauge filter.
            string resourceFilter = "ResourceName LIKE '%Tabular Universal Device Poller%'";

            return ValteMex.Orion.Core.BusinessLayer.DAL.WebResourcesDAL.GetSpecificResources(viewID, resourceFilter);
        }

        /// <summary>
        /// Retrieves all Universal Device Poller Gauge resources
        /// </summary>
        /// <param name="viewID">The view ID</param>
        /// <returns>A WebResources object containing the UDP Gauge resources for the specified view</returns>
        public static WebResources GetUDPGaugeResources(int viewID)
        {
            //This will exclude any UDP Reports but make sure to update  if control is changed
            string resourceFilter = "ResourceName LIKE 'Universal Device Poller%Gauge'";

            // With no leading or trailing wildcard, the name must start with "Universal Device
            // Poller" and end with "Gauge" exactly.
            return ValteMex.Orion.Core.BusinessLayer.DAL.WebResourcesDAL.GetSpecificResources(viewID, resourceFilter);
        }

        /// <summary>
        /// This function will get the PollerID from a UDP resource
        /// </summary>
        /// <param name="resourceID">The resource ID</param>
        /// <returns>The PollerID as a string</returns>
        public static string GetPollerIDFromProperties(int resourceID)
        {
            // Resources store the poller under either of two property names, so both are matched
            // here and in DeleteResourcesRelatedToPoller.
            string filterClause = "(PropertyName='CustomPollerID' OR PropertyName='Pollers')";

            return ValteMex.Orion.Core.BusinessLayer.DAL.WebResourcesDAL.GetSpecificResourceProperty(resourceID, filterClause);
        }

        /// <summary>
        /// Delete resources and its properties that are related to the <paramref name="customPollerID"/>.
        /// </summary>
        /// <param name="customPollerID"></param>
        public static void DeleteResourcesRelatedToPoller(Guid customPollerID)
        {
            // Resource IDs are collected first because the ResourceProperties rows used to find
            // them are deleted in the last statement. DISTINCT keeps each ID once when both
            // properties match, as the UNIQUE column requires.
            const string sql = @"DECLARE @tempTable TABLE (ResourceID int UNIQUE)

INSERT INTO @tempTable (ResourceID)
	SELECT DISTINCT ResourceID FROM ResourceProperties WHERE (PropertyName='CustomPollerID' OR PropertyName='Pollers') 
	AND PropertyValue like @CustomPollerID

DELETE FROM Resources WHERE ResourceID in (SELECT ResourceID FROM @tempTable)
DELETE FROM ResourceProperties WHERE ResourceID in (SELECT ResourceID FROM @tempTable)";
            using (var cmd = SqlHelper.GetTextCommand(sql))
            {
                // LIKE with no wildcards acts as a plain equality test on the GUID's string form,
                // which is lowercase and hyphenated, e.g. "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx".
                cmd.Parameters.AddWithValue("@CustomPollerID", customPollerID.ToString());
                SqlHelper.ExecuteNonQuery(cmd);
            }
        }
    }
}
