// Stand-in for SimHub, the host program that loads the plug-in: the plug-in interfaces, the
// plug-in manager, the plug-in attributes and the common settings store, with only the members
// that the plug-in calls.
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    /// <summary>The running host, handed to every plug-in call.</summary>
    public class PluginManager
    {
    }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }

        void Init(PluginManager pluginManager);

        void End(PluginManager pluginManager);
    }

    /// <summary>Called by the host with every new telemetry sample.</summary>
    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    public interface IWPFSettings : IPlugin
    {
        Control GetWPFSettingsControl(PluginManager pluginManager);
    }

    /// <summary>Adds the plug-in's entry in the host's left menu.</summary>
    public interface IWPFSettingsV2 : IWPFSettings
    {
        ImageSource PictureIcon { get; }

        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { Author = author; }

        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { Description = description; }

        public string Description { get; }
    }

    /// <summary>
    /// The host's common settings store: one JSON file per key in a settings folder under the
    /// working directory.
    /// </summary>
    public static class PluginSettingsExtensions
    {
        static string PathFor(string key) => Path.Combine(Environment.CurrentDirectory, "Settings", key + ".json");

        /// <summary>Reads the settings saved under key, or makes the default when none were saved.</summary>
        public static T ReadCommonSettings<T>(this IPlugin plugin, string key, Func<T> makeDefault)
        {
            var path = PathFor(key);
            if (!File.Exists(path)) return makeDefault();
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string key, T value)
        {
            var path = PathFor(key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
