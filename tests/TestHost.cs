/*
 * Gives every test in the "Plugin" collection one started plug-in on a fresh database file, plus
 * helpers that run parameterized SQL directly. The fixture deletes the configured database file
 * and then starts the plug-in. xUnit builds the fixture once for the collection and disposes it
 * after the last test, which stops the plug-in. Resolve reads from the plug-in's static container,
 * so tests use it only while the plug-in is running.
 */
using System;
using System.Data;
using System.IO;
using ValteMex.Orion.Common;
using Xunit;
using Unity;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    /// <summary>
    /// Starts the plug-in once on a new database for the tests of the "Plugin" collection.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        public PluginFixture()
        {
            // The file name comes from the DatabaseFile app setting and is taken relative to the
            // test binaries' folder, not the working directory.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, System.Configuration.ConfigurationManager.AppSettings["DatabaseFile"]);
            if (File.Exists(file))
                File.Delete(file);
            // The file is deleted before Start, so the tests never see rows left by an earlier
            // run.
            Plugin = new NPMBusinessLayerPlugin();
            Plugin.Start();
        }

        public NPMBusinessLayerPlugin Plugin { get; private set; }

        public T Resolve<T>()
        {
            // The container is reached through the type, not through the Plugin property.
            return NPMBusinessLayerPlugin.Container.Resolve<T>();
        }

        public void Dispose()
        {
            Plugin.Stop();
        }
    }

    /// <summary>
    /// The name must match the [Collection("Plugin")] attribute on the test classes. xUnit then
    /// shares one PluginFixture across those classes and does not run them in parallel.
    /// </summary>
    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    /// <summary>
    /// Writes the platform's rows that the tests need, straight into the database.
    /// </summary>
    internal static class Db
    {
        public static object Scalar(string sql, params object[] nameValuePairs)
        {
            using (var cmd = SqlHelper.GetTextCommand(sql))
            {
                // Arguments come in name, value pairs. For example, ("@id", 5) adds @id=5. A null
                // value becomes DBNull.Value, so it is sent as SQL NULL.
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1] ?? DBNull.Value);
                return SqlHelper.ExecuteScalar(cmd);
            }
        }

        public static DataTable Table(string sql, params object[] nameValuePairs)
        {
            using (var cmd = SqlHelper.GetTextCommand(sql))
            {
                // Uses the same pairing as Scalar, but the whole result set comes back as a
                // DataTable.
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                    cmd.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1] ?? DBNull.Value);
                return SqlHelper.ExecuteDataTable(cmd);
            }
        }

        /// <summary>
        /// A managed SNMP v2c node polled by this machine's engine (EngineID 1); returns its id.
        /// </summary>
        public static int AddNode(string caption, int engineId = 1, bool unmanaged = false)
        {
            // SCOPE_IDENTITY in the same batch returns the new NodeID as a decimal, hence
            // Convert.ToInt32. Only the caption, UnManaged and EngineID vary between calls; the
            // other columns are fixed.
            return Convert.ToInt32(Scalar(@"INSERT INTO Nodes (Caption, IP_Address, UnManaged, EngineID, Community, SNMPVersion, AgentPort, StatCollection, Status)
VALUES (@Caption, '127.0.0.1', @UnManaged, @EngineID, 'public', 2, 161, 10, 1)
SELECT SCOPE_IDENTITY()", "@Caption", caption, "@UnManaged", unmanaged, "@EngineID", engineId));
        }
    }
}
