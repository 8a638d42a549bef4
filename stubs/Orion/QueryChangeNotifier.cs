// Stand-in for the platform's query change notifier: polls a query on the database through the
// SQL Server stand-in and reports the ids of rows that are new, changed or gone.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using ValteMex.Orion.Common;

namespace ValteMex.Orion.Core.Common
{
    public class QueryChangedEventArgs : EventArgs
    {
        public QueryChangedEventArgs(List<string> changedKeys)
        {
            ChangedKeys = changedKeys;
        }

        /// <summary>
        /// The ID column of the rows that are new, changed or no longer in the result.
        /// </summary>
        public List<string> ChangedKeys { get; private set; }
    }

    /// <summary>
    /// Runs SqlQuery every PollingInterval and raises OnQueryChanged with the ids of new, changed
    /// or gone rows (all rows on the first run). The query must have an ID column.
    /// </summary>
    public class QueryChangeNotifier
    {
        private static readonly List<QueryChangeNotifier> running = new List<QueryChangeNotifier>();
        private readonly Dictionary<string, string> lastRows = new Dictionary<string, string>();
        private Timer timer;
        private bool firstRun = true;
        private volatile bool started;

        public string SqlQuery { get; set; }
        public TimeSpan PollingInterval { get; set; }
        public bool FireEventsAsynchronously { get; set; }

        public event EventHandler<QueryChangedEventArgs> OnQueryChanged;

        public void Start()
        {
            lock (running)
            {
                running.Add(this);
                started = true;
                timer = new Timer(state => CheckSafely(), null, TimeSpan.Zero, PollingInterval);
            }
        }

        public void Stop()
        {
            lock (running)
            {
                running.Remove(this);
                started = false;
                if (timer != null)
                    timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// Stops every started notifier, as the host does when it unloads its plug-ins.
        /// </summary>
        public static void StopAll()
        {
            QueryChangeNotifier[] all;
            lock (running)
                all = running.ToArray();
            foreach (var notifier in all)
                notifier.Stop();
        }

        private void CheckSafely()
        {
            try
            {
                Check();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Query change check failed: " + ex, "ERROR");
            }
        }

        private void Check()
        {
            List<string> changed;
            lock (lastRows)
            {
                DataTable table;
                using (var cmd = SqlHelper.GetTextCommand(SqlQuery))
                    table = SqlHelper.ExecuteDataTable(cmd);
                changed = new List<string>();
                var gone = new HashSet<string>(lastRows.Keys);
                foreach (DataRow row in table.Rows)
                {
                    string key = Convert.ToString(row["ID"]);
                    string values = string.Join("|", row.ItemArray.Select(v => Convert.ToString(v)).ToArray());
                    string last;
                    if (!lastRows.TryGetValue(key, out last) || last != values)
                        changed.Add(key);
                    lastRows[key] = values;
                    gone.Remove(key);
                }
                foreach (string key in gone)
                {
                    changed.Add(key);
                    lastRows.Remove(key);
                }
                if (changed.Count == 0 && !firstRun)
                    return;
                firstRun = false;
            }
            var handler = OnQueryChanged;
            if (handler == null || !started)
                return;
            var args = new QueryChangedEventArgs(changed);
            if (FireEventsAsynchronously)
                ThreadPool.QueueUserWorkItem(state => Raise(handler, args));
            else
                Raise(handler, args);
        }

        private void Raise(EventHandler<QueryChangedEventArgs> handler, QueryChangedEventArgs args)
        {
            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Query change handler failed: " + ex, "ERROR");
            }
        }
    }
}
