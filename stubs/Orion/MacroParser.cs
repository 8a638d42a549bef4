// Stand-in for the platform's macro processor: resolves ${...} macros of a node or interface from
// the database through the SQL Server stand-in.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using ValteMex.Orion.Common;

namespace ValteMex.Orion.MacroProcessor
{
    /// <summary>
    /// Replaces ${Name} macros with the named column of the active node or interface; NodeName,
    /// NodeID and, for interfaces, InterfaceName come from the properties set on the parser.
    /// Macros it cannot resolve stay as they are.
    /// </summary>
    public class MacroParser
    {
        public SqlConnection MyDBConnection { get; set; }
        public string ObjectType { get; set; }
        public string ActiveObject { get; set; }
        public int NodeID { get; set; }
        public string NodeName { get; set; }
        public string NetObjectID { get; set; }
        public string NetObjectName { get; set; }

        public string ParseMacros(string text, bool escapeValues)
        {
            DataRow node = Row("SELECT * FROM Nodes WHERE NodeID=@ID", NodeID);
            DataRow netObject = ObjectType == "Interface"
                ? Row("SELECT * FROM Interfaces WHERE InterfaceID=@ID", Convert.ToInt32(NetObjectID))
                : null;
            return Regex.Replace(text ?? string.Empty, @"\$\{([^}]*)\}", m =>
            {
                string name = m.Groups[1].Value.Trim();
                if (name.Equals("NodeName", StringComparison.OrdinalIgnoreCase))
                    return NodeName;
                if (name.Equals("NodeID", StringComparison.OrdinalIgnoreCase))
                    return NodeID.ToString();
                if (netObject != null && name.Equals("InterfaceName", StringComparison.OrdinalIgnoreCase))
                    return NetObjectName;
                foreach (DataRow row in new[] { netObject, node })
                {
                    if (row != null && row.Table.Columns.Contains(name))
                        return Convert.ToString(row[name], System.Globalization.CultureInfo.InvariantCulture);
                }
                return m.Value;
            });
        }

        private static DataRow Row(string sql, int id)
        {
            using (SqlCommand cmd = SqlHelper.GetTextCommand(sql))
            {
                cmd.Parameters.AddWithValue("@ID", id);
                DataTable table = SqlHelper.ExecuteDataTable(cmd);
                return table.Rows.Count == 0 ? null : table.Rows[0];
            }
        }
    }
}
