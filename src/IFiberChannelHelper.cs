using ValteMex.NPM.BusinessLayer.DAL;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// Contract for the Fiber Channel Helper
    /// </summary>
    /// <remarks>For private use only</remarks>
    public interface IFiberChannelHelper
    {
        /// <summary>
        /// Checks the interfaces associated with VSANs.
        /// </summary>
        void CheckVSANsInterfaces();
    }
}
