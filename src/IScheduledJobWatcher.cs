/*
 * Declares a single Start call for a scheduled job watcher.
 */
namespace ValteMex.NPM.BusinessLayer
{
    public interface IScheduledJobWatcher
    {
        void Start();
    }
}
