// Stand-in for the Unity engine: only the members that the plug-in uses.

namespace UnityEngine
{
    /// <summary>
    /// A component of the game; the engine calls its Awake when it is created.
    /// </summary>
    public class MonoBehaviour
    {
    }

    public static class Debug
    {
        /// <summary>
        /// Writes the message to standard output, where the engine would write it to its log.
        /// </summary>
        public static void Log(object message)
        {
            System.Console.WriteLine(message);
        }
    }
}
