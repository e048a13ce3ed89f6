/*
 * Holds the plugin's identity constants and a gamepad toggle enum, and declares
 * IgnoresAccessChecksToAttribute in System.Runtime.CompilerServices for use at assembly level.
 */
using System;

namespace AfterlifeArcade
{
    internal enum FallbackPadToggle
    {
        /// <summary>
        /// None is 0, the default when no toggle is chosen.
        /// </summary>
        None = 0,
        Select = 1,
        LeftStickPress = 2,
        RightStickPress = 3,
        ButtonNorth = 4,
    }

    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "dev.valronex.AfterlifeArcade";
        public const string PLUGIN_NAME = "AfterlifeArcade";
        public const string PLUGIN_VERSION = "0.7.1";
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// AllowMultiple lets the assembly carry one attribute per named assembly. The constructor
    /// stores nothing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
