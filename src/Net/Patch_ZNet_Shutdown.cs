using HarmonyLib;

namespace UltimateSCM.Net
{
    // ZNet.Shutdown runs when leaving a world or closing to the main menu.
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class Patch_ZNet_Shutdown
    {
        /// <summary>
        /// Any exception is logged rather than thrown, so a failure here never keeps the game's own
        /// Shutdown from running.
        /// </summary>
        private static void Prefix()
        {
            try
            {
                SyncClient.OnShutdown();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("[Ultimate SCM] Error while leaving the world: " + e.Message);
            }
        }
    }
}
