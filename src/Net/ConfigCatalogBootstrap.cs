/*
 * Refreshes the local catalog, recovers any crash backup, then starts the apply-analysis
 * coroutine.
 */
using UltimateSCM.Core;

namespace UltimateSCM.Net
{
    internal static class ConfigCatalogBootstrap
    {
        public static void Run()
        {
            ConfigCatalog.RefreshLocal();
            SyncClient.RecoverCrashBackup();
            Plugin.Instance.StartCoroutine(ApplyAnalyzer.Run());
        }
    }
}
