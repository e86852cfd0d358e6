// Stand-in for BepInEx's Chainloader: the table of loaded plug-ins by GUID, filled by the host that loads them.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx
{
    public class PluginInfo { }
}
