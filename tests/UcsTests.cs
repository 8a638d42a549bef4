/*
 * Checks the UCS data access layer against a live database. It covers saving a manager together
 * with its node stamp and login, reading the API timeout setting, and finding fabrics, chassis,
 * blades, fans, power supplies and events by their keys. Each test creates its own nodes with
 * Db.AddNode and its hardware rows with Row.Add, then reads them back through the IUcsDAL resolved
 * from the shared fixture. Assertions compare arrays of several fields at once, so a single
 * failure shows every mismatching value.
 */
using System;
using System.Linq;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.NPM.Common.Models;
using Xunit;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    [Collection("Plugin")]
    public class UcsTests
    {
        /// <summary>
        /// Resolved in the constructor, which xUnit runs again for every test.
        /// </summary>
        private readonly IUcsDAL dal;

        public UcsTests(PluginFixture host)
        {
            dal = host.Resolve<IUcsDAL>();
        }

        private static UCSManager Manager(int nodeId, string user)
        {
            // The password is derived from the user, so "first" gives "first-pw"; the update test
            // checks the password through this.
            return new UCSManager { NodeID = nodeId, Port = 443, Name = "ucs", Mode = "cluster", UseSSL = true, UserName = user, Password = user + "-pw" };
        }

        private static int Count(string sql, object id = null)
        {
            // The sql argument is everything after FROM: a table name, or a table with a WHERE
            // clause. @id is always passed, and a null id is sent as NULL.
            return Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM " + sql, "@id", id));
        }

        [Fact]
        public void ManagerIsSavedWithItsLoginAddedThenUpdatedInTheCredentialStore()
        {
            int nodeId = Db.AddNode("ucs-save");
            // The credential table is shared by all tests, so the test compares against the count
            // taken before the save rather than a fixed number.
            int credentials = Count("Credential");

            Assert.True(dal.InsertUpdateUCSManager(Manager(nodeId, "first"), true));

            // Passing true also reads the login. The default read leaves UserName and CredentialID
            // null and UseSSL false, but still returns Mode, as the next assert shows.
            int? credentialId = dal.GetUCSManager(nodeId, true).CredentialID;
            UCSManager brief = dal.GetUCSManager(nodeId);
            Assert.Equal(new object[] { null, null, false, "cluster" }, new object[] { brief.UserName, brief.CredentialID, brief.UseSSL, brief.Mode });
            Assert.Equal(credentials + 1, Count("Credential"));
            // Saving also stamps the node with the machine type, vendor and entity type that mark
            // it as a UCS manager.
            Assert.Equal(1, Count("Nodes WHERE NodeID=@id AND MachineType='Cisco UCS' AND Vendor='Cisco' AND EntityType='Orion.UCS'", nodeId));

            // These columns are overwritten so the second save can show what it rewrites:
            // MachineType stays 'x', while EntityType returns to 'Orion.UCS'.
            Db.Scalar("UPDATE Nodes SET MachineType='x', EntityType='x' WHERE NodeID=@id", "@id", nodeId);
            UCSManager update = Manager(nodeId, "second");
            // The existing CredentialID is passed, so this save changes that credential. The
            // unchanged count afterwards shows that no second credential was added.
            update.CredentialID = credentialId;
            update.Port = 8443;
            Assert.True(dal.InsertUpdateUCSManager(update, true));

            UCSManager read = dal.GetUCSManager(nodeId, true);
            Assert.Equal(new object[] { credentialId, "second", "second-pw", 8443, true }, new object[] { read.CredentialID, read.UserName, read.Password, read.Port, read.UseSSL });
            Assert.Equal(credentials + 1, Count("Credential"));
            Assert.Equal(1, Count("Nodes WHERE NodeID=@id AND MachineType='x' AND EntityType='Orion.UCS'", nodeId));
        }

        [Fact]
        public void SavingWithoutTheLoginKeepsTheCredentialColumnsAndReadsNoLogin()
        {
            int withLogin = Db.AddNode("ucs-keep");
            dal.InsertUpdateUCSManager(Manager(withLogin, "keep"), true);
            int? credentialId = dal.GetUCSManager(withLogin, true).CredentialID;
            // This update carries another user and UseSSL false. Because it is saved with false,
            // the stored login and SSL flag stay as they were, and only Name changes.
            UCSManager update = Manager(withLogin, "ignored");
            update.UseSSL = false;
            update.Name = "renamed";

            Assert.True(dal.InsertUpdateUCSManager(update, false));

            UCSManager read = dal.GetUCSManager(withLogin, true);
            Assert.Equal(new object[] { "renamed", credentialId, true, "keep" }, new object[] { read.Name, read.CredentialID, read.UseSSL, read.UserName });
            // A manager first saved without a login has no credential. It reads UseSSL as false
            // even though true was asked for, and its node gets no entity type.
            int bare = Db.AddNode("ucs-nologin");
            Assert.True(dal.InsertUpdateUCSManager(Manager(bare, "none"), false));
            read = dal.GetUCSManager(bare, true);
            Assert.Equal(new object[] { null, null, false }, new object[] { read.CredentialID, read.UserName, read.UseSSL });
            Assert.Equal(0, Count("Nodes WHERE NodeID=@id AND EntityType IS NOT NULL", bare));
        }

        [Theory]
        [InlineData("60", 180)]
        [InlineData(null, 240)]
        [InlineData("7.5", 240)]
        public void ApiTimeoutIsTheNodeCountTimesAWholeSettingElse240(string setting, int expected)
        {
            // Settings is one shared table, so the row is removed first and written only for the
            // cases that supply a value.
            const string id = "SWNetPerfMon-Settings-UCS API Timeout";
            Db.Scalar("DELETE FROM Settings WHERE SettingID=@id", "@id", id);
            if (setting != null)
                Row.Add("Settings", "SettingID, CurrentValue", id, setting);

            // With 3 nodes, "60" gives 3 × 60 = 180. No row, or a value that is not a whole number
            // such as "7.5", gives 240.
            Assert.Equal(expected, dal.GetUcsApiTimeout(3));
        }

        [Fact]
        public void ReadersFindTheHardwareOfAManagerByItsKeys()
        {
            int host = Db.AddNode("ucs-host"), fabricNode = Db.AddNode("ucs-fabric");
            dal.InsertUpdateUCSManager(Manager(host, "hw"), false);
            // The id returned by Row.Add is used as a key: the fabric id becomes the chassis
            // parent, and the chassis id becomes the parent of the blades and fans.
            long fabric = Row.Add("NPM_UCSFabrics", "HostNodeID, NodeID, Name", host, fabricNode, "fab-A");
            long chassis = Row.Add("NPM_UCSChassis", "ParentID, Name", fabric, "chassis-1");
            // A ParentID of -1 matches no fabric, so this chassis's net object info comes back
            // with no rows.
            long lone = Row.Add("NPM_UCSChassis", "ParentID, Name", -1, "lone");
            // Blade b is inserted before blade a, yet GetUCSBlades returns a then b. The blades
            // are therefore ordered by name, not by insertion or id.
            long bladeB = Row.Add("NPM_UCSBlades", "ParentID, Name, NodeID", chassis, "blade-b", fabricNode);
            long bladeA = Row.Add("NPM_UCSBlades", "ParentID, Name", chassis, "blade-a");
            // The fans are ordered by Module: fan-a has module 2 and fan-b has module 1, so fan1
            // comes first. ParentType 1 reads back as Chassis and 2 as Fabric.
            long fan2 = Row.Add("NPM_UCSFans", "ParentID, ParentType, Name, Module", chassis, 1, "fan-a", 2);
            long fan1 = Row.Add("NPM_UCSFans", "ParentID, ParentType, Name, Module", chassis, 1, "fan-b", 1);
            long psu = Row.Add("NPM_UCSPsus", "ParentID, ParentType, Name", fabric, 2, "psu-1");

            Assert.Equal(fabricNode, dal.GetUCSBlade(bladeB).NodeID);
            Assert.Equal(new[] { bladeA, bladeB }, dal.GetUCSBlades(chassis).Select(b => b.ID));
            Assert.Contains(chassis, dal.GetAllUCSChassis().Select(c => c.ID));
            Assert.Equal(fabric, dal.GetUCSChassis(chassis).ParentID);
            Assert.Equal(new[] { chassis }, dal.GetUCSChassisOfParent(fabric).Select(c => c.ID));
            // GetUCSFabric finds a fabric both by its node id and by its own row id.
            Assert.Equal(fabric, dal.GetUCSFabric(fabricNode).ID);
            Assert.Equal(fabricNode, dal.GetUCSFabric(fabric).NodeID);
            Assert.Equal(new[] { fabric }, dal.GetUCSFabrics(host).Select(f => f.ID));
            Assert.Equal(new[] { fan1, fan2 }, dal.GetUCSFans(chassis, UcsParentType.Chassis).Select(f => f.ID));
            Assert.Equal(UcsParentType.Chassis, dal.GetUCSFan(fan1).ParentType);
            Assert.Equal(UcsParentType.Fabric, dal.GetUCSPsu(psu).ParentType);
            Assert.Equal(psu, dal.GetUCSPsus(fabric, UcsParentType.Fabric).Single().ID);
            // Asking with the chassis parent type finds nothing, even though the parent id
            // matches.
            Assert.Empty(dal.GetUCSPsus(fabric, 1));
            // The info row links the chassis to its fabric and the fabric's host manager, giving
            // their names and the manager's node id.
            var info = dal.GetUCSChassisNetObjectInfo(chassis);
            Assert.Equal("ChassisInfo", info.TableName);
            Assert.Equal(new object[] { "chassis-1", "fab-A", host, "ucs" }, new[] { "ChassisName", "FabricName", "ManagerNodeID", "ManagerName" }.Select(c => info.Rows[0][c]));
            Assert.Equal(0, dal.GetUCSChassisNetObjectInfo(lone).Rows.Count);
        }

        [Fact]
        public void EventsAreReadByIdHostAndDnAndTheLastOnesNewestFirst()
        {
            int host = Db.AddNode("ucs-events");
            // Creates three events on one host, each created a minute after the one before. Only
            // the middle event has the chassis DN.
            long[] ids = Enumerable.Range(0, 3).Select(i => Row.Add("NPM_UCSEvents", "HostNodeID, RelatedDn, Name, Created",
                host, i == 1 ? "sys/chassis-1" : "sys", "event" + i, DateTime.Now.AddMinutes(i))).ToArray();

            Assert.Equal("event1", dal.GetUCSEvent(ids[1]).Name);
            // The ids are sorted before comparing, so the order of the unfiltered list is not
            // checked.
            Assert.Equal(ids, dal.GetUCSEvents(host).Select(e => e.EventID).OrderBy(id => id));
            Assert.Equal(ids[1], dal.GetUCSEvents(host, "sys/chassis-1").Single().EventID);
            // Asking for the last two gives newest first: event2 (+2 minutes), then event1.
            Assert.Equal(new[] { ids[2], ids[1] }, dal.GetLastXXUCSEvents(host, 2).Select(e => e.EventID));
        }

        [Fact]
        public void AParentTypeThatIsNotAUcsParentTypeReadsAsOther()
        {
            // A ParentType of 7 matches no UcsParentType. The negative ParentID keeps these rows
            // apart from those of other tests.
            Row.Add("NPM_UCSFans", "ParentID, ParentType", -7, 7);
            Row.Add("NPM_UCSPsus", "ParentID, ParentType", -7, 7);

            Assert.Equal(UcsParentType.Other, dal.GetUCSFans(-7, 7).Single().ParentType);
            Assert.Equal(UcsParentType.Other, dal.GetUCSPsus(-7, 7).Single().ParentType);
        }
    }
}
