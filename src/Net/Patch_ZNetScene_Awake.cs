/*
 * After the game's ZNetScene.Awake runs, this records the client's world baseline, and on a server
 * also records startup values; any exception is logged rather than rethrown, so scene setup
 * continues.
 */
using HarmonyLib;

namespace UltimateSCM.Net
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class Patch_ZNetScene_Awake
    {
        private static void Postfix()
        {
            try
            {
                SyncClient.CaptureWorldBaseline();
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    SyncServer.CaptureStartupValues();
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("[Ultimate SCM] Error capturing the world baseline: " + e.Message);
            }
        }
    }
}
