/*
 * Checks the plug-in's dependency container and its start and stop behaviour. One test gathers
 * every type the library injects through Dependency-marked properties, plus a fixed list of types.
 * Each must resolve to its single concrete class with all its own dependencies set. The other test
 * stops the plug-in and checks that a new assignment gets no scheduled job, then restarts the
 * plug-in for the tests sharing the host.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Unity;
using ValteMex.NPM.Common.Models;
using Xunit;

namespace ValteMex.NPM.BusinessLayer.Tests
{
    [Collection("Plugin")]
    public class PluginTests
    {
        private readonly PluginFixture host;

        public PluginTests(PluginFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void EveryInterfaceTheCodeUsesResolvesToItsClassWithDependenciesSet()
        {
            Assembly library = typeof(NPMBusinessLayerPlugin).Assembly;
            // Distinct makes sure a type injected in several places is checked only once.
            var used = library.GetTypes()
                .SelectMany(t => t.GetProperties())
                .Where(p => p.IsDefined(typeof(DependencyAttribute), true))
                .Select(p => p.PropertyType)
                .Concat(new[] { typeof(IScheduledJobWatcher), typeof(IFiberChannelHelper), typeof(INPMPollerHelper), typeof(IFormulaProcessor),
                    typeof(IEnumerationCustomPollerParser), typeof(ICounterCustomPollerParser), typeof(IGaugeCustomPollerParser), typeof(INPMNodeDAL) })
                .Distinct();

            foreach (Type type in used)
            {
                Assert.True(NPMBusinessLayerPlugin.Container.IsRegistered(type), type.Name + " is not registered");
                object part = NPMBusinessLayerPlugin.Container.Resolve(type);
                // Single fails when the library has no concrete class, or more than one,
                // assignable to the type. So each type must have exactly one implementation, and
                // the container must return that one.
                Assert.Equal(library.GetTypes().Single(t => t.IsClass && !t.IsAbstract && type.IsAssignableFrom(t)), part.GetType());
                // Every Dependency property on the resolved object must be set, showing that
                // property injection ran.
                foreach (var property in part.GetType().GetProperties().Where(p => p.IsDefined(typeof(DependencyAttribute), true)))
                    Assert.NotNull(property.GetValue(part));
            }
        }

        [Fact]
        public void AfterStopTheAssignmentWatcherNoLongerSchedulesJobs()
        {
            // Stopping first keeps the assignment watcher from turning the new assignment into a
            // job.
            host.Plugin.Stop();
            try
            {
                int nodeId = Db.AddNode("stopped-node");
                var poller = new CustomPoller
                {
                    CustomPollerID = Guid.NewGuid(), UniqueName = "stopped", OID = "1.3.6.1.2.1.1.3.0", SNMPGetType = "Get", NetObjectPrefix = "N",
                    PollerType = CustomPollerType.STATUS, Enabled = true, TimeUnitID = 1, CustomPollerParserID = 1, PollInterval = 5,
                    Description = "", MIB = "", GroupName = "", Format = "", Unit = "", Formula = "", LabelDetail = ""
                };
                host.Resolve<ICustomPollerDAL>().CreateNewCustomPoller(poller);
                host.Resolve<ICustomPollerAssignmentDAL>().CreateNewAssignment(new CustomPollerAssignment
                {
                    CustomPollerAssignmentID = Guid.NewGuid(), AssignmentName = "stopped", CustomPollerID = poller.CustomPollerID, NodeID = nodeId
                });

                // The check runs only after 65 seconds, so a job scheduled late would still be
                // seen.
                Thread.Sleep(TimeSpan.FromSeconds(65));

                Assert.Empty(host.Resolve<ICustomPollerAssignmentDAL>().GetJobIDsForNode(nodeId));
            }
            finally
            {
                // Restarts in finally, so a failed assertion still leaves the plug-in running for
                // the other tests in the collection.
                host.Plugin.Start();
            }
        }
    }
}
