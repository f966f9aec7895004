/*
 * Builds and caches the IMGUI styles, single-colour textures and font that the panel draws with. A
 * caller runs Ensure with a base font size before reading the public style fields; because Ensure
 * reads GUI.skin, it has to run during OnGUI. Ensure reassigns each style field when the size
 * changes, when the Window background texture has been destroyed, or while the OS font is still
 * missing and retries remain. Textures come from a per-colour cache so rebuilds reuse them, and
 * ApplyFont attaches the font last. BadgeColored clones Badge on demand and caches the result
 * until the next rebuild.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimateSCM.UI
{
    /// <summary>
    /// IMGUI styles for the panel. Styles are built lazily; <c>Ensure(size)</c> rebuilds them
    /// when the base font size changes or their textures were lost, and applies an OS font
    /// that covers CJK scripts when one can be created.
    /// </summary>
    internal static class Styles
    {
        /// <summary>
        /// Palette shared by the styles below and open to callers; each entry is parsed once when
        /// the class initialises, and a #rrggbb string parses with full alpha.
        /// </summary>
        public static readonly Color Bg           = Hex("#16181d");
        public static readonly Color Panel        = Hex("#1f2229");
        public static readonly Color Card         = Hex("#262a33");
        public static readonly Color CardHover    = Hex("#2d323d");
        public static readonly Color Accent       = Hex("#d9a441"); // warm Valheim-ish
        public static readonly Color Text         = Hex("#e8e6e3");
        public static readonly Color Muted        = Hex("#9aa0aa");
        public static readonly Color Red          = Hex("#c9544d");
        public static readonly Color Green        = Hex("#4f9e5a");
        public static readonly Color Blue         = Hex("#4a86c9");
        public static readonly Color Purple       = Hex("#8a6bc9");
        public static readonly Color Orange       = Hex("#d9803f");

        /// <summary>
        /// These stay null until the first Ensure, and every rebuild replaces them with new
        /// GUIStyle objects, so callers should read the field after Ensure rather than keep an
        /// older reference.
        /// </summary>
        public static GUIStyle Window, Sidebar, CardBox, Title, Subtitle, EntryTitle,
            Key, Desc, Meta, Button, ButtonSmall, ButtonAccent, ButtonDanger,
            Banner, BannerDanger, Overlay, Modal, ModButton, ModButtonSelected,
            SectionHeader, TextField, Badge, ToggleOn, ToggleOff, ToggleOffBool,
            Toast, ToastError, ToastWarn,
            Tooltip, Link, TextFieldInvalid, InlineError, Reason,
            NoteBox, NoteText, BannerInfo, BannerDraft, StatButton,
            Handle, NavButton, NavButtonSelected, TextArea;

        private static bool _ready;
        /// <summary>
        /// Holds the base size of the last build; Ensure compares it to decide whether the sizes
        /// below are stale.
        /// </summary>
        private static int _fontSize = -1;

        public static void Ensure(int baseFont)
        {
            // Skips the rebuild only when the size matches, the textures are alive (a destroyed
            // Unity texture compares equal to null) and the font is settled: not yet tried,
            // created, or out of retries. If the font failed and retries remain, the whole set is
            // rebuilt so ApplyFont can try again.
            if (_ready && _fontSize == baseFont && Window?.normal.background != null
                       && (!_fontTried || _font != null || _fontRetries >= MaxFontRetries)) return;
            _ready = true;
            _fontSize = baseFont;
            int fs = baseFont;

            Window = Box(Bg, 0);
            Sidebar = Box(Panel, 6);
            CardBox = Box(Card, 10);
            CardBox.margin = new RectOffset(0, 0, 0, 6);
            Banner = Box(Hex("#3a3020"), 10);
            BannerDanger = Box(Hex("#3d2422"), 10);
            Overlay = Box(new Color(0, 0, 0, 0.6f), 0);
            Modal = Box(Hex("#22252d"), 18);

            // Sizes are offsets from the base; with a base of 12, Title is 18, Key and Meta are 10
            // and Badge is 9.
            Title = Label(fs + 6, Accent, FontStyle.Bold);
            Subtitle = Label(fs, Muted, FontStyle.Normal);
            EntryTitle = Label(fs + 1, Text, FontStyle.Bold);
            Key = Label(fs - 2, Muted, FontStyle.Italic);
            Desc = Label(fs, Hex("#c9c6c1"), FontStyle.Normal);
            Desc.wordWrap = true;
            Desc.richText = false;
            Meta = Label(fs - 2, Muted, FontStyle.Normal);
            Meta.wordWrap = true;
            Link = Label(fs - 1, Accent, FontStyle.Normal);

            Button = Btn(Hex("#343a46"), Hex("#414857"), Text, fs);
            ButtonSmall = Btn(Hex("#343a46"), Hex("#414857"), Text, fs - 2);
            ButtonSmall.padding = new RectOffset(8, 8, 3, 3);
            ButtonAccent = Btn(Hex("#8a6424"), Hex("#a47a2e"), Color.white, fs);
            ButtonDanger = Btn(Hex("#6e2f2b"), Hex("#8a3a35"), Color.white, fs);

            ModButton = Btn(Panel, Hex("#2b2f38"), Text, fs);
            ModButton.alignment = TextAnchor.MiddleLeft;
            ModButton.wordWrap = true;
            ModButtonSelected = Btn(Hex("#3a3322"), Hex("#453c27"), Accent, fs);
            ModButtonSelected.alignment = TextAnchor.MiddleLeft;
            ModButtonSelected.wordWrap = true;

            SectionHeader = Btn(Hex("#2a2419"), Hex("#352d1f"), Accent, fs + 1);
            SectionHeader.alignment = TextAnchor.MiddleLeft;
            SectionHeader.fontStyle = FontStyle.Bold;

            // Starting from the skin's text field keeps its cursor and selection behaviour; only
            // the padding, backgrounds and text colours are replaced.
            TextField = new GUIStyle(GUI.skin.textField) { fontSize = fs, padding = new RectOffset(6, 6, 4, 4) };
            TextField.normal.background = Tex(Hex("#12141a"));
            TextField.focused.background = Tex(Hex("#0e1015"));
            TextField.normal.textColor = TextField.focused.textColor = TextField.hover.textColor = Text;
            // Uses the same texture for hover as for normal, so hovering over a field does not
            // change its look.
            TextField.hover.background = TextField.normal.background;

            Badge = Label(fs - 3, Color.white, FontStyle.Bold);
            Badge.padding = new RectOffset(6, 6, 2, 2);
            Badge.margin = new RectOffset(3, 0, 4, 0);
            Badge.alignment = TextAnchor.MiddleCenter;
            Badge.wordWrap = false;

            ToggleOn = Btn(Green, Hex("#5cb368"), Color.white, fs);
            ToggleOff = Btn(Hex("#4a4f5a"), Hex("#565c68"), Text, fs);
            ToggleOffBool = Btn(Hex("#5a3030"), Hex("#6b3a3a"), Hex("#e6b8b8"), fs);

            Toast = Box(Hex("#2d3a2f"), 10);
            Toast.normal.textColor = Color.white;
            Toast.fontSize = fs;
            Toast.alignment = TextAnchor.MiddleCenter;
            Toast.wordWrap = true;
            // The nested initializer changes the normal state of the copy, so the error and
            // warning toasts keep Toast's size, alignment and wrapping and swap only the
            // background.
            ToastError = new GUIStyle(Toast) { normal = { background = Tex(Hex("#4a2a28")), textColor = Color.white } };
            ToastWarn  = new GUIStyle(Toast) { normal = { background = Tex(Hex("#5a4a1e")), textColor = Color.white } };

            // Cloned after TextField is complete, so the invalid field inherits its padding, size
            // and text colours.
            TextFieldInvalid = new GUIStyle(TextField);
            TextFieldInvalid.normal.background = Tex(Hex("#3a1715"));
            TextFieldInvalid.focused.background = Tex(Hex("#451b18"));
            TextFieldInvalid.hover.background = TextFieldInvalid.normal.background;
            InlineError = Label(fs - 2, Hex("#ff8a80"), FontStyle.Bold);
            InlineError.wordWrap = true;
            Reason = Label(fs - 2, Hex("#e0a39e"), FontStyle.Italic);
            Reason.wordWrap = true;

            NoteBox  = Box(Hex("#2b2a1f"), 8);
            NoteBox.margin = new RectOffset(0, 0, 4, 2);
            NoteText = Label(fs - 1, Hex("#f0dca8"), FontStyle.Normal);
            NoteText.wordWrap = true;

            BannerInfo  = Box(Hex("#1f2c3a"), 10);
            BannerDraft = Box(Hex("#1f3326"), 10);

            StatButton = Btn(Panel, Hex("#2b2f38"), Accent, fs + 1);
            StatButton.fontStyle = FontStyle.Bold;
            StatButton.wordWrap = true;
            StatButton.alignment = TextAnchor.MiddleCenter;
            StatButton.padding = new RectOffset(8, 8, 10, 10);

            // Copies TextField's backgrounds and colours and adds word wrapping for multi-line
            // input.
            TextArea = new GUIStyle(TextField) { wordWrap = true };

            Handle = Label(fs - 2, Muted, FontStyle.Bold);
            Handle.alignment = TextAnchor.LowerRight;

            NavButton = Btn(Panel, Hex("#2b2f38"), Text, fs);
            NavButton.alignment = TextAnchor.MiddleLeft;
            NavButtonSelected = Btn(Hex("#3a3322"), Hex("#453c27"), Accent, fs);
            NavButtonSelected.alignment = TextAnchor.MiddleLeft;

            Tooltip = Box(Hex("#0d0f13"), 8);
            Tooltip.normal.textColor = Text;
            Tooltip.fontSize = fs - 1;
            Tooltip.wordWrap = true;

            // This runs last so the font lands on finished styles; a style added to the fields
            // above must also be listed here, or it keeps the skin's font.
            ApplyFont(Window, Sidebar, CardBox, Title, Subtitle, EntryTitle, Key, Desc, Meta,
                Button, ButtonSmall, ButtonAccent, ButtonDanger, Banner, BannerDanger, Overlay, Modal,
                ModButton, ModButtonSelected, SectionHeader, TextField, Badge, ToggleOn, ToggleOff,
                ToggleOffBool, Toast, ToastError, ToastWarn, Tooltip, Link,
                TextFieldInvalid, InlineError, Reason, NoteBox, NoteText, BannerInfo, BannerDraft, StatButton,
                Handle, NavButton, NavButtonSelected, TextArea);
            BadgeCache.Clear();   // cached Badge clones carry the previous font
        }

        // Creating the OS font can fail; it is retried on later rebuilds, at most this many times.
        private const int MaxFontRetries = 3;
        private static bool _fontTried;           // tried to create the UI font
        private static int _fontRetries;          // retries made after the first attempt
        private static Font _font;

        /// <summary>Creates the UI font from the OS font list on the first call and retries a few
        /// times while it is missing, then assigns it to the given styles.</summary>
        private static void ApplyFont(params GUIStyle[] styles)
        {
            // The first call always tries. Later calls try again only while the font is still null
            // and fewer than MaxFontRetries retries have been counted, which allows at most four
            // attempts in all (one plus three retries).
            if (!_fontTried || (_font == null && _fontRetries < MaxFontRetries))
            {
                if (_fontTried) _fontRetries++;
                _fontTried = true;
                try
                {
                    // The name list covers Latin text and CJK scripts on Windows and on Linux; the
                    // font uses whichever listed families the OS provides.
                    _font = Font.CreateDynamicFontFromOSFont(new[]
                    {
                        "Arial", "Segoe UI", "Tahoma",
                        "Microsoft YaHei", "Microsoft JhengHei", "SimSun",
                        "Yu Gothic UI", "Meiryo", "MS Gothic",
                        "Malgun Gothic", "Gulim",
                        "Noto Sans", "Noto Sans CJK SC", "Noto Sans CJK JP", "Noto Sans CJK KR",
                        "DejaVu Sans",
                    }, 16);
                    // HideAndDontSave keeps the font hidden and stops scene loads or unused-asset
                    // cleanup from unloading it.
                    if (_font != null) _font.hideFlags = HideFlags.HideAndDontSave;
                }
                catch { _font = null; }
            }
            // With no font, the styles keep the font they copied from GUI.skin.
            if (_font == null) return;
            foreach (GUIStyle s in styles) if (s != null) s.font = _font;
        }

        private static readonly Dictionary<Color, GUIStyle> BadgeCache = new Dictionary<Color, GUIStyle>();

        /// <summary>Badge with a background color -- cached by color; rebuilt after a font change.</summary>
        public static GUIStyle BadgeColored(Color c)
        {
            // Reuses a cached clone only while its texture still exists and its size matches the
            // current Badge. Ensure also clears the cache, so clones made from an older Badge are
            // not reused.
            if (BadgeCache.TryGetValue(c, out GUIStyle s) && s.normal.background != null && s.fontSize == Badge.fontSize)
                return s;
            s = new GUIStyle(Badge);
            s.normal.background = Tex(c);
            BadgeCache[c] = s;
            return s;
        }

        /// <summary>
        /// Zero border and margin make the 1x1 texture stretch over the whole rect with no slicing
        /// and no spacing around it.
        /// </summary>
        private static GUIStyle Box(Color c, int pad)
        {
            GUIStyle s = new GUIStyle(GUI.skin.box);
            s.normal.background = Tex(c);
            s.padding = new RectOffset(pad, pad, pad, pad);
            s.margin = new RectOffset(0, 0, 0, 0);
            s.border = new RectOffset(0, 0, 0, 0);
            return s;
        }

        private static GUIStyle Label(int size, Color c, FontStyle style)
        {
            GUIStyle s = new GUIStyle(GUI.skin.label);
            s.fontSize = size;
            s.fontStyle = style;
            s.normal.textColor = c;
            s.richText = false;          // plain text only
            return s;
        }

        private static GUIStyle Btn(Color bg, Color hover, Color text, int size)
        {
            GUIStyle s = new GUIStyle(GUI.skin.button);
            s.fontSize = size;
            s.normal.background = Tex(bg);
            s.hover.background = Tex(hover);
            s.active.background = Tex(hover);
            // Focused uses the resting colour, so a button that holds keyboard focus looks
            // unpressed; onNormal uses the hover colour to show the on state of a toggle.
            s.focused.background = Tex(bg);
            s.onNormal.background = Tex(hover);
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = s.onNormal.textColor = text;
            s.padding = new RectOffset(10, 10, 5, 5);
            s.border = new RectOffset(0, 0, 0, 0);
            // Rich text is off, so tag-like text in labels appears exactly as written.
            s.richText = false;
            return s;
        }

        /// <summary>One texture per colour, reused by every rebuild so none is left behind.</summary>
        private static readonly Dictionary<Color, Texture2D> Textures = new Dictionary<Color, Texture2D>();

        /// <summary>
        /// Every colour maps to one 1x1 RGBA32 texture with no mipmaps; styles that share a colour
        /// share that texture, and a texture Unity has destroyed is created again under the same
        /// key.
        /// </summary>
        private static Texture2D Tex(Color c)
        {
            if (Textures.TryGetValue(c, out Texture2D made) && made != null) return made;
            var t = Textures[c] = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        private static Color Hex(string hex)
        {
            ColorUtility.TryParseHtmlString(hex, out Color color);
            return color;
        }
    }
}
