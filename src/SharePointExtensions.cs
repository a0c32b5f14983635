using System;
using Microsoft.SharePoint;

namespace Belralia.UrlShortener
{
    /// <summary>
    /// Provides helper methods for the SharePoint API
    /// </summary>
    public static class SharePointExtensions
    {
        /// <summary>
        /// Determines whether a specified SPList exists
        /// </summary>
        /// <param name="web">The SPWeb web</param>
        /// <param name="listName">Name of the list</param>
        /// <returns>
        /// 	<c>true</c> if the list exists, otherwise <c>false</c>
        /// </returns>
        public static bool ListExists(this SPWeb web, string listName)
        {
            // The Title comparison is ordinal and case-sensitive, and every list of the web is
            // enumerated.
            foreach (SPList l in web.Lists)
            {
                if (l.Title.Equals(listName))
                {
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Adds a new field to the SPList
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="displayName">Display name of the field</param>
        /// <param name="description">The description.</param>
        /// <param name="fieldType">Type of the field</param>
        /// <param name="required">if set to <c>true</c> field is required</param>
        public static void AddField(this SPList list, string displayName, string description, SPFieldType fieldType, bool required)
        {
            // An existing field is left as is, and its type, required flag and description are not
            // changed.
            if (list.Fields.ContainsField(displayName))
            {
                return;
            }

            list.Fields.Add(displayName, fieldType, required);

            // The field is read back by display name so that the description is set on the stored
            // field.
            SPField field = list.Fields[displayName];

            // An empty description keeps the field's default.
            if (!string.IsNullOrEmpty(description))
            {
                field.Description = description;
            }

            field.Update();
        }
    }
}
