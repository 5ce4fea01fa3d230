using BepInEx;
using Belvodex.Hot;
using HarmonyLib;

namespace Belvodex
{
    // Signs that show what is in a chest from outside, as icons on two of its sides. The sign is
    // a small group of icons under the chest, rebuilt when the chest's inventory changes, and
    // dedicated servers load nothing.
    //
    // Set per chest in the config: the short sides or the long ones, wood chest first.

    [BepInPlugin(Id, "Chest Loot Signs", Number)]
    public class ChestLootSignsPlugin : BaseUnityPlugin
    {
        public const string Id = "ralbevik.chestlootsigns";
        public const string Number = "0.2.0";

        void Awake()
        {
            // The host is made before the server check only because that check is a property of
            // the host.
            var host = new HotHost(Logger, new Harmony(Id), Number);
            // Without a graphics device there is nothing to see, so nothing is patched or bound.
            if (host.IsDedicatedServer)
                return;

            Chests.Load(host, Config);
        }
    }
}
