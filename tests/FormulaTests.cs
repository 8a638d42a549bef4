/*
 * Drives formula pollers end to end. Input and formula pollers are built, the formula is assigned
 * to a node or interface, and the formula processor is fed the input results. What it recorded is
 * then read back through the status DAL or raw SQL. Run fixes the order of calls the processor
 * receives. A separate theory checks CalculationEngine on its own for precedence, functions and
 * the expressions it rejects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.NPM.Common;
using ValteMex.NPM.Common.Models;
using ValteMex.Orion.Core.Common.Models;
using Xunit;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    [Collection("Plugin")]
    public class FormulaTests
    {
        /// <summary>
        /// A fixed UTC instant stamps every statistic, so results do not depend on when the tests
        /// run.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 1, 3, 8, 0, 0, DateTimeKind.Utc);
        private readonly PluginFixture host;
        private readonly ICustomPollerStatusDAL status;

        public FormulaTests(PluginFixture host)
        {
            this.host = host;
            status = host.Resolve<ICustomPollerStatusDAL>();
        }

        /// <summary>
        /// Wraps statistics as an input with an empty assignment ID and no labels. Formulas refer
        /// to these inputs by the poller's UniqueName in braces.
        /// </summary>
        private static PollerResults Result(CustomPoller poller, params CustomPollerStatistic[] statistics)
        {
            return new PollerResults(Guid.Empty, poller, statistics.ToList(), new List<CustomPollerLabel>());
        }

        /// <summary>
        /// Makes a table reading for one row. Its status string is value.ToString() in the current
        /// culture.
        /// </summary>
        private static CustomPollerStatistic Row(string rowId, float value)
        {
            return new CustomPollerStatistic(Now, value, value.ToString()) { RowID = rowId };
        }

        /// <summary>
        /// The order of calls is as follows: load the assignment, set the node, add each input, add
        /// the formula's own empty result carrying its assignment ID last, then process. It also
        /// checks that interfaceId 0 makes the processor a node poller and that any other value
        /// loads that interface.
        /// </summary>
        private Guid Run(CustomPoller formula, int nodeId, int interfaceId, params PollerResults[] inputs)
        {
            Guid assignment = Pollers.Assign(formula, nodeId, interfaceId);
            IFormulaProcessor processor = host.Resolve<IFormulaProcessor>();
            processor.GetDataFromAssignmentID(assignment);
            processor.Node = new Node { ID = nodeId, Name = "formula-node" };
            foreach (PollerResults input in inputs)
                processor.AddResults(input);
            processor.AddResults(new PollerResults(assignment, formula, new List<CustomPollerStatistic>(), new List<CustomPollerLabel>()));
            processor.ProcessFormulas();
            Assert.Equal(interfaceId == 0, processor.IsNodePoller);
            Assert.Equal(interfaceId, interfaceId == 0 ? 0 : processor.Interface.InterfaceID);
            return assignment;
        }

        [Fact]
        public void ScalarFormulaOverTwoPollersIsRecorded()
        {
            int nodeId = PollerRows.Node("formula-node");
            CustomPoller a = Pollers.Create("in-a", CustomPollerType.STATUS);
            CustomPoller b = Pollers.Create("in-b", CustomPollerType.COUNTER);
            // b's name is upper-cased inside the braces, so the formula only evaluates if poller
            // names match regardless of case.
            CustomPoller f = Pollers.Create("sum", CustomPollerType.Transform, formula: "{" + a.UniqueName + "} * 10 + {" + b.UniqueName.ToUpperInvariant() + "}");
            PollerResults first = Result(a, new CustomPollerStatistic(Now, 1f));
            // After the rename, a's second result arrives under the upper-case name. The expected
            // 34 = 3 * 10 + 4 shows that the later value 3 replaced 1, and that b contributes its
            // value 4 rather than 0.5 or 200.
            a.UniqueName = a.UniqueName.ToUpperInvariant();

            Guid assignment = Run(f, nodeId, 0, first, Result(a, new CustomPollerStatistic(Now, 3f)), Result(b, new CustomPollerStatistic(Now, 0.5f, 200f, 4f, "4")));

            CustomPollerStatistic recorded = status.GetLastStatus(assignment, null);
            Assert.Equal(34f, recorded.RawStatus);
            Assert.Equal("34", recorded.Status);
            Assert.Equal("F", Db.Scalar("SELECT PollerType FROM CustomPollers WHERE CustomPollerID=@id", "@id", f.CustomPollerID));
        }

        /// <summary>
        /// With x = 2, 3 * -2 = -6, divided by (1 - 2) gives 6, and adding 2 gives 8. For the
        /// second formula, max 2 + count 1 + 15 gives 18. Division by zero, an unclosed bracket, a
        /// trailing operator, an unknown function and a non-numeric value ("n/a" for y) must all
        /// throw CalculationEngineException.
        /// </summary>
        [Theory]
        [InlineData("2 + 3 * -{x} / (1 - 2)", "8")]
        [InlineData("max({x}) + count({X}) + 1.5e1", "18")]
        [InlineData("{x} / 0", null)]
        [InlineData("(2 + {x}", null)]
        [InlineData("2 +", null)]
        [InlineData("foo(2)", null)]
        [InlineData("{y}", null)]
        public void EngineKeepsPrecedenceAndRefusesWhatItCannotEvaluate(string formula, string expected)
        {
            var engine = new CalculationEngine();
            // The resolver lower-cases the name, so {x} and {X} both give "2", and any other name
            // gives "n/a".
            Func<string> evaluate = () => engine.Evaluate(formula, name => name.ToLowerInvariant() == "x" ? "2" : "n/a");

            if (expected == null)
                Assert.Throws<CalculationEngineException>(() => evaluate());
            else
                Assert.Equal(expected, evaluate());
        }

        [Fact]
        public void FractionOfAResultSurvivesACommaCulture()
        {
            CustomPoller a = Pollers.Create("half-in", CustomPollerType.STATUS);
            CustomPoller f = Pollers.Create("half", CustomPollerType.Transform, formula: "{" + a.UniqueName + "} / 2");
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, yet 7 / 2 must still be stored as 3.5. The
            // finally block restores the thread's culture so later tests on the same thread are
            // unaffected.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Guid assignment = Run(f, PollerRows.Node("culture-node"), 0, Result(a, new CustomPollerStatistic(Now, 7f)));

                Assert.Equal(3.5f, status.GetLastStatus(assignment, null).RawStatus);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData(false, "${AgentPort}", 164f)]
        [InlineData(true, "${InterfaceIndex}", 7f)]
        public void MacroIsResolvedFromTheDatabase(bool onInterface, string macro, float expected)
        {
            int nodeId = PollerRows.Node("macro-node");
            int interfaceId = onInterface ? Pollers.Interface(nodeId, 4) : 0;
            CustomPoller a = Pollers.Create("macro-in", CustomPollerType.STATUS);
            // This formula's type is Statistic. On a node, 164 - 3 means AgentPort must resolve to
            // 161; on an interface, 3 + 4 uses the InterfaceIndex given to Pollers.Interface.
            CustomPoller f = Pollers.Create("macro", CustomPollerType.Statistic, formula: "{" + a.UniqueName + "} + " + macro);

            Guid assignment = Run(f, nodeId, interfaceId, Result(a, new CustomPollerStatistic(Now, 3f)));

            Assert.Equal(expected, status.GetLastStatus(assignment, null).RawStatus);
        }

        [Theory]
        [InlineData(false, ValteMex.NPM.Strings.Resources.NPMLIBCODE_VB0_5)]
        [InlineData(true, ValteMex.NPM.Strings.Resources.NPMLIBCODE_VB0_6)]
        public void AbsentInputRecordsTheMissingParameterMessage(bool onInterface, string message)
        {
            int nodeId = PollerRows.Node("missing-node");
            int interfaceId = onInterface ? Pollers.Interface(nodeId, 1) : 0;
            CustomPoller a = Pollers.Create("present", CustomPollerType.STATUS);
            CustomPoller f = Pollers.Create("missing", CustomPollerType.Transform, formula: "{" + a.UniqueName + "} + {absent}");

            // With no result for {absent}, the status holds the node or interface message
            // formatted with the formula's name, and RawStatus stays NULL.
            Guid assignment = Run(f, nodeId, interfaceId, Result(a, new CustomPollerStatistic(Now, 3f)));

            CustomPollerStatistic recorded = status.GetLastStatus(assignment, null);
            Assert.Equal(string.Format(message, f.UniqueName), recorded.Status);
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT RawStatus FROM CustomPollerStatus WHERE CustomPollerAssignmentID=@a", "@a", assignment));
        }

        [Fact]
        public void TableFormulaIsRecordedRowByRowWithColumnFunctionsOverEachReadingsNumber()
        {
            int nodeId = PollerRows.Node("table-formula-node");
            CustomPoller t = Pollers.Create("t", CustomPollerType.STATUS, "GetSubTree");
            CustomPoller c = Pollers.Create("c", CustomPollerType.COUNTER, "GetSubTree");
            CustomPoller s = Pollers.Create("s", CustomPollerType.STATUS);
            // Doubled braces in string.Format produce literal braces, giving {t} * {s} + sum({c})
            // / 100 + max({t}) with the pollers' names.
            CustomPoller f = Pollers.Create("per-row", CustomPollerType.Transform,
                formula: string.Format("{{{0}}} * {{{1}}} + sum({{{2}}}) / 100 + max({{{0}}})", t.UniqueName, s.UniqueName, c.UniqueName));
            // Counter readings after the first poll: each row's change, beside the counter's total.
            var counters = Result(c, new CustomPollerStatistic(Now, 0f, 9000000f, 100f, "100") { RowID = "1" }, new CustomPollerStatistic(Now, 0f, 1000000f, 300f, "300") { RowID = "2" });
            // A formula over a table that lacks row 2 fails as a whole; the other formula still runs.
            CustomPoller u = Pollers.Create("u", CustomPollerType.STATUS, "GetSubTree");
            CustomPoller g = Pollers.Create("gap", CustomPollerType.Transform, formula: "{" + t.UniqueName + "} + {" + u.UniqueName + "}");
            var gap = Result(g);
            // Result leaves the assignment ID empty, so gap gets its own assignment to be looked
            // up afterwards.
            gap.CustomPollerAssignmentId = Pollers.Assign(g, nodeId);

            Guid assignment = Run(f, nodeId, 0, Result(t, Row("1", 5), Row("2", 7)), Result(s, new CustomPollerStatistic(Now, 2f)), counters, Result(u, Row("1", 1)), gap);

            // 5*2 + (100+300)/100 + 7 and 7*2 + 4 + 7
            Assert.Equal(21f, status.GetLastStatus(assignment, "1").RawStatus);
            Assert.Equal(25f, status.GetLastStatus(assignment, "2").RawStatus);
            // The formula keeps one status row per table row.
            Assert.Equal(2, status.GetCustomPollerStatus(f.CustomPollerID, nodeId, 0).Count);
            // The failed formula records nothing at all.
            Assert.Null(status.GetLastStatus(gap.CustomPollerAssignmentId, null));
        }
    }
}
