/*
 * On farm feature activation, creates the list that holds short entries in the first site
 * collection of the local Central Administration web application, named from belraliaurlshortener
 * resources in the root web's language, only when no list of that name exists. Deactivate leaves
 * the list and its entries untouched.
 */
using System;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;

namespace Belralia.UrlShortener
{
    /// <summary>
    /// FarmHelper to activate and deactivate farm feature
    /// </summary>
    public static class FarmHelper
    {
        // FEATURE ACTIVATED
        public static void Activate()
        {
            Trace.WriteLine("Activating FarmFeature");

            // get rootsite
            SPWebApplication app = SPAdministrationWebApplication.Local;
            // Sites[0] is the first site collection of Central Administration; the using blocks
            // dispose site and web afterwards.
            using (SPSite site = app.Sites[0])
            using (SPWeb web = site.RootWeb)
            {
                String listName = SPUtility.GetLocalizedString("$Resources:belraliaurlshortener,StorageName", "belraliaurlshortener", web.Language);
                String listUrl = SPUtility.GetLocalizedString("$Resources:belraliaurlshortener,StorageUrl", "belraliaurlshortener", web.Language);
                String listDescripton = SPUtility.GetLocalizedString("$Resources:belraliaurlshortener,StorageDescription", "belraliaurlshortener", web.Language);

                Trace.WriteLine("Checking if list exists.");
                // An existing list is kept, so activating again keeps all stored short entries.
                if (!web.ListExists(listName))
                {
                    Trace.WriteLine("Creating List");
                    Guid guid = web.Lists.Add(listUrl, listDescripton, SPListTemplateType.GenericList);
                    // The list is added under listUrl, then given the localized name that the
                    // existence check tests.
                    SPList list = web.Lists[guid];
                    list.Title = listName;
                    list.EnableAttachments = false;
                    list.AddField("RedirectTo", "", SPFieldType.Note, true);
                    SPView view = list.DefaultView;
                    // RedirectTo is added to the default view so list pages show each target.
                    view.ViewFields.Add("RedirectTo");
                    view.Update();
                    list.Update();
                }
            }

            Trace.WriteLine("Done.");
        }

        // FEATURE DEACTIVATED
        public static void Deactivate()
        {
        }

    }
}
