// Stand-in for SimHub, the host program that loads the DisplayDash plugin. SimHub can't be had
// here, so this holds only what the plugin calls, plus what examples/DisplayDashHost needs to play
// SimHub's part: set a host property and list the attached ones. It is not SimHub.
using System;
using System.Collections.Generic;

namespace SimHub
{
    /// <summary>The host's log; this stand-in writes its lines to the console.</summary>
    public class Logging
    {
        public static Logging Current { get; } = new Logging();

        public void Info(string message) { Console.WriteLine("[SimHub] INFO  " + message); }

        public void Error(string message, Exception ex) { Console.WriteLine("[SimHub] ERROR " + message + ": " + ex.Message); }
    }
}

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    /// <summary>Names no WPF member: under Mono a class implementing an interface that names a WPF
    /// type can't load. The plugin keeps its own GetWPFSettingsControl and PictureIcon.</summary>
    public interface IWPFSettingsV2
    {
        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute { public PluginNameAttribute(string name) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute { public PluginAuthorAttribute(string author) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute { public PluginDescriptionAttribute(string description) { } }

    /// <summary>The host's property table. A plugin's property is named
    /// "&lt;plugin class&gt;.&lt;name&gt;", as the host's own "DataCorePlugin.CurrentGame" is.</summary>
    public class PluginManager
    {
        readonly Dictionary<string, Func<object>> attached = new Dictionary<string, Func<object>>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void AttachDelegate<T>(string name, Type pluginType, Func<T> valueProvider)
        {
            lock (attached) attached[pluginType.Name + "." + name] = () => valueProvider();
        }

        /// <summary>Sets a property that the host itself publishes.</summary>
        public void SetPropertyValue(string name, object value)
        {
            lock (attached) values[name] = value;
        }

        public object GetPropertyValue(string name)
        {
            Func<object> provider;
            object value;
            lock (attached)
            {
                if (!attached.TryGetValue(name, out provider))
                    return values.TryGetValue(name, out value) ? value : null;
            }
            return provider();
        }

        /// <summary>The names of the attached properties, in the order they were attached.</summary>
        public IList<string> AttachedProperties
        {
            get { lock (attached) return new List<string>(attached.Keys); }
        }
    }
}
