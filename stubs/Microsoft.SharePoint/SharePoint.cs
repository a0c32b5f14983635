// Stand-in for SharePoint's object model (Microsoft.SharePoint), not SharePoint itself: the farm's
// configuration and content live in one XML file, named by the SHAREPOINT_FARM environment variable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Keeps the whole farm, with its webs, property bags, lists, fields and items, in one XML
    /// document read from the file named by SHAREPOINT_FARM, instead of SharePoint's databases.
    /// Root loads the file again whenever the path or the file's last-write time differs from what
    /// this process last loaded or saved. Each Update saves the whole document that the changed
    /// element belongs to.
    /// </summary>
    internal static class FarmFile
    {
        static XDocument document;
        static string loadedPath;
        static DateTime loadedTime;

        static string FilePath => Environment.GetEnvironmentVariable("SHAREPOINT_FARM");

        // The farm element, read again when the file has changed since this process read or wrote it
        internal static XElement Root
        {
            get
            {
                lock (typeof(FarmFile))
                {
                    if (document == null || loadedPath != FilePath || loadedTime != File.GetLastWriteTimeUtc(FilePath))
                    {
                        document = XDocument.Load(FilePath);
                        Loaded();
                    }
                    return document.Root;
                }
            }
        }

        internal static void Save(XElement element)
        {
            lock (typeof(FarmFile))
            {
                document = element.Document;
                document.Save(FilePath);
                Loaded();
            }
        }

        static void Loaded()
        {
            loadedPath = FilePath;
            loadedTime = File.GetLastWriteTimeUtc(FilePath);
        }

        // A folder that the farm file names, relative to the farm file's own folder
        internal static string Folder(string name) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(FilePath)), name);
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// Runs the delegate directly under the caller's identity, whereas SharePoint runs it as
        /// the application pool account.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) => secureCode();
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }

        public SPException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class SPContext
    {
        public static SPContext Current => HttpContext.Current == null ? null : new SPContext();

        // The root web of the web application that the current request's URL belongs to
        public SPWeb Web => SPWebApplication.Lookup(HttpContext.Current.Request.Url).Sites[0].RootWeb;
    }

    public class SPSite : IDisposable
    {
        readonly SPWebApplication webApplication;

        internal SPSite(SPWebApplication webApplication) { this.webApplication = webApplication; }

        public SPWeb RootWeb => new SPWeb(webApplication);

        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        readonly XElement element;

        internal SPWeb(SPWebApplication webApplication)
        {
            element = webApplication.Element.Element("Web");
            Url = webApplication.Url;
        }

        public string Url { get; }

        public uint Language => (uint)element.Attribute("Language");

        /// <summary>
        /// Only stored, since nothing in this stub reads it, whereas SharePoint refuses updates
        /// during a GET unless it is set.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }

        public SPListCollection Lists => new SPListCollection(element);

        public SPPropertyBag Properties => new SPPropertyBag(element);

        public void Dispose() { }
    }

    public class SPPropertyBag
    {
        readonly XElement web;

        internal SPPropertyBag(XElement web) { this.web = web; }

        XElement Find(string key) => web.Elements("Property").FirstOrDefault(p => (string)p.Attribute("Name") == key);

        public bool ContainsKey(string key) => Find(key) != null;

        public string this[string key] => (string)Find(key)?.Attribute("Value");

        /// <summary>
        /// Appends a second Property element for a key already present, and the indexer then reads
        /// the first one; SharePoint's property bag rejects a duplicate key.
        /// </summary>
        public void Add(string key, string value) => web.Add(new XElement("Property", new XAttribute("Name", key), new XAttribute("Value", value)));

        public void Remove(string key) => Find(key)?.Remove();

        public void Update() => FarmFile.Save(web);
    }

    public enum SPListTemplateType { GenericList = 100 }

    public enum SPFieldType { Note = 3 }

    public enum PAGETYPE { PAGE_DISPLAYFORM = 4 }

    public class SPListCollection : IEnumerable<SPList>
    {
        readonly XElement web;

        internal SPListCollection(XElement web) { this.web = web; }

        public SPList this[string title] => this.FirstOrDefault(l => l.Title == title) ?? throw new ArgumentException("List does not exist: " + title);

        public SPList this[Guid id] => this.FirstOrDefault(l => (Guid)l.Element.Attribute("Id") == id) ?? throw new ArgumentException("List does not exist: " + id);

        public Guid Add(string url, string description, SPListTemplateType templateType)
        {
            Guid id = Guid.NewGuid();
            web.Add(new XElement("List", new XAttribute("Id", id), new XAttribute("Title", url), new XAttribute("Url", "Lists/" + url),
                new XAttribute("Description", description), new XAttribute("Template", templateType)));
            FarmFile.Save(web);
            return id;
        }

        public IEnumerator<SPList> GetEnumerator() => web.Elements("List").Select(e => new SPList(e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPList
    {
        internal readonly XElement Element;

        internal SPList(XElement element) { Element = element; }

        internal string Url => (string)Element.Attribute("Url");

        public string Title
        {
            get => (string)Element.Attribute("Title");
            set => Element.SetAttributeValue("Title", value);
        }

        public bool EnableAttachments
        {
            get => (bool?)Element.Attribute("EnableAttachments") ?? true;
            set => Element.SetAttributeValue("EnableAttachments", value);
        }

        public SPFieldCollection Fields => new SPFieldCollection(Element);

        public SPView DefaultView => new SPView(Element);

        public SPListItemCollection Items => new SPListItemCollection(this, Element.Elements("Item"));

        public Dictionary<PAGETYPE, SPForm> Forms => new Dictionary<PAGETYPE, SPForm>
        {
            { PAGETYPE.PAGE_DISPLAYFORM, new SPForm(Url + ((string)Element.Attribute("Template") == "DocumentLibrary" ? "/Forms" : "") + "/DispForm.aspx") }
        };

        public SPListItem GetItemById(int id) => Items.FirstOrDefault(i => i.ID == id) ?? throw new ArgumentException("Item does not exist: " + id);

        // Evaluates the query's <Eq> on one field
        public SPListItemCollection GetItems(SPQuery query)
        {
            // Reads only the query's single Eq and compares its value as a plain string, throwing
            // when there is no Eq or more than one; SharePoint evaluates full CAML.
            XElement eq = XElement.Parse(query.Query).Descendants("Eq").Single();
            string field = (string)eq.Element("FieldRef").Attribute("Name");
            return new SPListItemCollection(this, Element.Elements("Item").Where(i => (string)i.Attribute(field) == eq.Element("Value").Value));
        }

        public void Update() => FarmFile.Save(Element);
    }

    public class SPForm
    {
        internal SPForm(string url) { Url = url; }

        public string Url { get; }
    }

    public class SPFieldCollection
    {
        readonly XElement list;

        internal SPFieldCollection(XElement list) { this.list = list; }

        XElement Find(string name) => list.Elements("Field").FirstOrDefault(f => (string)f.Attribute("Name") == name);

        public bool ContainsField(string name) => Find(name) != null;

        public string Add(string name, SPFieldType type, bool required)
        {
            // Changes only the list element in memory until something saves it, whereas
            // SharePoint's Add commits the field at once.
            list.Add(new XElement("Field", new XAttribute("Name", name), new XAttribute("Type", type), new XAttribute("Required", required)));
            return name;
        }

        public SPField this[string name] => new SPField(Find(name) ?? throw new ArgumentException("Field does not exist: " + name));
    }

    public class SPField
    {
        readonly XElement element;

        internal SPField(XElement element) { this.element = element; }

        public string Description
        {
            get => (string)element.Attribute("Description");
            set => element.SetAttributeValue("Description", value);
        }

        public void Update() => FarmFile.Save(element);
    }

    public class SPView
    {
        readonly XElement list;

        internal SPView(XElement list) { this.list = list; }

        public SPViewFieldCollection ViewFields => new SPViewFieldCollection(list);

        public void Update() => FarmFile.Save(list);
    }

    public class SPViewFieldCollection
    {
        readonly XElement list;

        internal SPViewFieldCollection(XElement list) { this.list = list; }

        public void Add(string name) => list.Add(new XElement("ViewField", new XAttribute("Name", name)));
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        readonly SPList list;
        readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, IEnumerable<XElement> elements)
        {
            this.list = list;
            items = elements.Select(e => new SPListItem(list, e)).ToList();
        }

        public int Count => items.Count;

        public SPListItem this[int index] => items[index];

        public SPListItem Add() => new SPListItem(list, new XElement("Item"));

        public IEnumerator<SPListItem> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPListItem
    {
        readonly SPList list;
        readonly XElement element;

        internal SPListItem(SPList list, XElement element)
        {
            this.list = list;
            this.element = element;
        }

        public object this[string fieldName]
        {
            get => (string)element.Attribute(fieldName);
            set => element.SetAttributeValue(fieldName, value);
        }

        public int ID => (int?)element.Attribute("ID") ?? 0;

        // A document item names its file
        public SPFile File => element.Attribute("FileLeafRef") == null ? null : new SPFile();

        public string Url => list.Url + "/" + (string)element.Attribute("FileLeafRef");

        // A new item gets the next ID of its list
        public void Update()
        {
            if (element.Parent == null)
            {
                // Numbers a new item one above the highest ID now in the list (1 when the list is
                // empty), so a deleted top ID is given out again; SharePoint never reuses item
                // IDs.
                element.SetAttributeValue("ID", list.Element.Elements("Item").Select(i => (int)i.Attribute("ID")).DefaultIfEmpty().Max() + 1);
                list.Element.Add(element);
            }
            FarmFile.Save(list.Element);
        }
    }

    public class SPFile
    {
        internal SPFile() { }
    }

    public abstract class SPFeatureReceiver
    {
        public abstract void FeatureActivated(SPFeatureReceiverProperties properties);

        public abstract void FeatureDeactivating(SPFeatureReceiverProperties properties);

        public abstract void FeatureInstalled(SPFeatureReceiverProperties properties);

        public abstract void FeatureUninstalling(SPFeatureReceiverProperties properties);
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; internal set; }
    }

    public class SPFeature
    {
        // The SPWebApplication, or the SPFarm for a farm feature
        public object Parent { get; internal set; }
    }

    public class SPFeatureCollection
    {
        readonly XElement owner;
        readonly object parent;

        internal SPFeatureCollection(XElement owner, object parent)
        {
            this.owner = owner;
            this.parent = parent;
        }

        XElement Find(Guid featureId) => owner.Elements("Feature").FirstOrDefault(f => (Guid)f.Attribute("Id") == featureId);

        // Records the feature as active on its parent, then runs the receiver of its definition
        public SPFeature Add(Guid featureId, bool force)
        {
            XElement definition = Definition(featureId);
            // Ignores force: an active feature is recorded once more and its receiver runs again,
            // whereas SharePoint without force throws for a feature that is already active.
            if (Find(featureId) == null)
            {
                owner.Add(new XElement("Feature", new XAttribute("Id", featureId)));
            }
            FarmFile.Save(owner);
            SPFeature feature = new SPFeature { Parent = parent };
            Receiver(definition)?.FeatureActivated(new SPFeatureReceiverProperties { Feature = feature });
            return feature;
        }

        public void Remove(Guid featureId, bool force)
        {
            XElement record = Find(featureId) ?? throw new ArgumentException("Feature is not activated: " + featureId);
            Receiver(Definition(featureId))?.FeatureDeactivating(new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = parent } });
            record.Remove();
            FarmFile.Save(owner);
        }

        static XElement Definition(Guid featureId) =>
            Directory.GetFiles(Utilities.SPUtility.GetGenericSetupPath("TEMPLATE/FEATURES"), "feature.xml", SearchOption.AllDirectories)
                .Select(XElement.Load).FirstOrDefault(f => (Guid)f.Attribute("Id") == featureId)
            ?? throw new ArgumentException("Feature is not installed: " + featureId);

        static SPFeatureReceiver Receiver(XElement definition) => definition.Attribute("ReceiverClass") == null ? null :
            (SPFeatureReceiver)Activator.CreateInstance(Type.GetType((string)definition.Attribute("ReceiverClass") + ", " + (string)definition.Attribute("ReceiverAssembly"), true));
    }
}
