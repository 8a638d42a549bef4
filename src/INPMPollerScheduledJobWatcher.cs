/*
 * Declares starting a watcher and asking it to check immediately.
 */
namespace ValteMex.NPM.BusinessLayer
{
    public interface INPMPollerScheduledJobWatcher
    {
        void CheckNow();
        void Start();
    }
}
