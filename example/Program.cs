// The host's part, and no more: reads {"Stores": [...], "Context": {...}} from the file named on the
// command line, fills the host's store table, creates the plug-in with that context and calls it.
using System;
using System.Collections.Generic;
using System.IO;
using Liberty.Plugins;
using Newtonsoft.Json;

var host = JsonConvert.DeserializeAnonymousType(File.ReadAllText(args[0]),
    new { Stores = new List<Store>(), Context = new PluginContext() });

RxqStoreRepository.Stores.AddRange(host.Stores);
var plugin = new NimbleLibertyPlugin.NimbleLibertyPlugin { PluginContext = host.Context };

Console.WriteLine($"badge: {plugin.GetBadgeCount()}");
plugin.Work();
