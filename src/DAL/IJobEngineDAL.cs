/*
 * Declares a lookup that returns job engine information for an engine id.
 */
using ValteMex.Orion.Core.Common.Models;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    public interface IJobEngineDAL
    {
        JobEngineInfo GetEngine(int engineID);
    }
}
