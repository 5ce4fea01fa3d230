using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Belvodex.Hot
{
    // What a hosted part may use: the log, Harmony and the version, and a few helpers

    public sealed class HotHost
    {
        internal HotHost(ManualLogSource log, Harmony harmony, string version)
        {
            Log = log;
            Harmony = harmony;
            Version = version;
        }

        public ManualLogSource Log { get; }
        public Harmony Harmony { get; }
        public string Version { get; }

        // No graphics device means a dedicated server

        public bool IsDedicatedServer =>
            SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        // An asset that ships beside the assembly

        public byte[] ReadAsset(string relative)
        {
            // Asset paths are relative to the plugin's own assembly, not to the working directory.
            string folder = Path.GetDirectoryName(typeof(HotHost).Assembly.Location);
            return File.ReadAllBytes(
                ModFiles.Find(folder, relative) ?? Path.Combine(folder, relative));
        }

        // Drops the routed RPC handlers of these names

        public void UnregisterRpc(IEnumerable<string> names)
        {
            if (ZRoutedRpc.instance == null)
                return;

            foreach (string name in names)
                ZRoutedRpc.instance.m_functions.Remove(name.GetStableHashCode());
        }
    }

    // A file under the folder at its relative path, or else right in the folder by its name

    internal static class ModFiles
    {
        internal static string Find(string folder, string relative)
        {
            // Relative paths are written with '/' and turned into the platform separator here.
            string hinted = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(hinted))
                return hinted;

            string flat = Path.Combine(folder, Path.GetFileName(hinted));
            return File.Exists(flat) ? flat : null;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared here so the runtime can find the attribute by name and let the assembly reach the
    /// internal members of the named assemblies.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : System.Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
