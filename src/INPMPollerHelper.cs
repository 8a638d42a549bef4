/*
 * Declares removing a job for a given NPM poller.
 */
using ValteMex.NPM.Common.Models;

namespace ValteMex.NPM.BusinessLayer
{
    public interface INPMPollerHelper
    {
        void RemoveJob(NPMPoller poller);
    }
}
