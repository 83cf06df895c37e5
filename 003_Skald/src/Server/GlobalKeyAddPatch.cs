using HarmonyLib;

namespace Skald.Server
{
    // A boss's completion key is set for the whole world, however far from home
    // the fight happened - which is the announcement Valheim itself never makes.
    [HarmonyPatch(typeof(ZoneSystem), "GlobalKeyAdd")]
    internal static class GlobalKeyAddPatch
    {
        private static void Postfix(string keyStr)
        {
            if (SkaldRuntime.IsServer)
            {
                ServerHub.OnGlobalKey(keyStr);
            }
        }
    }
}
