using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Belralia.UrlShortener
{
    /// <summary>
    /// URL Shortener settings
    /// </summary>
    public class UrlShortenerSettings : LayoutsPageBase
    {
        protected System.Web.UI.WebControls.Button ButtonOk;
        protected WebApplicationSelector WebApplicationSelector;

        /// <summary>
        /// Handles the Click event of the ButtonOk control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="T:System.EventArgs"/> instance containing the event data.</param>
        protected void ButtonOk_Click(object sender, EventArgs e)
        {
            // Settings live in the property bag of this root web, the same place URLShortener
            // reads its base URL from.
            SPWebApplication webApp = SPAdministrationWebApplication.Local;
            using (SPSite site = webApp.Sites[0])
            {
                using (SPWeb web = site.RootWeb)
                {
                    //do we already have the settings? then we first remove them
                    if (web.Properties.ContainsKey("BelraliaUrlShortener"))
                    {
                        string oldWebApp = web.Properties["BelraliaUrlShortener"];
                        // The stored value must be an absolute URL, otherwise new Uri throws.
                        SPWebApplication oldWebApplication = SPWebApplication.Lookup(new Uri(oldWebApp));
                        try
                        {
                            // Failures are ignored so that a feature which is missing or inactive
                            // on the old web application does not block switching.
                            oldWebApplication.Features.Remove(new Guid("9B44F77A-41AA-4A6B-8B43-61DA567A5EAA"), true);
                        } catch (Exception) {}

                        web.Properties.Remove("BelraliaUrlShortener");
                    }
                    
                    //get the current web application we're activating the feature for
                    SPWebApplication currentSelectedWebApp = WebApplicationSelector.CurrentItem;
                    // The force flag activates the feature even if it is already present.
                    currentSelectedWebApp.Features.Add(new Guid("9B44F77A-41AA-4A6B-8B43-61DA567A5EAA"), true);

                    //find default zone URL for this webApp
                    SPAlternateUrl outgoingUrl = currentSelectedWebApp.AlternateUrls.Where(item => item.UrlZone.ToString().Equals("Default")).FirstOrDefault();

                    if (outgoingUrl == null)
                    {
                        throw new SPException("Unable to find default zone for the selected web application.");
                    }

                    web.Properties.Add("BelraliaUrlShortener", outgoingUrl.IncomingUrl);

                    // Without Update the property change is not persisted.
                    web.Properties.Update();
                }
            }
        }
    }
}
