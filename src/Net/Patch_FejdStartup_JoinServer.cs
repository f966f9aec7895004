using HarmonyLib;

namespace UltimateSCM.Net
{
    // Starts synchronization when you pick a server, before the loading screen.
    [HarmonyPatch(typeof(FejdStartup), "JoinServer")]
    internal static class Patch_FejdStartup_JoinServer
    {
        /// <summary>
        /// Prefix, so the join is tracked before the game starts connecting. Errors are logged and
        /// never block the join itself.
        /// </summary>
        private static void Prefix(FejdStartup __instance)
        {
            try
            {
                JoinTracker.OnJoinServer(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("[Ultimate SCM] Error while preparing to join: " + e.Message);
            }
        }
    }

    // Returning to the main menu ends any pending join.
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    internal static class Patch_FejdStartup_Start
    {
        /// <summary>
        /// Postfix, so it runs after the menu's own Start has finished.
        /// </summary>
        private static void Postfix(FejdStartup __instance)
        {
            try
            {
                JoinTracker.OnMainMenu(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("[Ultimate SCM] Error in main menu: " + e.Message);
            }
        }
    }
}
