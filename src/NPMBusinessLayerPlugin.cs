/*
 * Start creates a Unity container of interface-to-implementation mappings and publishes it through
 * the static Container. It then starts the scheduled job watcher, a timer that periodically calls
 * the fiber channel helper, and two information service subscriptions whose ids it keeps. Stop
 * undoes these in turn and stops all query change notifiers. Container is static, so every
 * instance shares the container of the latest Start.
 */
using System;
using System.Linq;
using System.Threading;
using Unity;
using ValteMex.InformationService.Contract2.PubSub;
using ValteMex.Logging;
using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.Orion.Core.Common;
using ValteMex.Orion.Core.Common.Indications;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// The plug-in that the platform host loads: Start builds the container of the business layer's
    /// parts and sets going the parts that run by themselves; Stop ends them.
    /// </summary>
    public class NPMBusinessLayerPlugin
    {
        private static readonly Log log = new Log();
        /// <summary>
        /// Null before Start and after Stop; Stop checks it before disposing.
        /// </summary>
        private Timer vsanTimer;
        /// <summary>
        /// Starts empty so that a Stop without a prior Start unsubscribes nothing.
        /// </summary>
        private string[] subscriptions = new string[0];

        /// <summary>
        /// The container that the business layer resolves its parts from.
        /// </summary>
        public static IUnityContainer Container { get; private set; }

        public void Start()
        {
            // Must be assigned before the resolves below, which read it.
            Container = CreateContainer();
            Container.Resolve<IScheduledJobWatcher>().Start();

            var fiberChannelHelper = Container.Resolve<IFiberChannelHelper>();
            // Due time and period are both the setting, so the first check runs one period after
            // Start and then once per period on a thread-pool thread. Every tick reuses the helper
            // resolved above.
            vsanTimer = new Timer(state => CheckVSANsInterfaces(fiberChannelHelper), null, Settings.CheckVSANsInterfacesTimer, Settings.CheckVSANsInterfacesTimer);

            var subscriber = new NetObjectOperationNotificationSubscriber();
            // Select is lazy, so ToArray is what makes the Subscribe calls happen here and keeps
            // their ids for Stop. The one subscriber receives both indication types, by the names
            // System.InstanceDeleted and System.InstanceModified.
            subscriptions = new[] { IndicationType.Deletion, IndicationType.Modification }
                .Select(type => InformationServiceHub.Subscribe(IndicationHelper.GetIndicationType(type), subscriber))
                .ToArray();
        }

        public void Stop()
        {
            foreach (string subscription in subscriptions)
                InformationServiceHub.Unsubscribe(subscription);
            // Cleared so a second Stop unsubscribes nothing.
            subscriptions = new string[0];
            if (vsanTimer != null)
                vsanTimer.Dispose();
            vsanTimer = null;
            QueryChangeNotifier.StopAll();
        }

        /// <summary>
        /// Catches every exception because one escaping a timer callback would be unhandled on a
        /// thread-pool thread and end the process. The failure is logged, and the next tick tries
        /// again.
        /// </summary>
        private static void CheckVSANsInterfaces(IFiberChannelHelper fiberChannelHelper)
        {
            try
            {
                fiberChannelHelper.CheckVSANsInterfaces();
            }
            catch (Exception ex)
            {
                log.Error("VSAN statistics collection failed", ex);
            }
        }

        /// <summary>
        /// No lifetime manager is given, so Unity builds a new instance on each Resolve and fills
        /// its [Dependency] properties, such as TimeUnitDAL.DatabaseFunctions.
        /// </summary>
        private static IUnityContainer CreateContainer()
        {
            return new UnityContainer()
                .RegisterType<ISqlHelper, SqlHelperStub>()
                .RegisterType<IDatabaseFunctions, DatabaseFunctionsStub>()
                .RegisterType<ICredentialManager, CredentialManagerStub>()
                .RegisterType<ISettingsDAL, SettingsDALStub>()
                .RegisterType<INodeDAL, NodeDALStub>()
                .RegisterType<IJobEngineDAL, JobEngineDALStub>()
                .RegisterType<ILimitation, LimitationStub>()
                .RegisterType<ICustomPollerDAL, CustomPollerDAL>()
                .RegisterType<ICustomPollerAssignmentDAL, CustomPollerAssignmentDAL>()
                .RegisterType<ICustomPollerEnumDAL, CustomPollerEnumDAL>()
                .RegisterType<ICustomPollerLabelDAL, CustomPollerLabelDAL>()
                .RegisterType<ICustomPollerParserDAL, CustomPollerParserDAL>()
                .RegisterType<ICustomPollerStatisticsDAL, CustomPollerStatisticsDAL>()
                .RegisterType<ICustomPollerStatusDAL, CustomPollerStatusDAL>()
                .RegisterType<IFiberChannelDAL, FiberChannelDAL>()
                .RegisterType<INPMNodeDAL, NPMNodeDAL>()
                .RegisterType<INPMPollerDAL, NPMPollerDAL>()
                .RegisterType<IUcsDAL, UcsDAL>()
                .RegisterType<IPollerDAL, PollerDAL>()
                .RegisterType<IEnumerationCustomPollerParser, EnumerationCustomPollerParser>()
                .RegisterType<ICounterCustomPollerParser, CounterCustomPollerParser>()
                .RegisterType<IGaugeCustomPollerParser, GaugeCustomPollerParser>()
                .RegisterType<IFormulaProcessor, FormulaProcessor>()
                .RegisterType<ISnmpJobFactory, SnmpJobFactory>()
                .RegisterType<IScheduledJobWatcher, ScheduledJobWatcher>()
                .RegisterType<IFiberChannelHelper, FiberChannelHelper>()
                .RegisterType<INPMPollerHelper, NPMPollerHelper>()
                .RegisterType<IInterfaceDAL, InterfaceDAL>()
                .RegisterType<ITimeUnitDAL, TimeUnitDAL>()
                .RegisterType<IEventsDAL, EventsDAL>();
        }
    }
}
