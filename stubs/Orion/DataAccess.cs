// Stand-in for the platform's data classes (nodes, settings, limitations, engines, pollers, web
// resources): they read and write the same database through the SQL Server stand-in.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using ValteMex.Orion.Common;
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.Orion.Core.Common
{
    /// <summary>
    /// Reads nodes from the Nodes table.
    /// </summary>
    public static class NodeDAL
    {
        /// <summary>
        /// Builds a node from the current row, with its interfaces when getObjects[0] is true and its
        /// volumes when getObjects[1] is true.
        /// </summary>
        public static Node CreateNode(IDataReader reader, params bool[] getObjects)
        {
            var node = new Node
            {
                Id = Convert.ToInt32(Field(reader, "NodeID") ?? 0),
                Name = Convert.ToString(Field(reader, "Caption")),
                IpAddress = Convert.ToString(Field(reader, "IP_Address")),
                UnManaged = Convert.ToBoolean(Field(reader, "UnManaged") ?? false),
                EngineID = Convert.ToInt32(Field(reader, "EngineID") ?? 0),
                SNMPPort = Convert.ToInt32(Field(reader, "AgentPort") ?? 161),
                SNMPVersion = Convert.ToInt32(Field(reader, "SNMPVersion") ?? 0),
                StatCollection = TimeSpan.FromMinutes(Convert.ToInt32(Field(reader, "StatCollection") ?? 0)),
                SysObjectID = Convert.ToString(Field(reader, "SysObjectID")),
                ReadOnlyCredentials = new SnmpCredentials
                {
                    CommunityString = Convert.ToString(Field(reader, "Community")),
                    SNMPv3UserName = Convert.ToString(Field(reader, "SNMPV3Username")),
                    SNMPv3AuthMethod = Convert.ToString(Field(reader, "SNMPV3AuthMethod")),
                    SNMPv3AuthPassword = Convert.ToString(Field(reader, "SNMPV3AuthKey")),
                    SNMPv3PrivMethod = Convert.ToString(Field(reader, "SNMPV3PrivMethod")),
                    SNMPv3PrivPassword = Convert.ToString(Field(reader, "SNMPV3PrivKey"))
                }
            };
            var nodeId = new SqlParameter("@NodeID", node.Id);
            if (getObjects.Length > 0 && getObjects[0])
                node.Interfaces = Interfaces.FillCollection<Interfaces>(CreateInterface, "SELECT * FROM Interfaces WHERE NodeID=@NodeID", nodeId);
            if (getObjects.Length > 1 && getObjects[1])
                node.Volumes = Volumes.FillCollection<Volumes>(r => new Volume
                {
                    VolumeID = Convert.ToInt32(Field(r, "VolumeID")),
                    Caption = Convert.ToString(Field(r, "Caption"))
                }, "SELECT VolumeID, Caption FROM Volumes WHERE NodeID=@NodeID", nodeId);
            return node;
        }

        private static Interface CreateInterface(IDataReader reader)
        {
            return new Interface
            {
                InterfaceID = Convert.ToInt32(Field(reader, "InterfaceID")),
                NodeID = Convert.ToInt32(Field(reader, "NodeID")),
                InterfaceIndex = Convert.ToInt32(Field(reader, "InterfaceIndex") ?? 0),
                InterfaceName = Convert.ToString(Field(reader, "InterfaceName")),
                Caption = Convert.ToString(Field(reader, "Caption")),
                InterfaceType = Convert.ToInt32(Field(reader, "InterfaceType") ?? 0),
                InterfaceSubType = Convert.ToInt32(Field(reader, "InterfaceSubType") ?? 0),
                Status = Convert.ToInt32(Field(reader, "Status") ?? 0),
                UnManaged = Convert.ToBoolean(Field(reader, "UnManaged") ?? false),
                PollInterval = Convert.ToInt32(Field(reader, "PollInterval") ?? 0),
                StatCollection = Convert.ToInt32(Field(reader, "StatCollection") ?? 0)
            };
        }

        /// <summary>
        /// The node with this id, or null when there is none.
        /// </summary>
        public static Node GetNode(int nodeId)
        {
            using (SqlCommand cmd = SqlHelper.GetTextCommand("SELECT * FROM Nodes WHERE NodeID=@NodeID"))
            {
                cmd.Parameters.AddWithValue("@NodeID", nodeId);
                using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
                {
                    return reader.Read() ? CreateNode(reader) : null;
                }
            }
        }

        internal static object Field(IDataReader reader, string name)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                    return reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            return null;
        }
    }

    /// <summary>
    /// Reads settings from the Settings table.
    /// </summary>
    public static class SettingsDAL
    {
        /// <summary>
        /// The current value of the setting; an unknown setting throws ArgumentOutOfRangeException.
        /// </summary>
        public static string Get(string settingName)
        {
            using (SqlCommand cmd = SqlHelper.GetTextCommand("SELECT CurrentValue FROM Settings WHERE SettingID=@SettingID"))
            {
                cmd.Parameters.AddWithValue("@SettingID", settingName);
                using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
                {
                    if (!reader.Read())
                        throw new ArgumentOutOfRangeException("settingName", "Unknown setting " + settingName);
                    return reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0));
                }
            }
        }
    }

    /// <summary>
    /// Restricts queries to the nodes that a user's limitations allow.
    /// </summary>
    public static class Limitation
    {
        private static readonly Regex NodesTable = new Regex(@"\b(?:(?:LEFT|RIGHT|FULL)\s+(?:OUTER\s+)?)?(FROM|JOIN)\s+(dbo\.)?\[?Nodes\]?(?=\s)", RegexOptions.IgnoreCase);

        public static string LimitSQL(string sql)
        {
            return LimitSQL(sql, null);
        }

        /// <summary>
        /// Without limitation ids the SQL is returned unchanged; otherwise each use of the Nodes
        /// table is replaced by the nodes listed for those ids in Limitations, and an outer join of
        /// Nodes becomes an inner one, so that only the rows of those nodes stay.
        /// </summary>
        public static string LimitSQL(string sql, List<int> limitationIDs)
        {
            if (limitationIDs == null || limitationIDs.Count == 0)
                return sql;
            string ids = string.Join(",", limitationIDs.Select(id => id.ToString()).ToArray());
            return NodesTable.Replace(sql, m => m.Groups[1].Value +
                " (SELECT * FROM Nodes WHERE NodeID IN (SELECT NodeID FROM Limitations WHERE LimitationID IN (" + ids + "))) Nodes");
        }
    }
}

