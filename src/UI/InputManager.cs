using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateSCM.UI
{
    /// <summary>
    /// While the panel is open the game should not move the camera, interact with
    /// the world or open its own menus. Reporting the menu as visible makes the
    /// game's own input handling back off.
    /// </summary>
    [HarmonyPatch(typeof(Menu), nameof(Menu.IsVisible))]
    internal static class Patch_Menu_IsVisible
    {
        /// <summary>
        /// Only ever forces true. While the panel is closed, the game's own result passes through
        /// unchanged.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (ConfigPanel.IsOpen)
                __result = true;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class Patch_GameCamera_UpdateMouseCapture
    {
        /// <summary>Keep the cursor free instead of locking it for mouse-look.</summary>
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (!ConfigPanel.IsOpen) return true;          // run the original
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;                                  // skip the original
        }
    }

    /// <summary>
    /// PlayerController.TakeInput decides whether the character reacts to movement and
    /// attack input. While the panel is open it reports no input, so typing into the
    /// panel doesn't move the character.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class Patch_PlayerController_TakeInput
    {
        [HarmonyPrefix]
        private static bool Prefix(ref bool __result)
        {
            if (!ConfigPanel.IsOpen) return true;          // run the original
            __result = false;                              // no movement input
            return false;                                  // skip the original
        }
    }

    /// <summary>
    /// Menu.Update handles ESC to open the pause menu. It is skipped while the panel
    /// is open and for one frame after it closed, so the ESC that closes the panel
    /// doesn't also open the pause menu.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class Patch_Menu_Update
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Skips the closing frame and the one after it. If the panel closed on frame 100,
            // Update is skipped on 100 and 101 and runs again on 102.
            return !ConfigPanel.IsOpen && Time.frameCount - ConfigPanel.ClosedFrame > 1;
        }
    }

    /// <summary>
    /// Adds a "Server Config Manager" button to the ESC menu. Optional; turn it off with
    /// the ShowEscMenuButton setting (e.g. if it collides with another mod's button).
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Show")]
    internal static class Patch_Menu_Show
    {
        [HarmonyPostfix]
        private static void Postfix(Menu __instance)
        {
            // Guard: if adding the button fails, never block Menu.Show.
            if (!Plugin.ShowEscMenuButton.Value) return;
            try
            {
                Localization.UiText.Refresh();
                MenuPatches.AddButton(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Ultimate SCM] Could not add the button to the ESC menu: " + e.Message);
            }
        }
    }

    public static class MenuPatches
    {
        private const string ButtonName = "USCM_ConfigButton";

        /// <summary>
        /// Clones an existing menu button (same prefab) so the style matches, places it
        /// after the settings button, and has it open the panel. If the button already
        /// exists only its label is refreshed. Menu.m_menuDialog is read via reflection.
        /// </summary>
        internal static void AddButton(Menu menu)
        {
            // Falls back to the menu's own transform when the field is missing, null, or not a
            // Transform, GameObject or Component.
            Transform dialog = GetTransform(AccessTools.Field(typeof(Menu), "m_menuDialog")?.GetValue(menu)) ?? menu.transform;

            // Includes inactive children, so a button made on an earlier Show is found and
            // relabelled instead of cloned a second time.
            Button existing = dialog.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == ButtonName);
            if (existing != null) { SetLabel(existing.gameObject, Localization.UiText.T("esc_button")); return; }

            // Only active buttons serve as the anchor and as the position reference below.
            var buttons = dialog.GetComponentsInChildren<Button>(true)
                                .Where(b => b.gameObject.activeInHierarchy).ToList();
            if (buttons.Count == 0) return;

            // Without a settings or options button, the middle one is used. With 5 buttons that is
            // index 2.
            Button anchor = buttons.FirstOrDefault(b =>
                    b.name.IndexOf("setting", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    b.name.IndexOf("option", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? buttons[buttons.Count / 2];

            GameObject btn = UnityEngine.Object.Instantiate(anchor.gameObject, anchor.transform.parent);
            btn.name = ButtonName;
            // Sits directly after the anchor among its siblings.
            btn.transform.SetSiblingIndex(anchor.transform.GetSiblingIndex() + 1);

            // Localize components would overwrite the text, so remove clones of them.
            foreach (Component c in btn.GetComponentsInChildren<Component>(true))
            {
                // Matched by type name, so no reference to the Localize type is needed.
                if (c != null && c.GetType().Name == "Localize")
                    UnityEngine.Object.DestroyImmediate(c);
            }

            SetLabel(btn, Localization.UiText.T("esc_button"));

            Button button = btn.GetComponent<Button>();
            // Instantiate copies the anchor's click handlers. A fresh event drops them, so the
            // click only hides the menu and opens the panel.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() =>
            {
                // If Hide isn't found the menu stays open, but the panel still opens.
                AccessTools.Method(typeof(Menu), "Hide")?.Invoke(Menu.instance, null);
                ConfigPanel.Instance?.Open();
            });

            // Only nudge it when the siblings don't sit under a layout group, so a
            // vertical LayoutGroup doesn't stack it again.
            if (anchor.transform.parent.GetComponent<LayoutGroup>() == null)
            {
                var rt = (RectTransform)btn.transform;
                // Places it 6 units below the button with the smallest y. With that button at -200
                // and a 40-high clone, y becomes -246.
                float lowestY = buttons.Min(b => ((RectTransform)b.transform).anchoredPosition.y);
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, lowestY - rt.rect.height - 6f);
            }
        }

        private static void SetLabel(GameObject go, string text)
        {
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                Type t = c.GetType();
                // Works through the type name and reflection, so any component with a writable
                // string "text" property gets the label.
                if (!t.Name.Contains("Text")) continue;
                PropertyInfo p = t.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                if (p != null && p.PropertyType == typeof(string) && p.CanWrite)
                    p.SetValue(c, text, null);
            }
        }

        private static Transform GetTransform(object o) =>
            o as Transform ?? (o as GameObject)?.transform ?? (o as Component)?.transform;
    }
}
