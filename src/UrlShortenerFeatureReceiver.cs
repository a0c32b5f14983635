using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Belralia.UrlShortener
{
    /// <summary>
    /// Web feature activator and deactivator
    /// </summary>
    public sealed class UrlShortenerFeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Occurs after a Feature is activated.
        /// </summary>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                // The feature is scoped to a web application; any other parent makes this cast
                // throw, which is rethrown as an SPException.
                SPWebApplication webApp = (SPWebApplication)properties.Feature.Parent;
                
                // modify the web.config
                webApp.WebConfigModifications.Add(CreateModification(
                    "add[@name='BelraliaUrlShortenerModule']",
                    "configuration/system.web/httpModules", String.Format(
                    "<add name='BelraliaUrlShortenerModule' type='{0}' />",
                    typeof(UrlShortenerHttpModule).AssemblyQualifiedName)));

                // modify the web.config
                webApp.WebConfigModifications.Add(CreateModification(
                    "add[@name='BelraliaUrlShortenerModule']",
                    "configuration/system.webServer/modules", String.Format(
                    "<add name='BelraliaUrlShortenerModule' type='{0}' />",
                    typeof(UrlShortenerHttpModule).AssemblyQualifiedName)));

                // The module is registered under both system.web/httpModules (classic pipeline)
                // and system.webServer/modules (integrated pipeline) so it loads in either IIS
                // mode. Update persists the collection before ApplyWebConfigModifications writes
                // it to web.config on the farm's servers.
                webApp.Update();

                SPFarm.Local.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
            }
            catch (Exception ex)
            {
                throw new SPException("Exception activating feature: " + ex);
            }
        }

        /// <summary>
        /// Occurs when a Feature is deactivated.
        /// </summary>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event.</param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPWebApplication webApp = (SPWebApplication)properties.Feature.Parent;

                // extract all modifications made by this feature
                List<SPWebConfigModification> mods = new List<SPWebConfigModification>();
                // Entries are gathered into a separate list first, because removing from the
                // collection while enumerating it would throw. Every entry with Owner "Belralia"
                // is taken, including any not added by this feature.
                foreach (SPWebConfigModification mod in webApp.WebConfigModifications)
                {
                    if (mod.Owner == "Belralia")
                    {
                        mods.Add(mod);
                    }
                }

                // remove the modifications
                foreach (SPWebConfigModification mod in mods)
                {
                    webApp.WebConfigModifications.Remove(mod);
                }

                // update
                webApp.Update();

                // apply the changes
                SPFarm.Local.Services.GetValue<SPWebService>().ApplyWebConfigModifications();

            }
            catch (Exception ex)
            {
               // Errors are only traced, so deactivation completes even when web.config cannot be
               // updated.
               Trace.WriteLine("Error deactivating Url Shortener Feature");
               Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Occurs when a Feature is installed.
        /// </summary>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event.</param>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// Occurs when a Feature is uninstalled.
        /// </summary>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event.</param>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        protected SPWebConfigModification CreateModification(string name, string path, string value)
        {
            // Owner "Belralia" is what FeatureDeactivating filters on. The name XPath lets
            // EnsureChildNode find an existing node instead of adding a duplicate.
            return new SPWebConfigModification(name, path)
	            {
		            Owner = "Belralia",
		            Value = value,
		            Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode
	            };
        }
    }
}
