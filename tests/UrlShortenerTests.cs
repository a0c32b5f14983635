/*
 * These tests give each case a throwaway farm in a fresh temp folder. The constructor copies the
 * stub web.config, rewrites the seed farm.xml so its Hive attribute names the source tree's _12
 * folder, and points the SHAREPOINT_FARM variable at the copy. Tests then activate features
 * through Program.Main or the web application's feature collection. They choose the portal through
 * a Central Administration property, then check stored list items, the saved farm.xml, trace
 * output and web.config text. Test parallelization is off because the environment variable,
 * HttpContext.Current and Trace.Listeners are shared by the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;
using Belralia.UrlShortener;
using Belralia.UrlShortener._12.Resources;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belralia.UrlShortener.Tests
{
    // Each test runs on its own copy of the seed farm, as the object model of the farm reads it.
    public class UrlShortenerTests
    {
        /// <summary>
        /// Resolved once from the compile-time path of this source file; the stubs and src folders
        /// are looked up beneath it.
        /// </summary>
        internal static readonly string Root = Folder();
        static readonly Guid WebApplicationFeature = new Guid("9B44F77A-41AA-4A6B-8B43-61DA567A5EAA");
        const string Portal = "http://127.0.0.1:8080";
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder name here.
        /// </summary>
        readonly string farm = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public UrlShortenerTests()
        {
            Directory.CreateDirectory(Path.Combine(farm, "portal"));
            File.Copy(Path.Combine(Root, "stubs", "web.config"), Path.Combine(farm, "portal", "web.config"));
            XElement seed = XElement.Load(Path.Combine(Root, "stubs", "farm.xml"));
            seed.SetAttributeValue("Hive", Path.Combine(Root, "src", "_12"));
            seed.Save(Path.Combine(farm, "farm.xml"));
            // Process-wide, so every farm lookup in the current test reads this test's copy.
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", Path.Combine(farm, "farm.xml"));
            // Clears the fake request that the item test installs, so later tests start without
            // one.
            HttpContext.Current = null;
        }

        /// <summary>
        /// With this file at repo/tests/UrlShortenerTests.cs, the parent of tests gives repo.
        /// </summary>
        static string Folder([CallerFilePath] string path = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), ".."));

        static SPWeb CentralAdministration => SPAdministrationWebApplication.Local.Sites[0].RootWeb;

        /// <summary>
        /// The console entry point must return exit code 0, or the test fails here.
        /// </summary>
        static void ActivateFarmFeature() => Assert.Equal(0, Program.Main(new[] { "-o", "activatefeature", "-name", "UrlShortenerFarm" }));

        static void ChoosePortal()
        {
            SPWeb web = CentralAdministration;
            // Until this key exists, GenerateShortUrl throws "Cannot find url", as the hash test
            // checks first.
            web.Properties.Add("BelraliaUrlShortener", Portal);
            web.Properties.Update();
        }

        static string RedirectTo(string shortName)
        {
            // CAML query on the Title field; shortName is concatenated into the XML as given.
            SPListItemCollection items = CentralAdministration.Lists["UrlShortener"].GetItems(new SPQuery
            {
                Query = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>" + shortName + "</Value></Eq></Where>"
            });
            // Returns null unless exactly one item matches, so the missing "none" entry reads as
            // null.
            return items.Count == 1 ? (string)items[0]["RedirectTo"] : null;
        }

        [Fact]
        public void FarmFeatureCreatesTheStorageListAndActivatingAgainKeepsEntries()
        {
            ActivateFarmFeature();
            // Reads the farm.xml saved on disk, so it checks what activation persisted rather than
            // the in-memory view.
            XElement field = XElement.Load(Path.Combine(farm, "farm.xml")).XPathSelectElement("WebApplication[@Admin='true']/Web/List[@Title='UrlShortener']/Field[@Name='RedirectTo']");
            Assert.Equal("true", (string)field.Attribute("Required"));

            ChoosePortal();
            URLShortener.GenerateShortUrl(Portal + "/a.aspx", "kept");
            // A second activation must keep the existing list, or the "kept" entry would be lost.
            ActivateFarmFeature();
            Assert.True(URLShortener.DoesCustomNameExist("kept"));
        }

        [Fact]
        public void ShortUrlIsStoredUnderItsHashOrCustomNameOnceTheShortenerIsChosen()
        {
            ActivateFarmFeature();
            string url = Portal + "/Pages/Home.aspx";
            SPException error = Assert.Throws<SPException>(() => URLShortener.GenerateShortUrl(url, ""));
            Assert.Equal("Cannot find url", error.Message);

            ChoosePortal();
            string hash = Utilities.GenerateHash(url);
            // A blank custom name makes the hash of the full URL the short name, stored as an
            // item's Title.
            Assert.Equal(Portal + "/" + hash, URLShortener.GenerateShortUrl(url, ""));
            Assert.Equal(url, RedirectTo(hash));

            Assert.False(URLShortener.DoesCustomNameExist("home"));
            Assert.Equal(Portal + "/home", URLShortener.GenerateShortUrl(url, "home"));
            Assert.True(URLShortener.DoesCustomNameExist("home"));
        }

        [Fact]
        public void ItemShortUrlPointsAtTheDocumentOrTheDisplayFormAndAnUnknownItemIsTraced()
        {
            ActivateFarmFeature();
            ChoosePortal();
            // A fake request under the portal address lets SPContext.Current.Web resolve to the
            // portal web.
            HttpContext.Current = new HttpContext(new HttpRequest("", Portal + "/_layouts/GenerateItem.aspx", ""), new HttpResponse(TextWriter.Null));
            SPWeb portal = SPContext.Current.Web;
            URLShortener.GenerateShortUrl(portal.Lists["Documents"], 1, "doc");
            URLShortener.GenerateShortUrl(portal.Lists["Links"], 2, "link");
            // A library item redirects to its file, while a plain list item redirects to its
            // DispForm page with the item ID.
            Assert.Equal(Portal + "/Documents/Welcome.txt", RedirectTo("doc"));
            Assert.Equal(Portal + "/Lists/Links/DispForm.aspx?ID=2", RedirectTo("link"));

            StringWriter log = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(log);
            // The listener captures the trace written when item 99 cannot be found.
            Trace.Listeners.Add(listener);
            try
            {
                Assert.Throws<SPException>(() => URLShortener.GenerateShortUrl(portal.Lists["Links"], 99, "none"));
            }
            finally
            {
                // Removed in finally so later tests do not write into this log.
                Trace.Listeners.Remove(listener);
            }
            Assert.Contains("4C535553 High BelraliaUrlShortener", log.ToString());
            Assert.Null(RedirectTo("none"));
        }

        [Fact]
        public void ResourcesAreEmbedded()
        {
            Assert.Equal("UrlShortener", belraliaurlshortener.StorageName);
        }

        [Fact]
        public void WebApplicationFeatureAddsTheModuleToWebConfigAndRemovingTakesItOut()
        {
            string path = Path.Combine(farm, "portal", "web.config");
            // Snapshot taken before activation, because the later comparison is on exact text.
            string before = File.ReadAllText(path);
            SPWebApplication.Lookup(new Uri(Portal)).Features.Add(WebApplicationFeature, true);
            XElement config = XElement.Load(path);
            // Both the classic and the integrated pipeline sections must register the module.
            foreach (string section in new[] { "system.web/httpModules", "system.webServer/modules" })
            {
                XElement add = config.XPathSelectElement(section + "/add[@name='BelraliaUrlShortenerModule']");
                Assert.Equal(typeof(UrlShortenerHttpModule).AssemblyQualifiedName, (string)add.Attribute("type"));
            }

            SPWebApplication.Lookup(new Uri(Portal)).Features.Remove(WebApplicationFeature, true);
            // Removal has to restore the file character for character.
            Assert.Equal(before, File.ReadAllText(path));
        }
    }
}
