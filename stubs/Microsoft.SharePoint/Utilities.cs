// Stand-in for SharePoint's object model (Microsoft.SharePoint.Utilities), not SharePoint itself.
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Utilities
{
    /// <summary>
    /// Resolves hive folders from the farm file, reads resource strings from hive .resx files, and
    /// redirects plainly, ignoring the flags.
    /// </summary>
    public enum SPRedirectFlags { Default }

    public static class SPUtility
    {
        // A folder of the hive that the farm file names
        public static string GetGenericSetupPath(string subFolder) => Path.Combine(FarmFile.Folder((string)FarmFile.Root.Attribute("Hive")), subFolder);

        // Reads "$Resources:file,key" from the hive's Resources/file.resx
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            if (!source.StartsWith("$Resources:"))
            {
                return source;
            }

            string[] parts = source.Substring("$Resources:".Length).Split(',');
            string file = parts.Length > 1 ? parts[0] : defaultResourceFile;
            return XElement.Load(Path.Combine(GetGenericSetupPath("Resources"), file + ".resx")).Elements("data")
                .Where(d => (string)d.Attribute("name") == parts.Last()).Select(d => (string)d.Element("value")).FirstOrDefault() ?? source;
        }

        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            context.Response.Redirect(url);
            return true;
        }
    }
}
