// Stand-in for the platform's logging library: writes every entry through System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace ValteMex.Logging
{
    /// <summary>
    /// A named log whose entries go to the trace listeners with their level.
    /// </summary>
    public class Log
    {
        public bool IsInfoEnabled
        {
            get { return true; }
        }

        /// <summary>
        /// Marks the entry and exit of a block of work; dispose the result at the end of the block.
        /// </summary>
        public IDisposable Block()
        {
            var caller = new StackFrame(1).GetMethod();
            string name = caller == null ? "block" : caller.DeclaringType + "." + caller.Name;
            Write("DEBUG", "Entering " + name, null);
            return new BlockEnd(() => Write("DEBUG", "Leaving " + name, null));
        }

        public void Debug(string message) { Write("DEBUG", message, null); }
        public void DebugFormat(string format, params object[] args) { Write("DEBUG", string.Format(format, args), null); }
        public void Info(string message) { Write("INFO", message, null); }
        public void InfoFormat(string format, params object[] args) { Write("INFO", string.Format(format, args), null); }
        public void Warn(string message, Exception ex) { Write("WARN", message, ex); }
        public void WarnFormat(string format, params object[] args) { Write("WARN", string.Format(format, args), null); }
        public void Error(string message) { Write("ERROR", message, null); }
        public void Error(string message, Exception ex) { Write("ERROR", message, ex); }
        public void ErrorFormat(string format, params object[] args) { Write("ERROR", string.Format(format, args), null); }

        private static void Write(string level, string message, Exception ex)
        {
            Trace.WriteLine(ex == null ? message : message + " " + ex, level);
        }

        private sealed class BlockEnd : IDisposable
        {
            private Action end;

            public BlockEnd(Action end)
            {
                this.end = end;
            }

            public void Dispose()
            {
                if (end != null)
                    end();
                end = null;
            }
        }
    }
}
