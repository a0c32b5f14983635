using System;
using System.Reflection;
using Belralia.UrlShortener.Tracer;

namespace Belralia.UrlShortener
{
    /// <summary>
    /// Provides utility methods
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Generates a dirty hash string from URL (not relevant for multiple linking)
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns>Hash string</returns>
        public static string GenerateHash(string url)
        {
            // Lower-casing first gives URLs that differ only in case the same name. Example: a
            // hash of -1 formats as "FFFFFFFF" and becomes "ffffffff", so names are at most 8 hex
            // digits.
            return String.Format("{0:X}", url.ToLower().GetHashCode()).ToLower();
        }

        /// <summary>
        /// Traces the error.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void WriteError(string message)
        {
            // The provider is registered and unregistered around each single write, and "LSUS" is
            // the trace tag.
            TraceProvider.RegisterTraceProvider();
            TraceProvider.WriteTrace(TraceProvider.TagFromString("LSUS"), TraceProvider.TraceSeverity.High, Guid.Empty, Assembly.GetCallingAssembly().FullName, "BelraliaUrlShortener", "BelraliaUrlShortener", message);
            TraceProvider.UnregisterTraceProvider();
        }
    }
}
