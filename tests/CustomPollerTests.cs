/*
 * Exercises the custom poller data layer against a shared database. PollerRows builds and saves
 * pollers, enum sets, nodes, interfaces and assignments. The tests create rows through it and read
 * them back through the DAL or with raw SQL. Because all tests write into one database, names are
 * made unique, and lists are filtered down to the rows a test made before they are compared.
 * Several lists are compared in the order the DAL returns them, so poller names are chosen to sort
 * into the expected order.
 */
using System;
using System.Linq;
using ValteMex.NPM.Common.Models;
using Xunit;
using Interface = ValteMex.Orion.Core.Common.Models.Interface;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    /// <summary>
    /// Pollers, nodes, interfaces and assignments for the custom poller tests. Nodes sit on engine 2
    /// so that the assignment watcher leaves their jobs alone.
    /// </summary>
    internal static class PollerRows
    {
        /// <summary>
        /// Builds an unsaved poller with a fresh ID and every text field set to an empty string, so
        /// callers can change fields such as enums or label settings before saving it. The list
        /// tests use prefix "I" for the pollers they assign to an interface, and getType
        /// "GetSubTree" for the tabular ones.
        /// </summary>
        public static CustomPoller Poller(string name, CustomPollerType type = CustomPollerType.STATUS, string prefix = "N", string getType = "Get", string group = "g")
        {
            return new CustomPoller
            {
                CustomPollerID = Guid.NewGuid(), UniqueName = name, OID = "1.3.6.1.2.1.1.3", SNMPGetType = getType, NetObjectPrefix = prefix,
                PollerType = type, Enabled = true, TimeUnitID = 1, CustomPollerParserID = 1, GroupName = group,
                Description = "", MIB = "", Format = "", Unit = "", Formula = "", LabelDetail = ""
            };
        }

        /// <summary>
        /// Saves the poller from Poller and returns the ID that CreateNewCustomPoller gives back.
        /// It serves tests that need no fields beyond the defaults.
        /// </summary>
        public static Guid New(PluginFixture host, string name, CustomPollerType type = CustomPollerType.STATUS, string prefix = "N", string getType = "Get", string group = "g")
        {
            return host.Resolve<ICustomPollerDAL>().CreateNewCustomPoller(Poller(name, type, prefix, getType, group));
        }

        /// <summary>
        /// Turns each "raw=text" string into an enum keyed by the whole string; for example,
        /// "2=down" gives RawValue "2" and TextValue "down". A string without '=' splits into one
        /// part, so the [1] index throws IndexOutOfRangeException.
        /// </summary>
        public static CustomPollerEnums Enums(params string[] rawAndText)
        {
            var enums = new CustomPollerEnums();
            foreach (string e in rawAndText)
                enums.Add(e, new CustomPollerEnum { RawValue = e.Split('=')[0], TextValue = e.Split('=')[1] });
            return enums;
        }

        public static int Node(string caption)
        {
            // IF NOT EXISTS makes the insert run only while engine 2 is absent, so every later
            // call reuses that engine row instead of inserting it again.
            Db.Scalar("IF NOT EXISTS (SELECT * FROM Engines WHERE EngineID=2) INSERT INTO Engines (EngineID, ServerName) VALUES (2, 'other-engine')");
            return Db.AddNode(caption, 2);
        }

        /// <summary>
        /// Saves an interface on the given node with caption "if" plus the index (index 1 gives
        /// "if1") and returns the new interface ID.
        /// </summary>
        public static int Interface(PluginFixture host, int nodeId, int index = 1)
        {
            return host.Resolve<IInterfaceDAL>().CreateNewInterface(new Interface { NodeID = nodeId, InterfaceIndex = index, Caption = "if" + index });
        }

        /// <summary>
        /// Assigns the poller to a node, and the list tests pass a nonzero interfaceId for
        /// interface assignments, with 0 for node-level ones. The whole object is returned so
        /// callers can read CustomPollerAssignmentID, which is set here before the save.
        /// </summary>
        public static CustomPollerAssignment Assign(PluginFixture host, Guid pollerId, int nodeId, int interfaceId = 0)
        {
            var assignment = new CustomPollerAssignment
            {
                CustomPollerAssignmentID = Guid.NewGuid(), AssignmentName = "a", CustomPollerID = pollerId, NodeID = nodeId, InterfaceID = interfaceId
            };
            host.Resolve<ICustomPollerAssignmentDAL>().CreateNewAssignment(assignment);
            return assignment;
        }
    }

    /// <summary>
    /// A fixture injected into the constructor without IClassFixture comes from the "Plugin"
    /// collection, and xUnit runs the tests of one collection one after another, never in parallel.
    /// </summary>
    [Collection("Plugin")]
    public class CustomPollerTests
    {
        private readonly PluginFixture host;
        private readonly ICustomPollerDAL dal;

        public CustomPollerTests(PluginFixture host)
        {
            this.host = host;
            dal = host.Resolve<ICustomPollerDAL>();
        }

        private static string Unique(string name)
        {
            // Appends the first 8 hex digits of a new GUID (the "N" format has no hyphens), so
            // "enums" becomes something like "enums-3f2a9c1b". This lets repeated runs against the
            // same database use distinct UniqueNames, and lets tests filter by prefix.
            return name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        [Fact]
        public void PollerWithEnumsIsCreatedAndReadBackByIdAndByAssignment()
        {
            CustomPoller poller = PollerRows.Poller(Unique("enums"));
            // These fields are left empty by the defaults, so setting them here lets the read-back
            // prove that label type, label detail, poll interval and enums all survive a round
            // trip.
            poller.LabelType = CustomPollerLabelType.SAMETABLE;
            poller.LabelDetail = "1.3.6.1.2.1.2.2.1.2";
            poller.PollInterval = 7;
            poller.PollerEnums = PollerRows.Enums("1=up", "2=down");
            Guid id = dal.CreateNewCustomPoller(poller);
            Guid assignment = PollerRows.Assign(host, id, PollerRows.Node("enum-node")).CustomPollerAssignmentID;

            CustomPoller read = dal.GetCustomPoller(id);
            Assert.Equal(new object[] { poller.UniqueName, CustomPollerType.STATUS, CustomPollerLabelType.SAMETABLE, poller.LabelDetail, 7, true },
                new object[] { read.UniqueName, read.PollerType, read.LabelType, read.LabelDetail, read.PollInterval, read.Enabled });
            // Enum order is not asserted, so both sides are compared as sorted "raw=text" strings.
            Assert.Equal(new[] { "1=up", "2=down" }, read.PollerEnums.Select(e => e.RawValue + "=" + e.TextValue).OrderBy(s => s));
            Assert.Equal("down", host.Resolve<ICustomPollerEnumDAL>().GetCustomPollerEnumValue(id, "2"));
            // An unknown raw value yields null, not an empty string.
            Assert.Null(host.Resolve<ICustomPollerEnumDAL>().GetCustomPollerEnumValue(id, "3"));
            // Only this poller's rows are counted, since the enum table also holds enums of
            // pollers from other tests.
            Assert.Equal(2, host.Resolve<ICustomPollerEnumDAL>().GetCustomPollerEnums().Count(e => e.PollerID == id));
            Assert.Equal(id, dal.GetCustomPollerByAssignmentId(assignment).CustomPollerID);
            // The two lookups differ on an unknown ID: looking up by assignment throws
            // ArgumentOutOfRangeException, while looking up by poller ID returns null.
            Assert.Throws<ArgumentOutOfRangeException>(() => dal.GetCustomPollerByAssignmentId(Guid.NewGuid()));
            Assert.Null(dal.GetCustomPoller(Guid.NewGuid()));
        }

        /// <summary>
        /// Each poller type is kept in the PollerType column as one letter, which is checked with
        /// raw SQL, and it maps back to the same enum value on read.
        /// </summary>
        [Theory]
        [InlineData(CustomPollerType.COUNTER, "C")]
        [InlineData(CustomPollerType.RATE, "R")]
        [InlineData(CustomPollerType.STATUS, "S")]
        [InlineData(CustomPollerType.Transform, "F")]
        public void PollerTypeIsStoredAsItsLetter(CustomPollerType type, string stored)
        {
            Guid id = PollerRows.New(host, Unique("type"), type);

            Assert.Equal(stored, Db.Scalar("SELECT PollerType FROM CustomPollers WHERE CustomPollerID=@id", "@id", id));
            Assert.Equal(type, dal.GetCustomPoller(id).PollerType);
        }

        [Fact]
        public void UpdateReplacesTheEnumsUnlessTheyAreNull()
        {
            CustomPoller poller = PollerRows.Poller(Unique("update"));
            poller.PollerEnums = PollerRows.Enums("1=one");
            dal.CreateNewCustomPoller(poller);

            // The rename shows that other fields are still written when PollerEnums is null, while
            // the assertion below shows that the stored "1=one" is left untouched.
            poller.UniqueName += "-renamed";
            poller.PollerEnums = null;
            dal.UpdateCustomPoller(poller);
            Assert.Equal("one", dal.GetCustomPoller(poller.CustomPollerID).PollerEnums.Single().TextValue);

            // A non-null set replaces the old one entirely: afterwards "1=one" is gone rather than
            // merged with "2=two".
            poller.PollerEnums = PollerRows.Enums("2=two");
            dal.UpdateCustomPoller(poller);

            CustomPoller read = dal.GetCustomPoller(poller.CustomPollerID);
            Assert.Equal(poller.UniqueName, read.UniqueName);
            Assert.Equal("2=two", read.PollerEnums.Select(e => e.RawValue + "=" + e.TextValue).Single());
        }

        [Fact]
        public void EnabledFieldIsSwitchedBothWays()
        {
            Guid id = PollerRows.New(host, Unique("enable"));

            // Poller() creates the poller enabled, so switching to false first makes both calls
            // change the stored value.
            dal.UpdateCustomPollerEnabledField(id, false);
            Assert.False(dal.GetCustomPoller(id).Enabled);
            dal.UpdateCustomPollerEnabledField(id, true);
            Assert.True(dal.GetCustomPoller(id).Enabled);
        }

        [Fact]
        public void DeleteRecordsTheIdAndLeavesAssignmentsToTheirOwnDelete()
        {
            Guid id = PollerRows.New(host, Unique("delete"));
            PollerRows.Assign(host, id, PollerRows.Node("delete-node"));
            var assignments = host.Resolve<ICustomPollerAssignmentDAL>();

            dal.DeleteCustomPoller(id);

            Assert.Null(dal.GetCustomPoller(id));
            // Deleting writes the poller's ID exactly once into DeletedCustomPollers.
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM DeletedCustomPollers WHERE CustomPollerID=@id", "@id", id)));
            // The assignment outlives the poller row. Only DeleteCustomPollerAssignment, called
            // with the poller's ID, removes it.
            Assert.Equal(1, assignments.GetAssignmentsByCustomPollerID(id).Count);
            dal.DeleteCustomPollerAssignment(id);
            Assert.Empty(assignments.GetAssignmentsByCustomPollerID(id));
        }

        [Fact]
        public void ListsSelectPollersByObjectAndKind()
        {
            // The letters a to f after the shared prefix make name order match the expected
            // arrays, which keep the DAL's order. The sixth poller is never assigned and must
            // appear in no list.
            string n = Unique("list");
            Guid scalar = PollerRows.New(host, n + "-a-scalar");
            Guid counter = PollerRows.New(host, n + "-b-counter", CustomPollerType.COUNTER);
            Guid table = PollerRows.New(host, n + "-c-table", getType: "GetSubTree");
            Guid ifCounter = PollerRows.New(host, n + "-d-ifcounter", CustomPollerType.COUNTER, "I");
            Guid ifTable = PollerRows.New(host, n + "-e-iftable", prefix: "I", getType: "GetSubTree");
            PollerRows.New(host, n + "-f-unassigned", CustomPollerType.COUNTER);
            int node = PollerRows.Node("list-node");
            int other = PollerRows.Node("list-node-2");
            int iface = PollerRows.Interface(host, node);
            foreach (Guid id in new[] { scalar, counter, table })
                PollerRows.Assign(host, id, node);
            PollerRows.Assign(host, ifCounter, node, iface);
            PollerRows.Assign(host, ifTable, node, iface);
            // counter is also assigned at node level to a second node, which is why it appears
            // twice in the counter summary below.
            PollerRows.Assign(host, counter, other);
            // Keeps only this test's pollers, in the order the DAL returns them, since every list
            // also holds pollers made by other tests.
            Func<CustomPollers, Guid[]> mine = list => list.Where(p => p.UniqueName.StartsWith(n)).Select(p => p.CustomPollerID).ToArray();

            Assert.Equal(new[] { scalar, counter, table }, mine(dal.GetNodeCustomPollers(node)));
            Assert.Equal(new[] { ifCounter, ifTable }, mine(dal.GetInterfaceCustomPollers(iface)));
            Assert.Equal(new[] { scalar, counter, table, ifCounter, ifTable }, mine(dal.GetNodeInterfaceCustomPollers(node)));
            // The plain summary holds assigned non-tabular pollers: table and ifTable are left
            // out, and so is the unassigned poller.
            Assert.Equal(new[] { scalar, counter, ifCounter }, mine(dal.GetSummaryCustomPollers()));
            Assert.Equal(new[] { counter }, mine(dal.GetNodeCounterCustomPollers(node)));
            Assert.Equal(new[] { ifCounter }, mine(dal.GetInterfaceCounterCustomPollers(iface)));
            Assert.Equal(new[] { counter, ifCounter }, mine(dal.GetNodeInterfaceCounterCustomPollers(node)));
            Assert.Equal(new[] { counter, counter, ifCounter }, mine(dal.GetSummaryCounterCustomPollers()));
            Assert.Equal(new[] { table, ifTable }, mine(dal.GetNodeTabularCustomPollers(node)));
            Assert.Equal(new[] { ifTable }, mine(dal.GetInterfaceTabularCustomPollers(iface)));
            Assert.Equal(new[] { table, ifTable }, mine(dal.GetSummaryTabularCustomPollers()));
            Assert.Equal(new[] { scalar, counter }, mine(dal.GetCurrentCustomPollersAssigned(node, 0)));
            // With a nonzero interface, only that interface's non-tabular poller comes back. This
            // holds even though other is not the interface's node and has counter assigned to it
            // at node level.
            Assert.Equal(new[] { ifCounter }, mine(dal.GetCurrentCustomPollersAssigned(other, iface)));
        }

        /// <summary>
        /// Direction only flips name order within a group, while groups stay ascending. "DESC" in
        /// capitals is recognised, and an unrecognised word such as "sideways" sorts ascending,
        /// like "asc".
        /// </summary>
        [Theory]
        [InlineData("asc", new[] { "a/3", "b/1", "b/2" })]
        [InlineData("DESC", new[] { "a/3", "b/2", "b/1" })]
        [InlineData("sideways", new[] { "a/3", "b/1", "b/2" })]
        public void AllPollersOfAPrefixAreSortedByGroupThenNameInTheDirection(string direction, string[] expected)
        {
            string prefix = Unique("P");
            // Each entry reads "group/name suffix": "b/2" makes a poller named prefix + "2" in
            // group "b". The prefix is also the NetObjectPrefix, so only these three pollers are
            // expected back.
            foreach (string poller in new[] { "b/2", "a/3", "b/1" })
                PollerRows.New(host, prefix + poller.Substring(2), prefix: prefix, group: poller.Substring(0, 1));

            CustomPollers sorted = dal.GetAllCustomPollersSorted(direction, prefix);

            Assert.Equal(expected, sorted.Select(p => p.GroupName + "/" + p.UniqueName.Substring(prefix.Length)));
        }

        [Fact]
        public void WholeListIsByNameSortedIdsByGroupAndNameAndGroupsDistinct()
        {
            // Poller "-1" is in group y and "-2" in group x, so name order and group-then-name
            // order disagree. The third poller repeats group x to show that GetCustomPollerGroups
            // lists each group once.
            string n = Unique("whole");
            Guid second = PollerRows.New(host, n + "-1", group: n + "-y");
            Guid first = PollerRows.New(host, n + "-2", group: n + "-x");
            PollerRows.New(host, n + "-3", group: n + "-x");

            Assert.Equal(new[] { n + "-1", n + "-2", n + "-3" }, dal.GetCustomPollers().Select(p => p.UniqueName).Where(s => s.StartsWith(n)));
            Assert.Equal(new[] { first, second }, dal.GetSortedCustomPollerIDs().Where(id => id == first || id == second));
            // The groups are sorted here, so only which groups come back is asserted, not their
            // order.
            Assert.Equal(new[] { n + "-x", n + "-y" }, dal.GetCustomPollerGroups().Where(g => g.StartsWith(n)).OrderBy(g => g));
        }

        /// <summary>
        /// With display unit 3 the expected multiplier is 3600. With display unit 0 the poller's
        /// own unit 2 is used and gives 60.
        /// </summary>
        [Theory]
        [InlineData(2, 3, 3600)]
        [InlineData(2, 0, 60)]
        public void TimeMultiplierIsTheDisplayUnitOrElseTheOwnUnit(int timeUnit, int displayUnit, double seconds)
        {
            CustomPoller poller = PollerRows.Poller(Unique("multiplier"), CustomPollerType.RATE);
            poller.TimeUnitID = timeUnit;
            poller.DefaultDisplayTimeUnitID = displayUnit;

            Assert.Equal(seconds, dal.GetTimeMultiplier(dal.CreateNewCustomPoller(poller)));
            // A GUID with no poller gives a multiplier of 1.
            Assert.Equal(1, dal.GetTimeMultiplier(Guid.NewGuid()));
        }

        [Fact]
        public void ParsersAreFoundByIdAndByNameWithoutUnderscores()
        {
            var parsers = host.Resolve<ICustomPollerParserDAL>();

            // Parser 7 is expected to be named "counter" and to support rate and counter polling
            // but not status.
            Assert.Contains(parsers.GetCustomPollerParsers(), p => p.ID == 7 && p.Name == "counter");
            CustomPollerParser counter = parsers.GetCustomPollerParser(7);
            Assert.Equal(new object[] { "counter", true, true, false }, new object[] { counter.Name, counter.SupportsRate, counter.SupportsCounter, counter.SupportsStatus });
            Assert.Null(parsers.GetCustomPollerParser(999));
            // Name lookup takes the ID as a string and gives an empty string, not null, for an
            // unknown ID.
            Assert.Equal("true_false", parsers.GetCustomPollerParserName("11"));
            Assert.Equal(string.Empty, parsers.GetCustomPollerParserName("999"));
            // ID lookup ignores underscores: "truefalse" finds the parser named "true_false", and
            // "mac_address" is found with its underscore too. Unknown names give an empty string.
            Assert.Equal("11", parsers.GetCustomPollerParserId("truefalse"));
            Assert.Equal("4", parsers.GetCustomPollerParserId("mac_address"));
            Assert.Equal(string.Empty, parsers.GetCustomPollerParserId("no-such-parser"));
        }
    }
}