namespace ValteMex.Orion.Core.BusinessLayer
{
    /// <summary>
    /// Reads polling engines from the Engines table.
    /// </summary>
    public static class JobEngineDAL
    {
        /// <summary>
        /// The engine with this id; an unknown id throws ArgumentOutOfRangeException.
        /// </summary>
        public static JobEngineInfo GetEngine(int engineId)
        {
            using (SqlCommand cmd = SqlHelper.GetTextCommand("SELECT EngineID, ServerName FROM Engines WHERE EngineID=@EngineID"))
            {
                cmd.Parameters.AddWithValue("@EngineID", engineId);
                using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
                {
                    if (!reader.Read())
                        throw new ArgumentOutOfRangeException("engineId", "Engine " + engineId + " does not exist");
                    return new JobEngineInfo { HostName = Convert.ToString(reader.GetValue(1)) };
                }
            }
        }
    }
}

namespace ValteMex.Orion.Core.Common.DALs
{
    /// <summary>
    /// Base of the poller data classes.
    /// </summary>
    public class PollersDAL
    {
    }
}

namespace ValteMex.Orion.Core.BusinessLayer.DAL
{
    /// <summary>
    /// Reads web view resources and their properties.
    /// </summary>
    public static class WebResourcesDAL
    {
        /// <summary>
        /// The resources of a view that match a filter on the Resources columns.
        /// </summary>
        public static WebResources GetSpecificResources(int viewID, string resourceFilter)
        {
            string sql = "SELECT ResourceID, ViewID, ResourceName FROM Resources WHERE ViewID=@ViewID AND (" + resourceFilter + ")";
            return WebResources.FillCollection<WebResources>(
                reader => new WebResource
                {
                    ResourceID = Convert.ToInt32(reader.GetValue(0)),
                    ViewID = Convert.ToInt32(reader.GetValue(1)),
                    ResourceName = Convert.ToString(reader.GetValue(2))
                },
                sql, new SqlParameter("@ViewID", viewID));
        }

        /// <summary>
        /// The value of the first property of a resource that matches a filter, or null.
        /// </summary>
        public static string GetSpecificResourceProperty(int resourceID, string filterClause)
        {
            string sql = "SELECT PropertyValue FROM ResourceProperties WHERE ResourceID=@ResourceID AND " + filterClause;
            using (SqlCommand cmd = SqlHelper.GetTextCommand(sql))
            {
                cmd.Parameters.AddWithValue("@ResourceID", resourceID);
                object value = SqlHelper.ExecuteScalar(cmd);
                return value == null || value is DBNull ? null : Convert.ToString(value);
            }
        }
    }
}
