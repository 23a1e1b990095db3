using System;
using System.Diagnostics;
using System.Reflection;

namespace MinoTia.Tracing
{
    /// <summary>
    /// Entry and exit tracing of methods. Both are off by default and are switched on by the
    /// BooleanSwitch "IWTrace" in the host's configuration (system.diagnostics/switches).
    /// </summary>
    public static class IWTrace
    {
        private static readonly BooleanSwitch Switch = new BooleanSwitch("IWTrace", "Method entry and exit tracing");

        public static bool IsEntryEnabled
        {
            get { return Switch.Enabled; }
        }

        public static bool IsExitEnabled
        {
            get { return Switch.Enabled; }
        }

        /// <summary>
        /// Writes one trace line when the method is entered.
        /// </summary>
        public static void Entry(MethodBase method, DateTime start)
        {
            Trace.WriteLine(string.Format("{0:o} Entry {1}.{2}", start, method.DeclaringType, method.Name));
        }

        /// <summary>
        /// Writes one trace line when the method is left, with the time spent since start.
        /// </summary>
        public static void Exit(MethodBase method, DateTime end, DateTime start)
        {
            Trace.WriteLine(string.Format("{0:o} Exit {1}.{2} ({3} ms)", end, method.DeclaringType, method.Name, (end - start).TotalMilliseconds));
        }
    }
}
