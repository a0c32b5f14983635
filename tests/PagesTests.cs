/*
 * Runs end-to-end tests against a farm started by the bash scripts under stubs, with one
 * StartedFarm fixture shared by all PagesTests tests. Before any test runs, the fixture starts the
 * farm in a fresh temp folder, posts the settings page twice to choose the portal, and waits for
 * the portal to answer again; Dispose stops the farm. Tests drive the pages through one HttpClient
 * that does not follow redirects and scrape each page's hidden inputs to post its form back. They
 * read farm.xml and the portal's web.config from the fixture's folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

namespace Belralia.UrlShortener.Tests
{
    // Starts the farm with stubs/start in a folder of its own, where the administrator chooses the
    // portal twice on the settings page, and stops it afterwards.
    public sealed class StartedFarm : IDisposable
    {
        /// <summary>
        /// A new folder for each run, passed to both scripts, so that farm.xml and
        /// portal/web.config are found under it.
        /// </summary>
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public StartedFarm()
        {
            Run("start");
            PagesTests.ChoosePortal();
            // The second choice lets the test's Assert.Single checks show that saving the settings
            // again does not add the module twice.
            PagesTests.ChoosePortal();
            PagesTests.WaitForPortal();
        }

        public void Dispose() => Run("stop");

        void Run(string command)
        {
            // Quotes both paths so that spaces survive bash, and fails the fixture on any non-zero
            // exit code.
            Process process = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(UrlShortenerTests.Root, "stubs", command) + "\" \"" + Folder + "\"") { UseShellExecute = false });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    // Uses the pages over HTTP, posting their forms as a browser does.
    public class PagesTests : IClassFixture<StartedFarm>
    {
        const string Settings = "http://127.0.0.1:9000/_layouts/UrlShortenerSettings.aspx";
        const string Generate = "http://127.0.0.1:8080/_layouts/GenerateItem.aspx";
        /// <summary>
        /// Redirects are not followed so that Target and the close test can read the 302 and its
        /// Location header.
        /// </summary>
        static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        readonly StartedFarm farm;

        public PagesTests(StartedFarm farm)
        {
            this.farm = farm;
        }

        internal static void ChoosePortal() => Submit(Settings, Get(Settings), "WebApplicationSelector", "http://127.0.0.1:8080", "ButtonOk", "OK");

        // Mono restarts the portal when its web.config changes and drops a request that comes meanwhile
        internal static void WaitForPortal()
        {
            HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // Polls up to 30 times, two seconds apart, and returns without asserting if the portal
            // never answers.
            for (int i = 0; i < 30; i++)
            {
                Thread.Sleep(2000);
                try
                {
                    if (client.GetAsync(Generate).Result.IsSuccessStatusCode)
                    {
                        return;
                    }
                }
                catch (AggregateException)
                {
                }
            }
        }

        static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        static string Get(string url) => Body(Client.GetAsync(url).Result);

        // Posts the page's hidden fields with the given ones
        static HttpResponseMessage Submit(string url, string page, params string[] fields)
        {
            // Matches only inputs whose attributes are written as type, name, id, value in that
            // order; values are HTML-decoded because FormUrlEncodedContent encodes them again.
            List<KeyValuePair<string, string>> form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
                .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value))).ToList();
            // Fields come as name, value pairs, so an odd count throws on the last index.
            for (int i = 0; i < fields.Length; i += 2)
            {
                form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            }
            return Client.PostAsync(url, new FormUrlEncodedContent(form)).Result;
        }

        // Step 2's short URL, or null where the page stays at step 1
        static string ShortUrl(string url, string name)
        {
            // Takes the value attribute written before name="InputFormTextBoxResult" within one
            // tag; no match gives null.
            Match result = Regex.Match(Body(Submit(url, Get(url), "TextBoxGeneratedUrl", name, "ButtonOk", "OK")), "value=\"([^\"]*)\"[^>]*name=\"InputFormTextBoxResult\"");
            return result.Success ? result.Groups[1].Value : null;
        }

        static string Target(string shortUrl)
        {
            HttpResponseMessage response = Client.GetAsync(shortUrl).Result;
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            return response.Headers.Location.OriginalString;
        }

        [Fact]
        public void SettingsStoreThePortalAndRegisterTheModuleOnce()
        {
            Assert.Equal("http://127.0.0.1:8080", (string)XElement.Load(Path.Combine(farm.Folder, "farm.xml")).XPathSelectElement("//Property[@Name='BelraliaUrlShortener']").Attribute("Value"));
            XElement config = XElement.Load(Path.Combine(farm.Folder, "portal", "web.config"));
            Assert.Single(config.XPathSelectElements("system.web/httpModules/add[@name='BelraliaUrlShortenerModule']"));
            Assert.Single(config.XPathSelectElements("system.webServer/modules/add[@name='BelraliaUrlShortenerModule']"));
        }

        [Fact]
        public void PageShortUrlRedirectsToTheSourceAndATakenNameIsRefused()
        {
            string page = Generate + "?Source=/Pages/Home.aspx";
            Assert.Equal("http://127.0.0.1:8080/home", ShortUrl(page, "home"));
            Assert.Equal("/Pages/Home.aspx", Target("http://127.0.0.1:8080/home"));
            // Asking for "home" a second time gets no short URL.
            Assert.Null(ShortUrl(page, "home"));
            // An empty name falls back to the hash of the source path.
            Assert.Equal("http://127.0.0.1:8080/" + Utilities.GenerateHash("/Pages/Home.aspx"), ShortUrl(page, ""));

            // Posts the hidden fields of the page fetched without Source to a URL whose Source is
            // outside the farm.
            HttpResponseMessage outside = Submit(Generate + "?Source=http://example.com/", Get(Generate), "TextBoxGeneratedUrl", "", "ButtonOk", "OK");
            Assert.Equal(HttpStatusCode.InternalServerError, outside.StatusCode);
            Assert.Contains("must point to a location within this SharePoint farm", Body(outside));
        }

        [Fact]
        public void ItemShortUrlsRedirectToTheDisplayFormAndTheDocument()
        {
            Assert.Equal("http://127.0.0.1:8080/Lists/Links/DispForm.aspx?ID=2",
                Target(ShortUrl(Generate + "?List=14235eb5-41c0-4d73-b713-4c1170f59b96&ItemId=2&Source=/Lists/Links", "link")));
            Assert.Equal("http://127.0.0.1:8080/Documents/Welcome.txt",
                Target(ShortUrl(Generate + "?List=b9ec808b-72aa-41b9-bc3f-d6d873976591&ItemId=1&Source=/Documents", "")));
        }

        [Fact]
        public void CloseRedirectsToTheSource()
        {
            string page = Generate + "?Source=/Pages/Close.aspx";
            // Posts Close with the step 2 page's hidden fields rather than those of a fresh GET.
            string step2 = Body(Submit(page, Get(page), "TextBoxGeneratedUrl", "", "ButtonOk", "OK"));
            Assert.Equal("/Pages/Close.aspx", Submit(page, step2, "ButtonClose", "Close").Headers.Location.OriginalString);
        }
    }
}
