/*
 * Starts the plug-in in this process through the shared test host and checks what a start leaves
 * behind. It looks for the plug-in's settings file with its defaults, working UI text, Harmony
 * patches owned by the plug-in on the listed game methods, and a catalog of the sample mod's
 * entries with their editor kinds, ranges and choices.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UltimateSCM.Core;
using UltimateSCM.Localization;
using UnityEngine;
using Xunit;

namespace UltimateSCM.Tests
{
    /// <summary>The start: the plug-in loaded by the chainloader beside the sample mod, as the host loads it.</summary>
    public class StartTests
    {
        [Fact]
        public void PluginWritesSettingsPatchesTheGameAndCataloguesTheSampleMod()
        {
            // Started only once per run; later callers get the same root.
            string root = TestHost.StartPlugin();

            // The plug-in writes its own settings into the game's config folder, filled with
            // defaults.
            string settings = File.ReadAllText(Path.Combine(root, "BepInEx", "config", "Cynotix.UltimateSCM.cfg"));
            Assert.Contains("[01 - General]", settings);
            Assert.Contains("PanelHotkey = F7", settings);
            Assert.Contains("Provider = DeepL", settings);
            Assert.Equal("Undo", UiText.T("undo"));

            foreach ((System.Type type, string method) in new[]
            {
                (typeof(FejdStartup), "Start"), (typeof(FejdStartup), "JoinServer"), (typeof(ZNet), "Awake"),
                (typeof(ZNet), "RPC_PeerInfo"), (typeof(ZNet), "Shutdown"), (typeof(ZNetScene), "Awake"),
                (typeof(Menu), "IsVisible"), (typeof(Menu), "Update"), (typeof(Menu), "Show"),
                (typeof(GameCamera), "UpdateMouseCapture"), (typeof(PlayerController), "TakeInput"),
            })
            {
                // A patch counts only when the plug-in's guid is among the owners; other patches
                // on the same method don't.
                var info = Harmony.GetPatchInfo(AccessTools.Method(type, method));
                Assert.True(info != null && info.Owners.Contains(Plugin.PluginGuid), type.Name + "." + method + " is not patched");
            }

            Assert.True(ApplyAnalyzer.Ready);
            // Checks an entry's mod name, editor kind and range; a null min or max means no bound,
            // and choices are compared only when given.
            void Has(string id, EditorKind kind, double? min = null, double? max = null, params string[] choices)
            {
                Assert.True(ConfigCatalog.TryGet(id, out EntryInfo e), id + " is not in the catalog");
                Assert.Equal(("Sample Mod", kind, min, max), (e.ModName, e.Kind, e.Min, e.Max));
                if (choices.Length > 0) Assert.Equal(choices, e.Choices);
            }
            Has("example.samplemod|General|Enabled", EditorKind.Bool);
            Has("example.samplemod|Gameplay|MaxStackSize", EditorKind.Int, 1, 999);
            Has("example.samplemod|Gameplay|MoveSpeed", EditorKind.Float);
            Has("example.samplemod|Gameplay|Difficulty", EditorKind.Enum, null, null, "Easy", "Normal", "Hard");
            Has("example.samplemod|Gameplay|HintChannels", EditorKind.Flags);
            Has("example.samplemod|General|Greeting", EditorKind.Text);
            Has("example.samplemod|General|VoiceLanguage", EditorKind.Choice, null, null, "English", "German", "Spanish", "French", "Italian", "Polish");
            // An entry from a second .cfg of the mod has that file's name before the section,
            // joined by "::".
            Has("example.samplemod|example.samplemod.rules.cfg::Rules|DropOnDeath", EditorKind.Bool);
            // Counting both of its files, the sample mod has exactly these 11 entries in the
            // catalog.
            Assert.Equal(11, ConfigCatalog.All.Count(e => e.ModGuid == "example.samplemod"));
        }
    }
}
