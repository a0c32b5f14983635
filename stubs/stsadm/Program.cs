// Stand-in for SharePoint's stsadm admin command: only "-o activatefeature -name <feature folder> [-url <web application URL>]".
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

/// <summary>
/// Takes flag/value pairs, loads the named feature's feature.xml, and activates it on the -url web
/// application or the farm.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        Dictionary<string, string> options = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            options[args[i].TrimStart('-')] = args[i + 1];
        }

        if (!options.TryGetValue("o", out string operation) || operation != "activatefeature" || !options.ContainsKey("name"))
        {
            Console.Error.WriteLine("usage: stsadm -o activatefeature -name <feature folder> [-url <web application URL>]");
            return 1;
        }

        XElement definition = XElement.Load(Path.Combine(SPUtility.GetGenericSetupPath("TEMPLATE/FEATURES"), options["name"], "feature.xml"));
        SPFeatureCollection features = options.ContainsKey("url") ? SPWebApplication.Lookup(new Uri(options["url"])).Features : SPFarm.Local.Features;
        features.Add((Guid)definition.Attribute("Id"), false);
        Console.WriteLine("Operation completed successfully.");
        return 0;
    }
}
