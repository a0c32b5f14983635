// Stand-in for SharePoint's object model (Microsoft.SharePoint.Administration), not SharePoint itself:
// web applications, features and web.config modifications kept in the farm's XML file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Keeps web applications, activated features and pending web.config modifications as elements
    /// of the farm XML file rather than in a farm configuration database, and each wrapper reads or
    /// rewrites those elements directly. ApplyWebConfigModifications inserts a modification's Value
    /// only when no node with its Name exists under its Path. It records each insertion as an
    /// Applied element and deletes the nodes whose modification is gone, then rewrites web.config
    /// and the farm file.
    /// </summary>
    public class SPFarm
    {
        readonly XElement element = FarmFile.Root;

        public static SPFarm Local => new SPFarm();

        public SPFeatureCollection Features => new SPFeatureCollection(element, this);

        public SPServiceCollection Services => new SPServiceCollection();
    }

    public class SPServiceCollection
    {
        /// <summary>
        /// Creates a fresh instance instead of returning the farm's registered service object, as
        /// SharePoint would; this works here because SPWebService reads all its state from the farm
        /// file.
        /// </summary>
        public T GetValue<T>() where T : new() => new T();
    }

    public class SPWebService
    {
        // Writes each web application's modifications into the web.config in its folder
        public void ApplyWebConfigModifications()
        {
            foreach (XElement application in FarmFile.Root.Elements("WebApplication").ToList())
            {
                if (!application.Elements("WebConfigModification").Any() && !application.Elements("Applied").Any())
                {
                    continue;
                }

                string path = Path.Combine(FarmFile.Folder((string)application.Attribute("Folder")), "web.config");
                XDocument config = XDocument.Load(path, LoadOptions.PreserveWhitespace);

                // take out the nodes added for modifications since removed
                foreach (XElement applied in application.Elements("Applied").ToList())
                {
                    if (!application.Elements("WebConfigModification").Any(m => Same(m, applied)))
                    {
                        config.XPathSelectElement((string)applied.Attribute("Path") + "/" + (string)applied.Attribute("Name"))?.Remove();
                        applied.Remove();
                    }
                }

                foreach (XElement modification in application.Elements("WebConfigModification"))
                {
                    XElement parent = config.XPathSelectElement((string)modification.Attribute("Path"));
                    if (parent.XPathSelectElement((string)modification.Attribute("Name")) == null)
                    {
                        parent.Add(XElement.Parse((string)modification.Attribute("Value")));
                        application.Add(new XElement("Applied", modification.Attribute("Name"), modification.Attribute("Path")));
                    }
                }

                File.WriteAllText(path, config.ToString(SaveOptions.DisableFormatting));
                FarmFile.Save(application);
            }
        }

        static bool Same(XElement a, XElement b) =>
            (string)a.Attribute("Name") == (string)b.Attribute("Name") && (string)a.Attribute("Path") == (string)b.Attribute("Path");
    }

    public class SPWebApplication
    {
        internal readonly XElement Element;
        List<SPWebConfigModification> modifications;

        internal SPWebApplication(XElement element) { Element = element; }

        internal string Url => (string)Element.Attribute("Url");

        // The web application whose URL has the scheme, host and port of the given one
        internal static XElement Find(Uri uri) => FarmFile.Root.Elements("WebApplication").FirstOrDefault(w =>
            Uri.Compare(new Uri((string)w.Attribute("Url")), uri, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0);

        public static SPWebApplication Lookup(Uri requestUri)
        {
            XElement element = Find(requestUri);
            return element == null ? null : new SPWebApplication(element);
        }

        public List<SPSite> Sites => new List<SPSite> { new SPSite(this) };

        public IEnumerable<SPAlternateUrl> AlternateUrls => new[] { new SPAlternateUrl(Url) };

        public SPFeatureCollection Features => new SPFeatureCollection(Element, this);

        public List<SPWebConfigModification> WebConfigModifications => modifications ?? (modifications =
            Element.Elements("WebConfigModification").Select(m => new SPWebConfigModification((string)m.Attribute("Name"), (string)m.Attribute("Path"))
            {
                Owner = (string)m.Attribute("Owner"),
                Value = (string)m.Attribute("Value"),
                Type = (SPWebConfigModification.SPWebConfigModificationType)Enum.Parse(typeof(SPWebConfigModification.SPWebConfigModificationType), (string)m.Attribute("Type"))
            }).ToList());

        public void Update()
        {
            Element.Elements("WebConfigModification").Remove();
            Element.Add(WebConfigModifications.Select(m => new XElement("WebConfigModification", new XAttribute("Name", m.Name), new XAttribute("Path", m.Path),
                new XAttribute("Owner", m.Owner), new XAttribute("Value", m.Value), new XAttribute("Type", m.Type))));
            FarmFile.Save(Element);
        }
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        SPAdministrationWebApplication(XElement element) : base(element) { }

        public static SPAdministrationWebApplication Local =>
            new SPAdministrationWebApplication(FarmFile.Root.Elements("WebApplication").First(w => (bool?)w.Attribute("Admin") == true));
    }

    public enum SPUrlZone { Default }

    public class SPAlternateUrl
    {
        internal SPAlternateUrl(string incomingUrl) { IncomingUrl = incomingUrl; }

        public string IncomingUrl { get; }

        public SPUrlZone UrlZone => SPUrlZone.Default;

        // null for a URL outside the farm
        public static SPAlternateUrl Lookup(Uri uri)
        {
            XElement element = SPWebApplication.Find(uri);
            return element == null ? null : new SPAlternateUrl((string)element.Attribute("Url"));
        }
    }

    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType { EnsureChildNode }

        public SPWebConfigModification(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; }

        public string Path { get; }

        public string Owner { get; set; }

        public string Value { get; set; }

        public SPWebConfigModificationType Type { get; set; }
    }
}
