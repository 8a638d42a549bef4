/*
 * Passes engine lookups straight to the static JobEngineDAL.GetEngine, exposing it as
 * IJobEngineDAL.
 */
using ValteMex.Orion.Core.BusinessLayer;
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    public class JobEngineDALStub : IJobEngineDAL
    {
        public JobEngineInfo GetEngine(int engineID)
        {
            return JobEngineDAL.GetEngine(engineID);
        }
    }
}
