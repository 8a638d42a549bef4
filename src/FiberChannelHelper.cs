/*
 * Triggers collection of VSAN member statistics, asking the injected fiber channel DAL for traffic
 * statistics first and then for error statistics.
 */
using ValteMex.Orion.Core.Common;
using ValteMex.Orion.Core.BusinessLayer;
using ValteMex.Orion.Core.Common.Models;
using ValteMex.NPM.Common.Models;
using ValteMex.Logging;
using Unity;
using ValteMex.NPM.BusinessLayer.DAL;

namespace ValteMex.NPM.BusinessLayer
{
    public class FiberChannelHelper: IFiberChannelHelper
    {
        /// <summary>
        /// Each helper instance creates its own logger; it is used only for the informational start
        /// message.
        /// </summary>
        private readonly Log log = new Log();

        private IFiberChannelDAL fiberChannelDAL;

        [Dependency]
        public IFiberChannelDAL FiberChannelDAL
        {
            get { return this.fiberChannelDAL; }
            set { this.fiberChannelDAL = value; }
        }

        public void CheckVSANsInterfaces()
        {
            log.Info("Checking for VSAN member statistics");

            this.FiberChannelDAL.CollectVSANsTrafficStatistics();
            this.FiberChannelDAL.CollectVSANsErrorStatistics();
        }
    }
}
