/*
 * Defines a plug-in that binds settings of many value types in its main config and one setting in
 * a second rules file, and reads them at three different times. Awake binds everything, creates
 * the rules file under Paths.ConfigPath and subscribes to Difficulty changes, so it must run
 * before Update touches any entry. The startup log reads MaxStackSize and Greeting once. Update
 * reads its settings again on every frame the marker shortcut is down, so edits to those show at
 * once. The move speed entry carries its own editor, which draws three preset buttons.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SampleMod
{
    /// <summary>Kinds of hints the mod posts.</summary>
    [Flags]
    public enum HintChannels
    {
        /// <summary>
        /// Each value is its own bit so that several can be combined, as Chat | Hud is for the
        /// default below.
        /// </summary>
        None = 0,
        Chat = 1,
        Hud = 2,
        Sound = 4
    }

    /// <summary>How hard the mod's creatures fight.</summary>
    public enum Difficulty
    {
        Easy,
        Normal,
        Hard
    }

    /// <summary>
    /// A small mod of the game's world with settings of every common kind: some read once in Awake,
    /// some every frame in Update, one followed through its own SettingChanged listener, and one in a
    /// second .cfg file.
    /// </summary>
    [BepInPlugin("example.samplemod", "Sample Mod", "1.2.0")]
    public class SampleModPlugin : BaseUnityPlugin
    {
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<int> _maxStackSize;
        private ConfigEntry<float> _moveSpeed;
        private ConfigEntry<Difficulty> _difficulty;
        private ConfigEntry<HintChannels> _hintChannels;
        private ConfigEntry<string> _greeting;
        private ConfigEntry<KeyboardShortcut> _markerKey;
        private ConfigEntry<Color> _markerColor;
        private ConfigEntry<Vector3> _markerOffset;
        private ConfigEntry<string> _voiceLanguage;

        /// <summary>The mod's second settings file, for rules a server owner sets.</summary>
        private ConfigFile _rules;
        private ConfigEntry<bool> _dropOnDeath;

        private void Awake()
        {
            _enabled = Config.Bind("General", "Enabled", true,
                "Turns the whole mod on or off.");
            _markerKey = Config.Bind("General", "MarkerKey", new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl),
                "Places a marker where you stand.");
            _greeting = Config.Bind("General", "Greeting", "Welcome, traveller!",
                new ConfigDescription("Message shown when the mod starts. Takes effect after a game restart.", null, "scm:restart"));
            _voiceLanguage = Config.Bind("General", "VoiceLanguage", "English",
                new ConfigDescription("Language of the spoken hints.", new AcceptableValueList<string>("English", "German", "Spanish", "French", "Italian", "Polish")));

            _maxStackSize = Config.Bind("Gameplay", "MaxStackSize", 50,
                new ConfigDescription("Largest number of items in one inventory slot.", new AcceptableValueRange<int>(1, 999)));
            _moveSpeed = Config.Bind("Gameplay", "MoveSpeed", 1.5f,
                new ConfigDescription("Multiplier of the walking speed.", null,
                    new ConfigurationManagerAttributes { DispName = "Move speed", IsAdvanced = true, CustomDrawer = DrawMoveSpeed }));
            _difficulty = Config.Bind("Gameplay", "Difficulty", Difficulty.Normal,
                "How hard the creatures fight. Changes apply at once.");
            _hintChannels = Config.Bind("Gameplay", "HintChannels", HintChannels.Chat | HintChannels.Hud,
                "Where hints are posted; several can be chosen.");

            _markerColor = Config.Bind("Visuals", "MarkerColor", new Color(1f, 0.5f, 0f, 1f),
                "Colour of placed markers.");
            _markerOffset = Config.Bind("Visuals", "MarkerOffset", new Vector3(0f, 2f, 0f),
                "Where a marker floats, relative to the spot it marks.");

            // The true argument makes the ConfigFile save itself as soon as it is made, so the
            // rules file is on disk before any value changes.
            _rules = new ConfigFile(Path.Combine(Paths.ConfigPath, "example.samplemod.rules.cfg"), true, Info.Metadata);
            _dropOnDeath = _rules.Bind("Rules", "DropOnDeath", true,
                "Whether players drop their items when they die.");

            // Only Difficulty has a listener; every other setting is read where it is used.
            _difficulty.SettingChanged += OnDifficultyChanged;

            Logger.LogInfo("Sample Mod loaded: stacks of up to " + _maxStackSize.Value + " items, greeting \"" + _greeting.Value + "\".");
        }

        private void Update()
        {
            // Values are read on each press, so edits apply without a restart; nothing is logged
            // while the mod is disabled or on frames when the shortcut is not down.
            if (!_enabled.Value || !_markerKey.Value.IsDown()) return;
            // Traced with the defaults: the colour (1, 0.5, 0, 1) prints as FF8000FF, the height
            // as 2, and the flags value Chat | Hud as "Chat, Hud".
            Logger.LogInfo("Marker placed " + _markerOffset.Value.y + " m up in #" + ColorUtility.ToHtmlStringRGBA(_markerColor.Value)
                + ", walking at x" + _moveSpeed.Value + ", hints to " + _hintChannels.Value + " in " + _voiceLanguage.Value
                + (_dropOnDeath.Value ? ", items drop on death." : ", items stay on death."));
        }

        private void OnDifficultyChanged(object sender, EventArgs e)
        {
            Logger.LogInfo("Difficulty is now " + _difficulty.Value + ".");
        }

        /// <summary>The mod's own editor for the move speed: three preset buttons.</summary>
        private static void DrawMoveSpeed(ConfigEntryBase entry)
        {
            GUILayout.BeginHorizontal();
            // Each button writes through BoxedValue, the untyped setter of the entry, with a float
            // that matches the entry's type; clicking x3 sets MoveSpeed to 3.
            foreach (float speed in new[] { 1f, 1.5f, 3f })
                if (GUILayout.Button("x" + speed))
                    entry.BoxedValue = speed;
            GUILayout.EndHorizontal();
        }
    }
}
