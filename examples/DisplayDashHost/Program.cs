// The start: plays SimHub's part for the real DisplayDash plugin, on the SimHub stand-in.
// Usage: mono DisplayDashHost.exe [current game]
// The plugin's SimHub folder is this program's own folder, so it reads its settings from
// <this folder>/DashTemplates/VALSARIX DisplayDash - Controls/VALSARIX-DisplayDash-settings.json.
using System;
using System.Threading;
using QuareDex.DisplayDash;
using SimHub.Plugins;

class Program
{
    static void Main(string[] args)
    {
        var pluginManager = new PluginManager();
        var plugin = new DisplayDashPlugin();
        plugin.PluginManager = pluginManager;
        plugin.Init(pluginManager);
        pluginManager.SetPropertyValue("DataCorePlugin.CurrentGame", args.Length > 0 ? args[0] : null);
        Console.WriteLine("Left menu: " + plugin.LeftMenuTitle);

        // SimHub's cycle reads every attached property; this prints them once a second.
        for (int cycle = 1; cycle <= 4; cycle++)
        {
            Thread.Sleep(1000);
            Console.WriteLine("--- cycle " + cycle);
            foreach (string name in pluginManager.AttachedProperties)
                Console.WriteLine(name + " = " + pluginManager.GetPropertyValue(name));
        }
        plugin.End(pluginManager);
    }
}
