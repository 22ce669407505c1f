// Example host: plays the part of the BepInEx loader and the Unity game, which do not run here.
// It loads the plug-in as the loader would, then calls its API as another plug-in would.
using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZenraTec.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The loader's part: find the plug-in class, create it and call Awake as Unity does.
            Type pluginType = typeof(SmartConvert).Assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            BepInPlugin plugin = pluginType.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine("Loading " + plugin.Name + " (" + plugin.GUID + ") " + plugin.Version);
            object instance = Activator.CreateInstance(pluginType);
            pluginType.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(instance, null);

            // Another plug-in's part: read a data file written in its region's format.
            string json = File.ReadAllText(args.Length > 0 ? args[0] : "example/save.json");
            Dictionary<string, object> data = SmartConvert.Json.DeserializeObject<Dictionary<string, object>>(json);
            foreach (KeyValuePair<string, object> entry in data)
            {
                Console.WriteLine(entry.Key + " = " + entry.Value);
            }
            Console.WriteLine(SmartConvert.Json.GetLastConversionInfo());
            Console.WriteLine(SmartConvert.Json.SerializeObject(data, Formatting.Indented, SmartConvert.mapping.Reverse()));
        }
    }
}
