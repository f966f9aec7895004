using System;
using BepInEx;
using BepInEx.Configuration;

namespace SyncedMod
{
    /// <summary>Display hints that a settings panel reads by name; only the one this mod uses.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>The value belongs to the server, which delivers it to the players itself.</summary>
        public bool? IsAdminOnly;
    }

    /// <summary>
    /// A second mod of the game's world, laid out only on request (the host's --plugins option): a
    /// season that applies when the player enters a world, a loot rate marked admin-only, the secret
    /// address of a webhook that world events go to, and a level the mod keeps in step with the
    /// server by itself: while the player is in a server's world it holds the level it had there,
    /// putting back at once any other value set locally.
    /// </summary>
    [BepInPlugin("example.syncedmod", "Synced Mod", "1.0.0")]
    public class SyncedModPlugin : BaseUnityPlugin
    {
        private ConfigEntry<int> _level;
        private ConfigEntry<float> _lootRate;
        private ConfigEntry<string> _season;
        private ConfigEntry<string> _eventWebhook;
        private int _held;
        private bool _holding;

        private void Awake()
        {
            _lootRate = Config.Bind("World", "LootRate", 1f,
                new ConfigDescription("Multiplier of the loot creatures drop.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _level = Config.Bind("World", "Level", 3,
                new ConfigDescription("Level of the mod's creatures.", new AcceptableValueRange<int>(1, 10)));
            _season = Config.Bind("World", "Season", "Summer",
                new ConfigDescription("Season of the world, set as you enter it.", null, "scm:relog"));
            _eventWebhook = Config.Bind("World", "EventWebhook", "",
                "Address of the webhook that world events are posted to. Keep it secret.");
            _level.SettingChanged += OnLevelChanged;
        }

        private void Update()
        {
            // In a server's world (as a client) the mod holds the level it had when it got there.
            bool client = ZNet.instance != null && !ZNet.instance.IsServer();
            if (client && !_holding) _held = _level.Value;
            _holding = client;
        }

        private void OnLevelChanged(object sender, EventArgs e)
        {
            if (!_holding || _level.Value == _held) return;
            Logger.LogInfo("Level kept at " + _held + " by the mod's own sync (loot x" + _lootRate.Value + ").");
            _level.Value = _held;
        }
    }
}
