using System;
using System.Diagnostics;

namespace Belralia.UrlShortener.Tracer
{
    /// <summary>
    /// Writes the solution's trace entries through System.Diagnostics.Trace
    /// </summary>
    public static class TraceProvider
    {
        /// <summary>
        /// Severity of a trace entry
        /// </summary>
        public enum TraceSeverity
        {
            High
        }

        /// <summary>
        /// Registers the trace provider; Trace needs no registration.
        /// </summary>
        public static void RegisterTraceProvider()
        {
        }

        /// <summary>
        /// Unregisters the trace provider; Trace needs no registration.
        /// </summary>
        public static void UnregisterTraceProvider()
        {
        }

        /// <summary>
        /// Packs the four characters of a tag into a uint.
        /// </summary>
        /// <param name="tag">The four character tag.</param>
        /// <returns>The packed tag</returns>
        public static uint TagFromString(string tag)
        {
            uint value = 0;
            foreach (char c in tag.Substring(0, 4))
            {
                value = (value << 8) | (byte)c;
            }

            return value;
        }

        /// <summary>
        /// Writes one trace entry.
        /// </summary>
        public static void WriteTrace(uint tag, TraceSeverity level, Guid correlation, string exeName, string productName, string categoryName, string message)
        {
            Trace.WriteLine(String.Format("{0:X8} {1} {2}: {3}", tag, level, productName, message), categoryName);
        }
    }
}
