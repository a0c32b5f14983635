using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace Belralia.UrlShortener
{
    /// <summary>
    /// Codebehind class for GenerateItem
    /// </summary>
    public class GenerateItem : LayoutsPageBase
    {
        protected System.Web.UI.WebControls.TextBox TextBoxGeneratedUrl;
        protected System.Web.UI.WebControls.TextBox InputFormTextBoxResult;
        protected System.Web.UI.WebControls.Button ButtonOk;
        protected System.Web.UI.WebControls.Button ButtonClose;
        protected System.Web.UI.WebControls.CustomValidator CustomValidator1;
        protected System.Web.UI.WebControls.Panel PanelStep1;
        protected System.Web.UI.WebControls.Panel PanelStep2;

        /// <summary>
        /// Gets or sets the generated short URL.
        /// </summary>
        /// <value>The generated short URL.</value>
        public string GeneratedShortUrl { get; set; }

        /// <summary>
        /// Raises the <see cref="E:System.Web.UI.Control.Load"/> event.
        /// </summary>
        /// <param name="e">The <see cref="T:System.EventArgs"/> object that contains the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        /// <summary>
        /// Handles the Click event of the ButtonOk control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="T:System.EventArgs"/> instance containing the event data.</param>
        protected void ButtonOk_Click(object sender, EventArgs e)
        {
            // Page.IsValid includes ValidateCustomEntry, so a custom name that is already taken
            // stops here and the form stays on step 1.
            if (Page.IsValid)
            {
                GeneratedShortUrl = string.Empty;

                //determine how to retrieved the short url item
                //if it's a library we don't wanna refresh the long URL, because that will keep changing
                //as the user gets redirected from document to document
                if (string.IsNullOrEmpty(Request.QueryString["List"]))
                {
                    string source = Request.QueryString["Source"];
                    // Only a single-slash local path or a URL that maps to this farm is stored as
                    // a redirect target; anything else is refused before it reaches the shared
                    // list.
                    if (!IsFarmUrl(source))
                    {
                        throw new SPException("The URL to shorten must point to a location within this SharePoint farm.");
                    }

                    // An empty TextBoxGeneratedUrl makes GenerateShortUrl fall back to a hash of
                    // the URL.
                    GeneratedShortUrl = URLShortener.GenerateShortUrl(source,
                        TextBoxGeneratedUrl.Text);
                }
                else
                {
                    // List must parse as a GUID and ItemId as an integer, otherwise the Guid
                    // constructor or int.Parse throws a FormatException.
                    GeneratedShortUrl = URLShortener.GenerateShortUrl(SPContext.Current.Web.Lists[new Guid(Request.QueryString["List"])],
                        int.Parse(Request.QueryString["ItemId"]), TextBoxGeneratedUrl.Text);
                }

                // The result view is shown only after a short URL was produced; an exception above
                // leaves step 1 showing.
                PanelStep1.Visible = false;
                PanelStep2.Visible = true;
                    
                InputFormTextBoxResult.Text = GeneratedShortUrl;
            }
        }

        /// <summary>
        /// Validates the custom entry.
        /// </summary>
        /// <param name="source">The source of the event.</param>
        /// <param name="args">The <see cref="System.Web.UI.WebControls.ServerValidateEventArgs"/> instance containing the event data.</param>
        protected void ValidateCustomEntry(object source, ServerValidateEventArgs args)
        {
            // An empty custom name is accepted because a hash-based name is generated instead.
            if (args.Value.Length == 0)
            {
                args.IsValid = true;
                return;
            }

            // Names are matched against the Title field of the central list, the same field the
            // redirect module looks up.
            args.IsValid = !URLShortener.DoesCustomNameExist(args.Value);
        }

        /// <summary>
        /// Handles the Click event of the ButtonClose control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="T:System.EventArgs"/> instance containing the event data.</param>
        protected void ButtonClose_Click(object sender, EventArgs e)
        {
            // Without a Source the postback simply re-renders this page.
            if (string.IsNullOrEmpty(Request.QueryString["Source"]))
            {
                return;
            }

            SPUtility.Redirect(Request.QueryString["Source"], SPRedirectFlags.Default, Context);
        }

        private static bool IsFarmUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out uri))
            {
                return false;
            }

            if (!uri.IsAbsoluteUri)
            {
                // Browsers read forms such as "//host/x" or "/\host/x" as another host, so only
                // paths with a single leading slash count as local.
                return url.StartsWith("/") && !url.StartsWith("//") && !url.StartsWith("/\\");
            }

            // An absolute URL counts only when it maps to an alternate access URL of this farm.
            return SPAlternateUrl.Lookup(uri) != null;
        }
    }
}
