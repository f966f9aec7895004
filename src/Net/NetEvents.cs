using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace UltimateSCM.Net
{
    /// <summary>Registers the synchronization handlers when the network starts, and starts the server side on a server.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class Patch_ZNet_Awake
    {
        private static void Postfix(ZNet __instance)
        {
            // The exception is logged, so ZNet.Awake still finishes; synchronization just stays
            // off.
            try { Register(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"[Ultimate SCM] Failed to start synchronization: {e}"); }
        }

        /// <summary>
        /// Never let an exception escape a routed handler. The handlers already decline what they do
        /// not accept; this is the net for the rest.
        /// </summary>
        private static Action<long, ZPackage> Guard(string name, Action<long, ZPackage> handler)
        {
            return (sender, pkg) =>
            {
                // Logs the RPC name and the sender's peer id, then drops the package.
                try { handler(sender, pkg); }
                catch (Exception e) { Plugin.Log.LogWarning($"[Ultimate SCM] Error handling {name} from {sender}: {e.Message}"); }
            };
        }

        private static void Register(ZNet znet)
        {
            var rpc = ZRoutedRpc.instance;
            // With no routed RPC instance, nothing is registered and synchronization stays off.
            if (rpc == null) return;

            // Both sides register the same names: each end simply ignores the RPCs meant for the other.
            rpc.Register<ZPackage>(Protocol.Request, Guard(Protocol.Request, SyncServer.RPC_Request));
            rpc.Register<ZPackage>(Protocol.Edit, Guard(Protocol.Edit, SyncServer.RPC_Edit));
            rpc.Register<ZPackage>(Protocol.SetAccess, Guard(Protocol.SetAccess, SyncServer.RPC_SetAccess));
            rpc.Register<ZPackage>(Protocol.SetNote, Guard(Protocol.SetNote, SyncServer.RPC_SetNote));

            rpc.Register<ZPackage>(Protocol.Snapshot, Guard(Protocol.Snapshot, SyncClient.RPC_Snapshot));
            rpc.Register<ZPackage>(Protocol.Values, Guard(Protocol.Values, SyncClient.RPC_Values));
            rpc.Register<ZPackage>(Protocol.Access, Guard(Protocol.Access, SyncClient.RPC_Access));
            rpc.Register<ZPackage>(Protocol.Result, Guard(Protocol.Result, SyncClient.RPC_Result));
            rpc.Register<ZPackage>(Protocol.Pending, Guard(Protocol.Pending, SyncClient.RPC_Pending));
            rpc.Register<ZPackage>(Protocol.Meta, Guard(Protocol.Meta, SyncClient.RPC_Meta));

            // Started only after every handler is registered, so no answer can arrive unhandled.
            if (znet.IsServer()) SyncServer.Start();
        }
    }

    /// <summary>
    /// Server: once a player has introduced itself, its peer is looked up and the configuration
    /// snapshot is sent to it after a delay.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class Patch_ZNet_PeerInfo
    {
        private static void Postfix(ZNet __instance, ZRpc __0)
        {
            if (!__instance.IsServer()) return;
            try
            {
                // GetPeer is reached by reflection through its ZRpc overload; __0 is the
                // connection that sent its peer info.
                var method = AccessTools.Method(typeof(ZNet), "GetPeer", new System.Type[] { typeof(ZRpc) });
                var peer = method?.Invoke(__instance, new object[] { __0 }) as ZNetPeer;
                // The snapshot goes out from a coroutine on the plugin, after
                // SendSnapshotDelayed's delay.
                if (peer != null) Plugin.Instance.StartCoroutine(SyncServer.SendSnapshotDelayed(peer));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Ultimate SCM] Failed to prepare sending configs to the new player: {e.Message}");
            }
        }
    }

}
