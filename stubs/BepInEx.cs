// Stand-in for the BepInEx plug-in loader: only the members that the plug-in uses.
using System;

namespace BepInEx
{
    /// <summary>
    /// Marks a class as a plug-in that the loader creates, with its GUID, Name and Version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    /// <summary>
    /// Base class of every plug-in; the loader adds it to the game as a component.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
    }
}
