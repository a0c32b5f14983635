// Stand-in for SharePoint's object model (Microsoft.SharePoint.WebControls), not SharePoint itself.
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// Renders the non-admin web applications from the farm file as a plain select and looks up the
    /// posted URL.
    /// </summary>
    public class LayoutsPageBase : Page
    {
    }

    // Lists the farm's web applications other than Central Administration
    public class WebApplicationSelector : Control
    {
        public SPWebApplication CurrentItem => SPWebApplication.Lookup(new Uri(Context.Request.Form[UniqueID]));

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<select name=\"{0}\">", UniqueID);
            foreach (XElement application in FarmFile.Root.Elements("WebApplication").Where(w => (bool?)w.Attribute("Admin") != true))
            {
                writer.Write("<option value=\"{0}\">{1}</option>", HttpUtility.HtmlAttributeEncode((string)application.Attribute("Url")),
                    HttpUtility.HtmlEncode((string)application.Attribute("Name")));
            }
            writer.Write("</select>");
        }
    }
}
