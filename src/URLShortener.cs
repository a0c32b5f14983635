using System;
using System.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Belralia.UrlShortener
{
    /// <summary>
    /// URLShortener
    /// </summary>
    public static class URLShortener
    {
        /// <summary>
        /// Generates a shortened URL for the specified SPItem
        /// </summary>
        /// <param name="list">The list holding the item.</param>
        /// <param name="itemId">The SPItem's ID.</param>
        /// <returns>Shortened URL</returns>
        public static string GenerateShortUrl(SPList list, int itemId)
        {
            return GenerateShortUrl(list, itemId, string.Empty);
        }

        /// <summary>
        /// Generates a shortened URL for the specified SPItem
        /// </summary>
        /// <param name="list"></param>
        /// <param name="itemId"></param>
        /// <param name="shortName"></param>
        /// <returns>Shortened URL</returns>
        public static string GenerateShortUrl(SPList list, int itemId, string shortName)
        {
            try
            {
                // GetItemById throws for a missing id; the catch below logs it and rethrows it as
                // an SPException with the original as the inner exception.
                SPListItem item = list.GetItemById(itemId);

                string longUrl = string.Empty;
                
                //if it's a document
                if (item.File != null)
                {
                    longUrl = SPContext.Current.Web.Url + "/" + item.Url;
                }
                else //we're assuming it's a list item then
                {
                    // Any other item links to the list's display form with its ID, e.g.
                    // ".../Lists/Tasks/DispForm.aspx?ID=7".
                    longUrl = SPContext.Current.Web.Url + "/" + list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + item.ID;
                }

                return GenerateShortUrl(longUrl, shortName);
            }
            catch (Exception ex)
            {
                Utilities.WriteError(ex.ToString());
                throw new SPException("An error occurred while attempting to shorten a URL.", ex);
            }
        }

        /// <summary>
        /// Generate a shortened URL from wathever custom name provided, or hash string generated from URL.
        /// </summary>
        /// <param name="longUrl"></param>
        /// <returns></returns>
        public static string GenerateShortUrl(string longUrl)
        {
            return GenerateShortUrl(longUrl, string.Empty);
        }

        /// <summary>
        /// Generate a shortened URL from wathever custom name provided, or hash string generated from URL.
        /// </summary>
        /// <param name="itemUrl"></param>
        /// <param name="shortName"></param>
        /// <returns></returns>
        public static string GenerateShortUrl(string itemUrl, string shortName)
        {
            // The hash is derived from the URL, so the same URL always yields the same name and
            // reuses its existing entry.
            if (string.IsNullOrEmpty(shortName))
            {
                shortName = Utilities.GenerateHash(itemUrl);
            }

            string shortenerUrl = string.Empty;

            // Storage lives in the root web of the first site collection of the Central
            // Administration web application, so it is read and written with elevated rights
            // whatever the caller's own permissions.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWebApplication webApp = SPAdministrationWebApplication.Local;
                using (SPSite site = webApp.Sites[0])
                {
                    using (SPWeb web = site.RootWeb)
                    {
                        // The settings page writes this property; without it no base URL is known
                        // and nothing is stored.
                        if (!web.Properties.ContainsKey("BelraliaUrlShortener"))
                        {
                            throw new SPException(
                                SPUtility.GetLocalizedString("$Resources:belraliaurlshortener,CannotFindUrl", "belraliaurlshortener", web.Language));
                        }

                        SPList urlList = web.Lists[SPUtility.GetLocalizedString("$Resources:belraliaurlshortener,StorageName", "belraliaurlshortener", web.Language)];

                        // Escape keeps characters such as < and & in the name from breaking the
                        // CAML XML.
                        SPQuery query = new SPQuery
                                            {
                                                Query = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>" + SecurityElement.Escape(shortName) + "</Value></Eq></Where>"
                                            };

                        SPListItemCollection results = urlList.GetItems(query);

                        //add item if not exists
                        if (results.Count == 0)
                        {
                            // When the name is already taken, the existing item is kept unchanged
                            // and the returned short URL points at whatever that item redirects
                            // to.
                            SPListItem listItem = urlList.Items.Add();

                            listItem["Title"] = shortName;
                            listItem["RedirectTo"] = itemUrl;

                            // AllowUnsafeUpdates lets Update run on this elevated web object, and
                            // it is switched off straight after.
                            web.AllowUnsafeUpdates = true;
                            listItem.Update();
                            web.AllowUnsafeUpdates = false;
                        }

                        shortenerUrl = web.Properties["BelraliaUrlShortener"];
                    }
                }
            });

            return shortenerUrl + "/" + shortName;
        }

        /// <summary>
        /// Determines whether custom name already exists in database
        /// </summary>
        /// <param name="customName">The custom name.</param>
        /// <returns>
        /// 	<c>true</c> if [custom name exists]; otherwise, <c>false</c>.
        /// </returns>
        public static bool DoesCustomNameExist(string customName)
        {
            bool returnValue = false;

            // This uses the same storage location and property check as GenerateShortUrl, so it
            // also throws when the settings have not been saved.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                SPWebApplication webApp = SPAdministrationWebApplication.Local;
                using (SPSite site = webApp.Sites[0])
                {
                    using (SPWeb web = site.RootWeb)
                    {
                        if (!web.Properties.ContainsKey("BelraliaUrlShortener"))
                        {
                            throw new SPException(
                                SPUtility.GetLocalizedString("$Resources:belraliaurlshortener,CannotFindUrl", "belraliaurlshortener", web.Language));
                        }

                        SPList urlList = web.Lists[SPUtility.GetLocalizedString("$Resources:belraliaurlshortener,StorageName", "belraliaurlshortener", web.Language)];

                        SPQuery query = new SPQuery
                        {
                            Query = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>" + SecurityElement.Escape(customName) + "</Value></Eq></Where>"
                        };

                        SPListItemCollection results = urlList.GetItems(query);

                        if (results.Count > 0)
                        {
                            returnValue = true;
                        }
                    }
                }
            });

            return returnValue;
        }
    }
}
