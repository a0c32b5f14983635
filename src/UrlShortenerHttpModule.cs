using System;
using System.Security;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Belralia.UrlShortener
{
    /// <summary>
    /// This http module handles redirects and digs up info from SharePoint as
    /// it is the central redirect handler ever running on a SharePoint instance.
    /// </summary>
    public sealed class UrlShortenerHttpModule : IHttpModule
    {
        /// <summary>
        /// Disposes of the resources (other than memory) used by the module that implements <see cref="T:System.Web.IHttpModule"/>.
        /// </summary>
        public void Dispose()
        { 
        }
        
        /// <summary>
        /// Initializes a module and prepares it to handle requests.
        /// </summary>
        /// <param name="context">An <see cref="T:System.Web.HttpApplication"/> that provides access to the methods, properties, and events common to all application objects within an ASP.NET application</param>
        public void Init(HttpApplication context)
        {
            // Every request of the web application passes through BeginRequest, before SharePoint
            // handles it.
            context.BeginRequest += new EventHandler(context_BeginRequest);
        }

        void context_BeginRequest(object sender, EventArgs e)
        {
            HttpContext context = HttpContext.Current;

            // AbsolutePath excludes the query string; "/" alone has length 1 and is skipped.
            string url = context.Request.Url.AbsolutePath;

            //we're only processing requests if we have more URL elements
            //than just the HOST header
            if (url.Length > 1)
            {
                // Example: "/1a2b3c" gives "1a2b3c"; deeper paths such as "/sites/a" become
                // "sites/a" and are looked up too.
                string shortName = url.Substring(1, url.Length - 1);

                // Elevated so the central list can be read for any caller, including anonymous
                // ones.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPWebApplication webApp = SPAdministrationWebApplication.Local;
                    using (SPSite site = webApp.Sites[0])
                    {
                        using (SPWeb web = site.RootWeb)
                        {
                            SPList urlList = web.Lists[SPUtility.GetLocalizedString("$Resources:belraliaurlshortener,StorageName", "belraliaurlshortener", web.Language)];

                            SPQuery query = new SPQuery
                            {
                                Query = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>" + SecurityElement.Escape(shortName) + "</Value></Eq></Where>"
                            };

                            // Only exactly one match redirects; with none or with duplicates the
                            // request continues unchanged.
                            SPListItemCollection results = urlList.GetItems(query);
                            //if results, we must have a match, because the Title is the lookup field
                            if (results.Count == 1)
                            {
                                SPListItem result = results[0];

                                // RedirectTo holds the long URL stored by GenerateShortUrl, and
                                // Response.Redirect(string) ends the response here.
                                context.Response.Redirect(result["RedirectTo"].ToString());
                            }
                        }
                    }
                });
            }
        }
    }
}
