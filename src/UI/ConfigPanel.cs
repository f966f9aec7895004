/*
 * Draws an in-game configuration window with Unity's immediate-mode GUI. It lists mods and their
 * config entries, and lets the user edit values, stage drafts, pin entries, write notes, translate
 * descriptions and, for managers, set per-entry or per-mod visibility. The public Tick method
 * handles per-frame work: the hotkey, Escape, a half-second refresh of pending and news counts,
 * delayed state saving, and draining a queue of deferred actions. OnGUI draws the window from two
 * cached models, the sidebar Listing and the MainView, which are rebuilt only when a signature of
 * filters, view, search, session flags and a data version changes. Clicks never change state
 * inside a GUI pass; they enqueue closures through Defer, which Tick runs later, so the Layout and
 * Repaint passes of one frame always see the same data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UltimateSCM.Core;
using UltimateSCM.Localization;
using UltimateSCM.Net;
using UltimateSCM.Translation;
using UnityEngine;

namespace UltimateSCM.UI
{
    /// <summary>
    /// Unity component holding all panel state. Awake publishes the instance through Instance, and
    /// other code can read IsOpen and ClosedFrame without a reference.
    /// </summary>
    public sealed class ConfigPanel : MonoBehaviour
    {
        public static ConfigPanel Instance { get; private set; }
        public static bool IsOpen { get; private set; }
        /// <summary>
        /// Time.frameCount at the most recent Close. It starts at -10, which is before frame 0, so
        /// before any close it never equals a real frame number.
        /// </summary>
        public static int ClosedFrame { get; private set; } = -10;

        /// <summary>
        /// Bumped by service Changed events, by each half-second refresh in Tick, by TogglePin, and
        /// whenever Tick is about to run deferred actions. Any bump makes CurrentSig differ from
        /// _cacheSig, so EnsureCaches rebuilds both models on the next Layout event.
        /// </summary>
        private int _dataVersion;
        private Listing _listing;
        private MainView _main;
        private Sig _cacheSig;
        private bool _cacheValid;

        /// <summary>
        /// Last measured rectangle of each entry card, keyed by entry id. BeginCull clears it when
        /// the cull key changes, and a section collapse clears it because every card below shifts.
        /// </summary>
        private readonly Dictionary<string, Rect> _cardRects = new Dictionary<string, Rect>();
        /// <summary>
        /// Show-or-skip decision for each card, recorded during the Layout event and replayed by
        /// index in the later events of the same frame. IMGUI requires every event pass to emit the
        /// same controls in the same order, so non-Layout passes must not decide culling afresh.
        /// </summary>
        private readonly List<bool> _cullPlan = new List<bool>();
        /// <summary>
        /// Height in GUI units assumed for a culled card that has never been measured.
        /// </summary>
        private const float CullEstimate = 150f;
        private string _cullView;
        private int  _cullIndex;
        /// <summary>
        /// Set once a card is found beyond _cullLimit during Layout. From then on, every later card
        /// in that pass becomes a spacer.
        /// </summary>
        private bool _cullStop;
        /// <summary>
        /// True while the user is editing inside a card: a note, a key capture, an expanded choice
        /// or colour, or a focused "uscm_" field. Culling is then switched off so the focused
        /// control cannot disappear.
        /// </summary>
        private bool _cullOff;
        /// <summary>
        /// Content y-coordinate past which cards are replaced by spacers. BeginCull computes it
        /// from the scroll offset and _mainViewH.
        /// </summary>
        private float _cullLimit;
        /// <summary>
        /// Height of the main scroll view from the last Repaint. It stays at 600 until EndCull has
        /// measured a view taller than 50 units.
        /// </summary>
        private float _mainViewH = 600f;

        private void BumpData() => _dataVersion++;

        /// <summary>
        /// Snapshot of every input the cached Listing and MainView depend on. Two snapshots match
        /// only when all counters, flags and strings are equal and Policy is the very same object.
        /// A newly assigned AccessPolicy therefore forces a rebuild even when its contents are
        /// unchanged.
        /// </summary>
        private struct Sig
        {
            public int Data, Revision, Mode, Flags;
            public string View, Search;
            public AccessPolicy Policy;

            public bool Same(Sig o)
                => Data == o.Data && Revision == o.Revision && Mode == o.Mode
                   && Flags == o.Flags && string.Equals(View, o.View, StringComparison.Ordinal)
                   && string.Equals(Search, o.Search, StringComparison.Ordinal)
                   && ReferenceEquals(Policy, o.Policy);
        }

        /// <summary>
        /// Sidebar model built by BuildListing. Mods and Labels are parallel lists (Labels[i] is
        /// the button for Mods[i]), and TotalListed sums the listed entries of all included mods.
        /// </summary>
        private sealed class Listing
        {
            public int TotalListed;
            public readonly List<ModInfo> Mods = new List<ModInfo>();
            public readonly List<GUIContent> Labels = new List<GUIContent>();
            public readonly List<EntryInfo> Pinned = new List<EntryInfo>();
        }

        /// <summary>
        /// One section of a mod page, with every label and key string precomputed. Drawing it each
        /// event pass then needs no string building.
        /// </summary>
        private sealed class SectionView
        {
            public string Key;
            public string Display;
            public string CollapseKey;
            public string ResetKey;
            public string LabelExpanded;
            public string LabelCollapsed;
            public List<EntryInfo> Entries;
            public bool Translatable;
            public bool AnyTranslated;
        }

        private sealed class GroupView
        {
            public string Header;
            public List<EntryInfo> Entries;
        }

        /// <summary>
        /// Everything DrawMain needs for the current view. Grouped views (search, pinned, changed,
        /// news) use Title, Empty, Count and Groups. A mod page uses Mod and the fields after it,
        /// and Mod stays null when the selected mod has no listed entries.
        /// </summary>
        private sealed class MainView
        {
            public int Count;
            public ModInfo Mod;
            public bool ModTranslatable;
            public bool ModMirrored;
            public bool VisMixed;
            public string CullKey = "";
            public string Title = "";
            public string Empty = "";
            public List<GroupView> Groups = new List<GroupView>();
            public List<SectionView> Sections = new List<SectionView>();
            public List<string> Names = new List<string>();
            public string[] TabLabels = new string[0];
            public List<EntryInfo> Shown = new List<EntryInfo>();
            public List<EntryInfo> Suggested = new List<EntryInfo>();
            public List<ConfigFile> Files = new List<ConfigFile>();
            public string FileNames = "";
        }

        /// <summary>
        /// Packs the eight boolean inputs into one bit field so a single integer comparison covers
        /// them. For example, with only-modified on, cheats on and everything else off, f is 1 | 32
        /// = 33.
        /// </summary>
        private Sig CurrentSig()
        {
            int f = (_onlyModified ? 1 : 0) | (_showAdvanced ? 2 : 0) | (_showHidden ? 4 : 0)
                  | (SyncClient.IsAdmin ? 8 : 0) | (SyncClient.SoloHost ? 16 : 0)
                  | (SyncClient.CheatsOn ? 32 : 0)
                  | (Plugin.AdminNeedsDevcommands.Value ? 64 : 0)
                  | (SyncClient.ActsAsAdmin ? 128 : 0);
            return new Sig
            {
                Data = _dataVersion, Revision = ConfigCatalog.Revision,
                Mode = (int)SyncClient.Mode, Flags = f,
                View = _view, Search = _search, Policy = SyncClient.Policy,
            };
        }

        /// <summary>
        /// Returns early when the cached models still match the current signature; otherwise it
        /// rebuilds both. BuildListing must run first, because BuildMain reads _listing.Pinned and
        /// _listing.Mods.
        /// </summary>
        private void EnsureCaches()
        {
            Sig sig = CurrentSig();
            if (_cacheValid && _listing != null && _main != null && sig.Same(_cacheSig))
            {
                return;
            }
            // Marked invalid before rebuilding, so an exception partway through leaves the cache
            // invalid and the next call tries again.
            _cacheValid = false;
            _listing = BuildListing();
            _main = BuildMain();
            _cacheSig = sig;
            _cacheValid = true;
        }

        /// <summary>
        /// Walks every catalog mod and counts the entries that pass Listed. Mods with zero listed
        /// entries are left out of the sidebar. Each label shows the mod name and count, plus extra
        /// lines for modified count, news count and server-only status. The GUIContent tooltip
        /// holds the mod Guid.
        /// </summary>
        private Listing BuildListing()
        {
            var l = new Listing();
            foreach (ModInfo mod in ConfigCatalog.GetMods())
            {
                int listed = 0;
                foreach (EntryInfo e in mod.Entries)
                {
                    if (Listed(e))
                    {
                        listed++;
                    }
                }
                if (listed == 0)
                {
                    continue;
                }
                l.TotalListed += listed;
                l.Mods.Add(mod);
                // Reads the counts filled by RecalcCounts, which runs on Open and every half
                // second in Tick. A missing key leaves modified at 0, and the null-Guid fallback
                // matches the one RecalcCounts uses, so both sides find the same key.
                _modifiedByMod.TryGetValue(mod.Guid ?? "", out int modified);
                string text = mod.Name + "  (" + listed + ")";
                if (modified > 0)
                {
                    text += "\n  " + UiText.T("n_modified", modified);
                }
                if (_newsByMod.TryGetValue(mod.Guid ?? "", out int news) && news > 0)
                {
                    text += "\n  " + UiText.T("n_news", news);
                }
                if (mod.OnlyOnServer)
                {
                    text += "\n  " + UiText.T("only_on_server");
                }
                l.Labels.Add(new GUIContent(text, mod.Guid));
            }
            // Pinned entries are filtered only by Listed. The advanced and only-modified filters
            // therefore never remove a pinned entry.
            l.Pinned.AddRange(PinnedEntries());
            return l;
        }

        /// <summary>
        /// Builds the main-area model for the current search or view. A non-empty search always
        /// takes priority over the selected view.
        /// </summary>
        private MainView BuildMain()
        {
            // The cull key identifies the list being drawn, so measured card heights are reused
            // only for the same list. Booleans concatenate as "True" or "False". For example,
            // search "wood" with only-modified off, advanced on and hidden on gives
            // "search:wood|FalseTrueTrue".
            var view = new MainView
            {
                CullKey = (_search.Length > 0 ? "search:" + _search : _view) + "|"
                          + _onlyModified + _showAdvanced + _showHidden,
            };

            if (_search.Length > 0)
            {
                var found = new List<EntryInfo>();
                foreach (EntryInfo e in ConfigCatalog.All)
                {
                    if (Visible(e) && MatchesSearch(e))
                    {
                        found.Add(e);
                        // Collects one result past the limit so that overflow can be detected.
                        // With MaxSearchResults at 300, the 301st match stops the scan, picks the
                        // "too many" title, and is trimmed off below, leaving 300.
                        if (found.Count > MaxSearchResults)
                        {
                            break;
                        }
                    }
                }
                view.Title = found.Count > MaxSearchResults
                    ? UiText.T("search_too_many", MaxSearchResults)
                    : UiText.T("search_results", found.Count, _search);
                view.Empty = UiText.T("search_none");
                if (found.Count > MaxSearchResults)
                {
                    found.RemoveRange(MaxSearchResults, found.Count - MaxSearchResults);
                }
                FillGroups(view, found);
                return view;
            }

            switch (_view)
            {
                case ViewHome:
                    // The home view needs no main model, because DrawHome reads _listing and the
                    // panel counters directly.
                    return view;
                case ViewPinned:
                    view.Title = UiText.T("view_pinned_title");
                    view.Empty = UiText.T("view_pinned_empty");
                    FillGroups(view, _listing.Pinned);
                    return view;
                case ViewChanged:
                    view.Title = UiText.T("view_changed_title");
                    view.Empty = UiText.T("view_changed_empty");
                    // Changed and news lists use Listed rather than Visible, so the advanced and
                    // only-modified toggles do not shrink them.
                    FillGroups(view, ConfigCatalog.All.Where(e => Listed(e) && !e.IsDefault).ToList());
                    return view;
                case ViewNews:
                    List<EntryInfo> news = ConfigCatalog.All.Where(e => Listed(e) && SyncClient.IsNews(e)).ToList();
                    view.Title = UiText.T("view_news_title", news.Count);
                    view.Empty = UiText.T("view_news_empty");
                    FillGroups(view, news);
                    return view;
                default:
                    BuildModView(view);
                    return view;
            }
        }

        /// <summary>
        /// Sets Count and splits the entries into groups headed "mod › section". GroupBy keeps
        /// groups in the order their keys first appear in the input, and Sort orders the entries
        /// inside each group.
        /// </summary>
        private static void FillGroups(MainView view, List<EntryInfo> entries)
        {
            view.Count = entries.Count;
            foreach (IGrouping<string, EntryInfo> g in entries.GroupBy(e => e.ModName + "  ›  " + Sec(e)))
            {
                view.Groups.Add(new GroupView { Header = g.Key, Entries = Sort(g).ToList() });
            }
        }

        /// <summary>
        /// Fills the mod-page fields for the mod whose Guid equals _view. The search goes through
        /// _listing.Mods, so a mod with no listed entries leaves view.Mod null. DrawModView then
        /// shows the empty message and sends the user home.
        /// </summary>
        private void BuildModView(MainView view)
        {
            ModInfo mod = null;
            foreach (ModInfo m in _listing.Mods)
            {
                if (m.Guid == _view)
                {
                    mod = m;
                    break;
                }
            }
            view.Mod = mod;
            if (mod == null)
            {
                return;
            }

            // Only Visible entries are grouped, so a section whose entries are all filtered out
            // gets no header at all. Sections are ordered with DescriptionAnalyzer.NaturalCompare.
            var groups = mod.Entries.Where(Visible).GroupBy(e => e.Section)
                .OrderBy(g => g.Key, Comparer<string>.Create(DescriptionAnalyzer.NaturalCompare));
            foreach (IGrouping<string, EntryInfo> g in groups)
            {
                List<EntryInfo> list = Sort(g).ToList();
                // The display name comes from the first sorted entry's SectionDisplay, falling
                // back to the raw section key.
                string display = list.Count > 0 ? Sec(list[0]) : g.Key;
                int modified = 0;
                foreach (EntryInfo e in list)
                {
                    if (!e.IsDefault)
                    {
                        modified++;
                    }
                }
                // For example, a section with 12 entries of which 3 differ from default gets the
                // suffix "   (12 · " plus the localized modified text and ")". With no modified
                // entries it is just "   (12)".
                string suffix = "   (" + list.Count
                                + (modified > 0 ? " · " + UiText.T("n_modified", modified) : "") + ")";
                EntryInfo described = list.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.Description));
                // Translatability is decided by the first entry that has a non-blank description.
                // AnyTranslated drives the section's button toggle between translate and
                // show-original.
                bool translatable = described != null && TranslationService.HasAny(described);
                view.Sections.Add(new SectionView
                {
                    Key = g.Key,
                    Display = display,
                    CollapseKey = mod.Guid + "|" + g.Key,
                    ResetKey = "reset_sec_" + mod.Guid + g.Key,
                    LabelExpanded = "-  " + display + suffix,
                    LabelCollapsed = "+  " + display + suffix,
                    Entries = list,
                    Translatable = translatable,
                    AnyTranslated = translatable && list.Any(e =>
                        TranslationService.GetState(e) == TranslationService.State.Translated),
                });
            }

            view.Names = view.Sections.Select(s => s.Key).ToList();
            // Tab labels look up SectionDisplay among all the mod's entries, not only the visible
            // ones, and fall back to the raw name.
            view.TabLabels = view.Names
                .Select(n => mod.Entries.FirstOrDefault(x => x.Section == n)?.SectionDisplay ?? n)
                .ToArray();
            // Shown ignores the hidden, advanced and only-modified filters. Mod-wide translate,
            // show-original and reset therefore act on every browsable entry the user may see,
            // including entries filtered out of the page.
            view.Shown = mod.Entries.Where(Shown).ToList();
            view.ModTranslatable = TranslationService.HasAny(
                view.Shown.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.Description)) ?? new EntryInfo());
            view.ModMirrored = mod.ExternalSync != null && mod.Entries.Any(SyncClient.IsMirrored);

            if (ShowAccessControls(mod))
            {
                AccessPolicy pol = SyncClient.Policy;
                // Mod state codes are 2 for unlocked, 1 for shown and 0 for hidden. VisMixed is
                // true when any entry's own state code differs from the mod's. For example, a
                // shown mod (1) with one unlocked entry (2) is mixed.
                int modState = pol.UnlockedMods.Contains(mod.Guid) ? 2 : pol.ShownMods.Contains(mod.Guid) ? 1 : 0;
                view.VisMixed = mod.Entries.Any(x =>
                    (pol.IsUnlocked(x) ? 2 : !pol.IsHidden(x) ? 1 : 0) != modState);
                // Candidates for the unlock-suggested button. These entries are hinted
                // client-side, locked on the server, not externally synced and installed locally.
                view.Suggested = view.Shown.Where(e => e.HintClientSide && SyncClient.IsLockedOnServer(e)
                                                       && SyncClient.ExternalSyncOf(e) == null
                                                       && e.Local != null).ToList();
            }

            // Server-only mods have no local files, so their Files stay empty and the open and
            // reload buttons are not drawn.
            if (!mod.OnlyOnServer)
            {
                view.Files = ConfigCatalog.FilesOf(mod.Guid).ToList();
                view.FileNames = string.Join(", ",
                    view.Files.Select(f => Path.GetFileName(f.ConfigFilePath)).ToArray());
            }
        }

        /// <summary>
        /// Runs once when the component starts. It publishes the instance and restores the saved
        /// state, copying each saved filter into both its input field and its applied field so the
        /// first frame already uses them.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _state = UiState.Load();
            _onlyModifiedInput = _onlyModified = _state.OnlyModified;
            _showAdvancedInput = _showAdvanced = _state.ShowAdvanced;
            _showHiddenInput = _showHidden = _state.ShowHidden;
            // Service notifications become toasts. Toast itself defers, so these handlers may fire
            // from any point in the frame.
            EditService.Notify += (key, arg, error) => Toast(UiText.T(key, arg), error, key);
            TranslationService.Notify += (key, arg, error) =>
            {
                // For the two translation keys "tr_provider_down" and "tr_all_paused", an error is
                // shown as a warning toast instead. It is then not added to the error log, and it
                // stays up for 7 seconds instead of 9.
                bool warn = error && (key == "tr_provider_down" || key == "tr_all_paused");
                Toast(UiText.T(key, arg), error && !warn, key, warn);
            };
            // The confirm request is deferred, so the modal opens between frames and never in the
            // middle of a GUI pass.
            EditService.ConfirmNeeded += (lines, confirm) => Defer(() =>
            {
                _modalLines = lines;
                _modalConfirm = confirm;
            });
            SyncClient.Changed += BumpData;
            TranslationService.Changed += BumpData;
        }

        /// <summary>
        /// Per-frame work for the panel. It runs outside OnGUI, so it is where deferred actions are
        /// safely drained.
        /// </summary>
        public void Tick()
        {
            // The hotkey is ignored while a key capture is running, so capturing the panel's own
            // hotkey does not close the panel.
            if (_captureId == null && HotkeyPressed())
            {
                Toggle();
            }

            if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                OnEscape();
            }

            // Throttled to every 0.5 seconds of unscaled time while open. Each refresh bumps the
            // data version, so the cached models are rebuilt at least twice a second even without
            // change events.
            if (IsOpen && Time.unscaledTime >= _nextPendingCalc)
            {
                _nextPendingCalc = Time.unscaledTime + 0.5f;
                BumpData();
                try
                {
                    // The two readonly pending lists are passed to SyncClient.GetPending.
                    // DrawPendingBanners and DrawHome later read them.
                    SyncClient.GetPending(_pendingRelog, _pendingRestart);
                    // Only users who can manage access get the server pending list. Everyone else
                    // gets an empty list, which hides the server-pending banner.
                    _serverPending = EditService.CanManageAccess
                        ? SyncClient.ServerPending
                        : new List<(string, string, ApplyMode)>();
                    // Drafts and buffers are pruned after counts are refreshed. Entries that left
                    // the catalog, became equal to their live value, or became uneditable are then
                    // dropped within half a second.
                    RecalcCounts();
                    PruneDrafts();
                    PruneBuffers();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[Ultimate SCM] Panel refresh error: " + ex);
                }
            }

            // Saves at most once per MarkState burst, 2 seconds after the first change.
            if (_stateDirty && Time.unscaledTime >= _nextStateSave)
            {
                SaveState();
            }

            if (_deferred.Count > 0)
            {
                // The data version is bumped before the queue runs, so whatever the actions change
                // is picked up by the next cache check.
                BumpData();
            }
            // Each action runs in its own try/catch, so one failure does not drop the rest. The
            // loop tests Count again after every action, so actions enqueued while draining (for
            // example the toasts queued by AddDraft) also run in this Tick.
            while (_deferred.Count > 0)
            {
                try
                {
                    _deferred.Dequeue()();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[Ultimate SCM] Panel error: " + ex);
                }
            }
        }

        /// <summary>
        /// Escape undoes one layer at a time, in this order: modal, key capture, note editor,
        /// search text, keyboard focus, and finally the window. For example, with search text typed
        /// and a field focused, the first Escape clears the search and focus, and a second one
        /// closes the panel.
        /// </summary>
        private void OnEscape()
        {
            if (_modalLines != null)   { CloseModal(false);      return; }
            if (_captureId != null)    { _captureId = null;      return; }
            if (_noteEditId != null)   { _noteEditId = null; _clearFocus = true; return; }
            if (_searchInput.Length > 0) { _searchInput = ""; _clearFocus = true; return; }
            if (GUIUtility.keyboardControl != 0) { _clearFocus = true; return; }
            Close();
        }

        /// <summary>
        /// Refreshes the catalog and UI texts before anything is drawn. It then restores the saved
        /// view only if it is one of the four special views or a mod that still exists. The news
        /// view falls back to home when nothing is new.
        /// </summary>
        public void Open()
        {
            ConfigCatalog.RefreshLocal();
            UiText.Refresh();
            IsOpen = true;
            TranslationService.Warm();
            string view = string.IsNullOrEmpty(_state.View) ? ViewHome : _state.View;
            _view = IsSpecial(view) || ModExists(view) ? view : ViewHome;
            if (_view == ViewNews && SyncClient.CountNews() == 0)
            {
                _view = ViewHome;
            }
            RecalcCounts();
            // Counts are recomputed and the data version bumped, so the first OnGUI after opening
            // rebuilds both cached models.
            BumpData();
            ModInfo mod = CurrentMod();
            if (mod != null)
            {
                TranslationService.AutoTranslate(mod.Entries);
                TranslationService.BackgroundPrioritize(mod.Entries);
            }
        }

        /// <summary>
        /// Returns at once if the panel is already closed. Otherwise it clears every transient
        /// editing mode, so reopening starts without a modal, note editor, capture or drag.
        /// </summary>
        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            IsOpen = false;
            ClosedFrame = Time.frameCount;
            _modalLines = null;
            _modalConfirm = null;
            _noteEditId = null;
            _captureId = null;
            _dragging = _resizing = false;
            _clearFocus = true;
            // Everything is marked seen on close, so news shown in this session no longer counts.
            // State is saved immediately instead of waiting for the MarkState delay.
            SyncClient.MarkAllSeen();
            SaveState();
        }

        public void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update, so while the panel is open this frees and shows the
        /// cursor last in each frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsOpen)
            {
                return;
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// True only on the frame the main key goes down while every configured modifier is held. A
        /// main key of None disables the hotkey, and any exception while reading the config counts
        /// as not pressed.
        /// </summary>
        private static bool HotkeyPressed()
        {
            try
            {
                KeyboardShortcut shortcut = Plugin.PanelHotkey.Value;
                if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey))
                {
                    return false;
                }
                foreach (KeyCode modifier in shortcut.Modifiers)
                {
                    if (!Input.GetKey(modifier))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Either one of the four special view ids or the Guid of a mod.
        /// </summary>
        private string _view = ViewHome;
        /// <summary>
        /// Scroll position remembered per view. Navigate saves the old view's scroll here and
        /// restores the new one's.
        /// </summary>
        private readonly Dictionary<string, Vector2> _scrollByView = new Dictionary<string, Vector2>();

        /// <summary>
        /// Recounts changed and news entries, overall and per mod Guid, over entries that pass
        /// Listed. The advanced and only-modified filters therefore never change these numbers.
        /// </summary>
        private void RecalcCounts()
        {
            _newsByMod.Clear();
            _modifiedByMod.Clear();
            _newsCount = 0;
            _changedCount = 0;
            foreach (EntryInfo e in ConfigCatalog.All)
            {
                if (!Listed(e))
                {
                    continue;
                }
                if (!e.IsDefault)
                {
                    _changedCount++;
                    _modifiedByMod.TryGetValue(e.ModGuid ?? "", out int n);
                    _modifiedByMod[e.ModGuid ?? ""] = n + 1;
                }
                if (SyncClient.IsNews(e))
                {
                    _newsCount++;
                    _newsByMod.TryGetValue(e.ModGuid ?? "", out int m);
                    _newsByMod[e.ModGuid ?? ""] = m + 1;
                }
            }
        }

        /// <summary>
        /// Queues an action for Tick, which runs it outside any GUI pass.
        /// </summary>
        private void Defer(Action a) => _deferred.Enqueue(a);

        /// <summary>
        /// Debounces saving. Only the first mark after a save sets the deadline, so later marks do
        /// not push it back. For example, marks at t = 10 s and t = 11.5 s lead to one save once
        /// Tick sees t ≥ 12 s.
        /// </summary>
        private void MarkState()
        {
            if (!_stateDirty)
            {
                _nextStateSave = Time.unscaledTime + 2f;
            }
            _stateDirty = true;
        }

        /// <summary>
        /// Public so other code can flush pending changes without waiting for the 2-second delay.
        /// </summary>
        public void SaveStateIfDirty()
        {
            if (_stateDirty)
            {
                SaveState();
            }
        }

        /// <summary>
        /// Persists the filter input fields, not the applied ones, so a toggle clicked after the
        /// last Layout event is still saved.
        /// </summary>
        private void SaveState()
        {
            _stateDirty = false;
            _state.View = _view;
            _state.OnlyModified = _onlyModifiedInput;
            _state.ShowAdvanced = _showAdvancedInput;
            _state.ShowHidden = _showHiddenInput;
            _state.Save();
        }
        private void Toast(string text, bool error, string key = null, bool warn = false)
            => Defer(() => AddToast(text, error, key, warn));

        /// <summary>
        /// A warning or error gets the "_fix" hint text appended when UiText has one. Errors also
        /// go into the error log with newlines replaced, and the log keeps the newest 20. Toasts
        /// last 9 s for errors, 7 s for warnings and 3.5 s otherwise.
        /// </summary>
        private void AddToast(string text, bool error, string key, bool warn = false)
        {
            if (warn && key != null && UiText.Has(key + "_fix"))
            {
                text += "\n" + UiText.T(key + "_fix");
            }
            if (error)
            {
                if (key != null && UiText.Has(key + "_fix"))
                {
                    text += "\n" + UiText.T(key + "_fix");
                }
                _errorLog.Add((DateTime.Now, text.Replace("\n", " — ")));
                if (_errorLog.Count > MaxErrorLog)
                {
                    _errorLog.RemoveAt(0);
                }
            }
            float until = Time.unscaledTime + (error ? 9f : warn ? 7f : 3.5f);
            // A toast with the same text and error flag has its expiry and warn flag replaced
            // instead of being added again. Repeated notices therefore extend one toast.
            int same = _toasts.FindIndex(t => t.Item1 == text && t.Item2 == error);
            if (same >= 0)
            {
                _toasts[same] = (text, error, until, warn);
                return;
            }
            _toasts.Add((text, error, until, warn));
            // At most four toasts are kept, and the oldest are dropped first.
            while (_toasts.Count > 4)
            {
                _toasts.RemoveAt(0);
            }
        }

        private static bool IsSpecial(string view) =>
            view == ViewHome || view == ViewPinned || view == ViewChanged || view == ViewNews;

        /// <summary>
        /// Checked against the full catalog mod list, not the filtered sidebar listing.
        /// </summary>
        private static bool ModExists(string guid) =>
            ConfigCatalog.GetMods().Any(m => m.Guid == guid);

        /// <summary>
        /// Switches the main view. It stores the outgoing scroll, clears the search box, restores
        /// the incoming scroll, and closes any open choice grid, key capture or colour sliders. The
        /// applied search empties on the next Layout event, when _search is copied from the cleared
        /// input.
        /// </summary>
        private void Navigate(string view)
        {
            _scrollByView[_view] = _mainScroll;
            _view = view;
            _searchInput = "";
            _mainScroll = _scrollByView.TryGetValue(view, out Vector2 s) ? s : Vector2.zero;
            _expandedChoice = null;
            _captureId = null;
            _expandedColor = null;
            MarkState();
            // On a mod page, the mod's entries are handed to auto-translation and background
            // prioritisation.
            ModInfo mod = CurrentMod();
            if (mod != null)
            {
                TranslationService.AutoTranslate(mod.Entries);
                TranslationService.BackgroundPrioritize(mod.Entries);
            }
        }

        /// <summary>
        /// Draws the whole panel. Focus is cleared before the open check, so a close that requested
        /// it still drops focus on the next GUI event.
        /// </summary>
        private void OnGUI()
        {
            if (_clearFocus)
            {
                _clearFocus = false;
                GUI.FocusControl(null);
            }

            if (!IsOpen)
            {
                return;
            }

            // The GUI scales with screen height relative to 1080 and the user scale, clamped to
            // 0.6–3. For example, a 1440-pixel-high screen at UI scale 1 gives about 1.33.
            float scale = Mathf.Clamp(Screen.height / 1080f * Plugin.UiScale.Value, 0.6f, 3f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            Styles.Ensure(15);
            // The tooltip is reset at the start of each frame's Layout event, so a tooltip from a
            // control no longer hovered does not linger.
            if (Event.current.type == EventType.Layout)
            {
                GUI.tooltip = "";
            }

            // Inputs are copied to their applied fields only during Layout. Every later event in
            // the frame then sees the same search and filters, which IMGUI needs to emit matching
            // controls.
            if (Event.current.type == EventType.Layout)
            {
                _search = _searchInput.Trim();
                _onlyModified = _onlyModifiedInput;
                _showAdvanced = _showAdvancedInput;
                _showHidden = _showHiddenInput;
            }

            // Caches are checked on every Layout event and also on any event while they are still
            // missing, such as the very first event after startup.
            if (Event.current.type == EventType.Layout || _listing == null || _main == null)
            {
                EnsureCaches();
            }
            HandleShortcuts();
            if (_focusSearch && Event.current.type == EventType.Layout)
            {
                _focusSearch = false;
                GUI.FocusControl("uscm_search");
            }

            // Screen size in scaled GUI units. WindowRect and the mouse handling compute in these
            // units.
            _screenW = Screen.width / scale;
            _screenH = Screen.height / scale;
            Rect win = WindowRect(_screenW, _screenH);
            GUI.Box(win, GUIContent.none, Styles.Window);

            bool enabledBefore = GUI.enabled;
            // All window controls are disabled while the confirm modal is open. The modal itself
            // is drawn afterwards with GUI.enabled restored.
            GUI.enabled = _modalLines == null;

            GUILayout.BeginArea(new Rect(win.x + 14, win.y + 12, win.width - 28, win.height - 24));
            DrawHeader();
            GUILayout.Space(6);
            DrawToolbar();
            GUILayout.Space(8);

            GUILayout.BeginHorizontal();
            // The sidebar is 260 wide, and the main area gets the inner width minus 270 (sidebar
            // plus the 10-unit gap). Both lose 166 units of height to header, toolbar and footer.
            DrawSidebar(260, win.height - 166);
            GUILayout.Space(10);
            DrawMain(win.width - 28 - 270, win.height - 166);
            GUILayout.EndHorizontal();

            GUILayout.FlexibleSpace();
            DrawFooter();
            GUILayout.EndArea();

            GUI.enabled = enabledBefore;

            var handle = new Rect(win.xMax - 18, win.yMax - 18, 14, 14);
            GUI.Box(handle, new GUIContent("", UiText.T("tip_resize")), Styles.BadgeColored(Styles.Muted));

            // Runs after the window's controls. A click already consumed by a header button then
            // reports as Used, so it does not start a drag.
            HandleWindowMouse(win, handle);

            if (_modalLines != null)
            {
                DrawModal(_screenW, _screenH);
            }

            DrawToasts(win);
            DrawTooltip(_screenW, _screenH);

            // Marks remaining mouse events over the window as used, so IMGUI handlers running
            // later in the frame ignore clicks that landed on the panel.
            if (win.Contains(Event.current.mousePosition) && Event.current.isMouse)
            {
                Event.current.Use();
            }
        }

        /// <summary>
        /// Ctrl or Cmd with F focuses search, with Z undoes and with S applies drafts. None of
        /// these work while the modal is open or a key is being captured.
        /// </summary>
        private void HandleShortcuts()
        {
            Event e = Event.current;
            if (e.type != EventType.KeyDown || _modalLines != null || _captureId != null || !(e.control || e.command))
            {
                return;
            }
            switch (e.keyCode)
            {
                case KeyCode.F:
                    _focusSearch = true;
                    e.Use();
                    break;
                case KeyCode.Z:
                    // With a text control focused, Ctrl+Z is left to that control and the panel's
                    // undo does not run.
                    if (GUIUtility.keyboardControl != 0)
                    {
                        break;
                    }

                    if (ChangeHistory.CanUndo)
                    {
                        Defer(EditService.Undo);
                    }
                    else
                    {
                        Toast(UiText.T("msg_nothing_to_undo"), false);
                    }
                    e.Use();
                    break;
                case KeyCode.S:
                    if (_drafts.Count > 0)
                    {
                        Defer(ApplyDrafts);
                    }
                    // Ctrl+S consumes the key even when there are no drafts.
                    e.Use();
                    break;
            }
        }

        /// <summary>
        /// Computes the window rectangle. While dragging or resizing it uses the live _win. With no
        /// saved size it centres a window 88% of the screen height whose width is capped at 1.9
        /// times that height. Otherwise it scales the saved fractions. For example, on 1920×1080
        /// the default is 1689.6×950.4 at (115.2, 64.8).
        /// </summary>
        private Rect WindowRect(float w, float h)
        {
            float minW = Mathf.Min(900f, w);
            float minH = Mathf.Min(500f, h);
            Rect r;
            if (_dragging || _resizing)
            {
                r = _win;
            }
            else if (_state.W <= 0.01f || _state.H <= 0.01f)
            {
                float hh = h * 0.88f;
                float ww = Mathf.Min(w * 0.88f, hh * 1.9f);
                r = new Rect((w - ww) / 2, (h - hh) / 2, ww, hh);
            }
            else
            {
                r = new Rect(_state.X * w, _state.Y * h, _state.W * w, _state.H * h);
            }
            // Size is clamped between 900×500 (or the screen, if smaller) and the screen, then the
            // position is clamped so the whole window stays on screen.
            r.width = Mathf.Clamp(r.width, minW, w);
            r.height = Mathf.Clamp(r.height, minH, h);
            r.x = Mathf.Clamp(r.x, 0, w - r.width);
            r.y = Mathf.Clamp(r.y, 0, h - r.height);
            _win = r;
            return r;
        }

        /// <summary>
        /// Handles moving and resizing by mouse. A press on the resize handle starts resizing, and
        /// a press in the top 60 units starts dragging.
        /// </summary>
        private void HandleWindowMouse(Rect win, Rect handle)
        {
            Event e = Event.current;
            // Uses rawType, so the release ends the drag even if a control consumed the event. The
            // final rectangle is saved as fractions of the screen, so it survives a resolution
            // change.
            if (e.rawType == EventType.MouseUp && (_dragging || _resizing))
            {
                _dragging = _resizing = false;
                _state.X = _win.x / _screenW;
                _state.Y = _win.y / _screenH;
                _state.W = _win.width / _screenW;
                _state.H = _win.height / _screenH;
                MarkState();
                e.Use();
                return;
            }
            if (_modalLines != null)
            {
                return;
            }
            var titleBar = new Rect(win.x, win.y, win.width, 60);
            switch (e.type)
            {
                case EventType.MouseDown when e.button == 0 && handle.Contains(e.mousePosition):
                    _resizing = true;
                    _win = win;
                    e.Use();
                    break;
                case EventType.MouseDown when e.button == 0 && titleBar.Contains(e.mousePosition):
                    _dragging = true;
                    _win = win;
                    _dragOffset = e.mousePosition - win.position;
                    e.Use();
                    break;
                case EventType.MouseDrag when _dragging:
                    _win.position = e.mousePosition - _dragOffset;
                    e.Use();
                    break;
                case EventType.MouseDrag when _resizing:
                    // The bottom-right corner follows the mouse plus 6 units. WindowRect clamps
                    // the size on the next call.
                    _win.width = e.mousePosition.x - _win.x + 6;
                    _win.height = e.mousePosition.y - _win.y + 6;
                    e.Use();
                    break;
            }
        }

        private void ResetWindow()
        {
            // Zero width and height make WindowRect fall back to the centred default.
            _state.X = _state.Y = _state.W = _state.H = 0;
            MarkState();
        }

        private void DrawHeader()
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.ExpandWidth(false));
            GUILayout.Label(new GUIContent(UiText.T("title"), UiText.T("tip_move_window")), Styles.Title,
                GUILayout.ExpandWidth(false));
            GUILayout.Label(
                new GUIContent("Server Configuration Manager  ·  v1.0.3", UiText.T("tip_move_window")),
                Styles.Meta, GUILayout.ExpandWidth(false));
            GUILayout.EndVertical();

            GUILayout.FlexibleSpace();

            GUILayout.BeginVertical(GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();

            (string label, Color color, string tip) = SessionStatus();
            HeaderBadge(new GUIContent(label, tip), color);

            // The role badge is shown only in sessions with other players: a synced client or a
            // non-solo host.
            if (SyncClient.Mode == SessionMode.ClientSynced || (SyncClient.Mode == SessionMode.Host && !SyncClient.SoloHost))
            {
                bool admin = SyncClient.ActsAsAdmin;
                HeaderBadge(
                    new GUIContent(admin ? UiText.T("role_admin") : UiText.T("role_player"),
                        admin ? UiText.T("tip_role_admin") : UiText.T("tip_role_player")),
                    admin ? Styles.Accent : Styles.Blue);
            }

            GUILayout.Space(8);
            // The reset-window button appears only once a custom size has been saved.
            if (_state.W > 0.01f && GUILayout.Button(new GUIContent(UiText.T("reset_window"),
                    UiText.T("tip_reset_window")), Styles.ButtonSmall, GUILayout.ExpandWidth(false), GUILayout.Height(HeaderControlH)))
            {
                Defer(ResetWindow);
            }
            if (GUILayout.Button(new GUIContent("X", UiText.T("close")), Styles.ButtonDanger,
                    GUILayout.Width(34), GUILayout.Height(HeaderControlH)))
            {
                Defer(Close);
            }

            GUILayout.EndHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        private const float HeaderControlH = 26f;

        /// <summary>
        /// A badge sized to its text plus 2 units and at least HeaderControlH tall, so it lines up
        /// with the header buttons.
        /// </summary>
        private static void HeaderBadge(GUIContent content, Color color)
        {
            GUIStyle style = Styles.BadgeColored(color);
            Vector2 s = style.CalcSize(content);
            GUILayout.Label(content, style, GUILayout.Width(Mathf.Ceil(s.x) + 2),
                GUILayout.Height(Mathf.Max(HeaderControlH, Mathf.Ceil(s.y))));
        }

        private static void MiddleLabel(string text, GUIStyle style)
        {
            GUILayout.BeginVertical(GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            GUILayout.Label(text, style, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Returns the label, colour and tooltip of the session badge for the current SyncClient
        /// mode.
        /// </summary>
        private (string, Color, string) SessionStatus()
        {
            switch (SyncClient.Mode)
            {
                case SessionMode.Host:
                    return SyncClient.SoloHost
                        ? (UiText.T("status_solo"), Styles.Muted, UiText.T("tip_status_solo"))
                        : (UiText.T("status_host"), Styles.Green, UiText.T("tip_status_host"));
                case SessionMode.ClientWaiting:
                    return (UiText.T("status_waiting"), Styles.Orange, UiText.T("tip_status_waiting"));
                case SessionMode.ClientSynced:
                    return (UiText.T("status_synced", SyncClient.ForcedCount), Styles.Green, UiText.T("tip_status_synced"));
                case SessionMode.ClientNoMod:
                    if (SyncClient.ServerProtocolMismatch != 0)
                    {
                        return (UiText.T("status_protocol"), Styles.Red, ProtocolFix());
                    }
                    return (UiText.T("status_no_mod"), Styles.Orange, UiText.T("banner_no_mod_fix"));
                default:
                    return (UiText.T("status_offline"), Styles.Muted, UiText.T("tip_status_offline"));
            }
        }

        /// <summary>
        /// Chooses one of two fix texts by comparing the server's reported protocol number with the
        /// local Protocol.Version.
        /// </summary>
        private static string ProtocolFix() =>
            UiText.T(SyncClient.ServerProtocolMismatch > Protocol.Version
                ? "banner_protocol_fix_you"
                : "banner_protocol_fix_server");

        /// <summary>
        /// Search box, filter toggles, draft mode, details, copy and undo. Toggles change only the
        /// input fields through Defer, and the next Layout copies them into the applied filters.
        /// </summary>
        private void DrawToolbar()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(UiText.T("search"), Styles.Subtitle, GUILayout.ExpandWidth(false));
            GUI.SetNextControlName("uscm_search");
            _searchInput = GUILayout.TextField(_searchInput, Styles.TextField, GUILayout.Width(300));
            if (GUILayout.Button(new GUIContent("x", UiText.T("search_clear")), Styles.ButtonSmall,
                    GUILayout.Width(HeaderControlH)))
            {
                Defer(() => { _searchInput = ""; _clearFocus = true; });
            }

            GUILayout.Space(10);
            if (GUILayout.Button(new GUIContent(Check(_onlyModifiedInput) + UiText.T("filter_modified"),
                    UiText.T("tip_filter_modified")), Styles.ButtonSmall))
            {
                Defer(() => { _onlyModifiedInput = !_onlyModifiedInput; MarkState(); });
            }
            if (GUILayout.Button(new GUIContent(Check(_showAdvancedInput) + UiText.T("filter_advanced"),
                    UiText.T("tip_filter_advanced")), Styles.ButtonSmall))
            {
                Defer(() => { _showAdvancedInput = !_showAdvancedInput; MarkState(); });
            }
            if (EditService.CanManageAccess)
            {
                if (GUILayout.Button(new GUIContent(Check(_showHiddenInput) + UiText.T("filter_hidden"),
                        UiText.T("tip_filter_hidden")), Styles.ButtonSmall))
                {
                    Defer(() => { _showHiddenInput = !_showHiddenInput; MarkState(); });
                }
            }
            // "All" is on when nothing is filtered out: only-modified off, advanced on, and hidden
            // on (or the user cannot manage access). Clicking it while on turns only advanced off;
            // clicking it while off clears every filter.
            bool all = !_onlyModifiedInput && _showAdvancedInput
                                           && (_showHiddenInput || !EditService.CanManageAccess);
            if (GUILayout.Button(new GUIContent(Check(all) + UiText.T("filter_all"), UiText.T("tip_filter_all")),
                    all ? Styles.ButtonAccent : Styles.ButtonSmall))
            {
                Defer(() =>
                {
                    if (all)
                    {
                        _showAdvancedInput = false;
                    }
                    else
                    {
                        _onlyModifiedInput = false;
                        _showAdvancedInput = true;
                        _showHiddenInput = true;
                    }
                    MarkState();
                });
            }
            if (GUILayout.Button(new GUIContent(Check(_state.DraftMode) + UiText.T("draft_mode"),
                    UiText.T("tip_draft_mode")), _state.DraftMode ? Styles.ButtonAccent : Styles.ButtonSmall))
            {
                Defer(() => { _state.DraftMode = !_state.DraftMode; MarkState(); });
            }
            // The details toggle is offered only to non-admin synced clients, whose cards are
            // otherwise compact.
            if (PlayerView && GUILayout.Button(new GUIContent(
                    Check(_state.ShowDetails) + UiText.T("filter_details"), UiText.T("tip_filter_details")),
                    Styles.ButtonSmall))
            {
                Defer(() => { _state.ShowDetails = !_state.ShowDetails; MarkState(); });
            }

            GUILayout.FlexibleSpace();
            if (TranslationService.Pending > 0)
            {
                GUILayout.Label(UiText.T("tr_pending", TranslationService.Pending), Styles.Link,
                    GUILayout.ExpandWidth(false));
            }
            bool onServer = SyncClient.Mode == SessionMode.ClientSynced
                            || (SyncClient.Mode == SessionMode.Host && !SyncClient.SoloHost);
            if (GUILayout.Button(new GUIContent(UiText.T("copy_changes"),
                    UiText.T(onServer ? "tip_copy_changes_server" : "tip_copy_changes_local")), Styles.Button))
            {
                Defer(CopyChanges);
            }
            bool enabledBefore = GUI.enabled;
            // Undo is drawn disabled when ChangeHistory has nothing to undo, and GUI.enabled is
            // restored after.
            GUI.enabled = enabledBefore && ChangeHistory.CanUndo;
            if (GUILayout.Button(new GUIContent(UiText.T("undo"), UiText.T("tip_undo")), Styles.Button))
            {
                Defer(EditService.Undo);
            }
            GUI.enabled = enabledBefore;
            GUILayout.EndHorizontal();
        }

        private static string Check(bool on) => on ? "[x] " : "[  ] ";

        /// <summary>
        /// Navigation buttons, then one button per listed mod. Mods[i] and Labels[i] come from the
        /// same Listing, so their indexes line up.
        /// </summary>
        private void DrawSidebar(float width, float height)
        {
            GUILayout.BeginVertical(Styles.Sidebar, GUILayout.Width(width), GUILayout.Height(height));
            NavButton(ViewHome, UiText.T("nav_home"), UiText.T("tip_nav_home"));
            NavButton(ViewPinned, UiText.T("nav_pinned", _listing.Pinned.Count), UiText.T("tip_nav_pinned"));
            NavButton(ViewChanged, UiText.T("nav_changed", _changedCount), UiText.T("tip_nav_changed"));
            if (SyncClient.Mode == SessionMode.ClientSynced)
            {
                // The news view is offered only to synced clients, and it is highlighted while
                // there is news.
                NavButton(ViewNews, UiText.T("nav_news", _newsCount), UiText.T("tip_nav_news"), _newsCount > 0);
            }

            GUILayout.Space(6);

            Listing l = _listing;
            GUILayout.Label(UiText.T("mods_count", l.Mods.Count), Styles.Subtitle);
            _modScroll = GUILayout.BeginScrollView(_modScroll);
            for (int i = 0; i < l.Mods.Count; i++)
            {
                ModInfo mod = l.Mods[i];
                // The mod is drawn as selected only when it is the current view and no search is
                // active, because a search replaces the view.
                GUIStyle style = mod.Guid == _view && _search.Length == 0
                    ? Styles.ModButtonSelected
                    : Styles.ModButton;
                if (GUILayout.Button(l.Labels[i], style))
                {
                    // The Guid is copied into a local, so the deferred closure navigates to this
                    // mod and not to the loop's last value.
                    string guid = mod.Guid;
                    Defer(() => Navigate(guid));
                }
            }
            // The devcommands hint takes precedence. The "nothing released" text is shown only to
            // a non-admin synced client with an empty list.
            if (SyncClient.AdminWaitingDevcommands
                && (SyncClient.Mode == SessionMode.Host || SyncClient.Mode == SessionMode.ClientSynced))
            {
                GUILayout.Label(UiText.T("sidebar_admin_hint"), Styles.Desc);
            }
            else if (SyncClient.Mode == SessionMode.ClientSynced && !SyncClient.ActsAsAdmin && l.Mods.Count == 0)
            {
                GUILayout.Label(UiText.T("sidebar_nothing_released"), Styles.Desc);
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        private void NavButton(string view, string label, string tip, bool highlight = false)
        {
            bool selected = _view == view && _search.Length == 0;
            GUIStyle style = selected ? Styles.NavButtonSelected : highlight ? Styles.ButtonAccent : Styles.NavButton;
            if (GUILayout.Button(new GUIContent(label, tip), style))
            {
                Defer(() => Navigate(view));
            }
        }

        /// <summary>
        /// Null for special views, and also for a mod that has no Listed entries under the current
        /// filters.
        /// </summary>
        private ModInfo CurrentMod()
        {
            return IsSpecial(_view)
                ? null
                : ConfigCatalog.GetMods().FirstOrDefault(m => m.Guid == _view && m.Entries.Any(Listed));
        }
        /// <summary>
        /// First stage of the filter chain: the entry is browsable and not hidden for this user.
        /// Listed adds the show-hidden filter, and Visible adds the advanced and only-modified
        /// filters.
        /// </summary>
        private static bool Shown(EntryInfo e) => e.Browsable && !SyncClient.HiddenForMe(e);

        private bool Listed(EntryInfo e) => Shown(e) && (_showHidden || !SyncClient.IsHidden(e));

        private bool Visible(EntryInfo e)
        {
            if (!Listed(e))
            {
                return false;
            }
            if (e.Advanced && !_showAdvanced)
            {
                return false;
            }
            if (_onlyModified && e.IsDefault)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Case-insensitive substring match over name, key, section, mod name, description, cached
        /// translation and admin note. Null or empty fields never match.
        /// </summary>
        private bool MatchesSearch(EntryInfo e)
        {
            string q = _search;
            bool Has(string s) => !string.IsNullOrEmpty(s) && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            return Has(e.DisplayName) || Has(e.Key) || Has(Sec(e)) || Has(e.ModName)
                   || Has(e.Description) || Has(TranslationService.CachedTranslation(e))
                   || Has(SyncClient.MetaOf(e)?.Note);
        }

        /// <summary>
        /// Pinned entries in pin order. Ids no longer in the catalog or not Listed are skipped but
        /// stay in the saved pin set.
        /// </summary>
        private List<EntryInfo> PinnedEntries()
        {
            var list = new List<EntryInfo>();
            foreach (string id in _state.Pinned)
            {
                if (ConfigCatalog.TryGet(id, out EntryInfo e) && Listed(e))
                {
                    list.Add(e);
                }
            }
            return list;
        }

        private bool IsPinned(EntryInfo e) => _state.Pinned.Contains(e.Id);

        private void TogglePin(EntryInfo e)
        {
            // Remove returns false when the id was not pinned, in which case it is added. One call
            // therefore flips the pin.
            if (!_state.Pinned.Remove(e.Id))
            {
                _state.Pinned.Add(e.Id);
            }
            MarkState();
            // Bumping the data version rebuilds _listing.Pinned, which the sidebar count and
            // pinned view read.
            BumpData();
        }

        /// <summary>
        /// Banners and the draft bar go above the content, then the content for the search or the
        /// current view.
        /// </summary>
        private void DrawMain(float width, float height)
        {
            GUILayout.BeginVertical(GUILayout.Width(width), GUILayout.Height(height));

            DrawConnectionBanner();
            DrawPendingBanners();
            DrawDraftBar();
            if (_showErrors)
            {
                DrawErrorLog();
            }

            if (_search.Length > 0)
            {
                DrawGroupedList(_main, width);
                GUILayout.EndVertical();
                return;
            }

            switch (_view)
            {
                case ViewHome:
                    DrawHome(width);
                    break;
                case ViewPinned:
                case ViewChanged:
                    DrawGroupedList(_main, width);
                    break;
                case ViewNews:
                    DrawNewsView(width);
                    break;
                default:
                    DrawModView(width);
                    break;
            }

            GUILayout.EndVertical();
        }
        /// <summary>
        /// Draws a mod page from _main. When the mod has no listed entries, a Repaint-only deferred
        /// check sends the user home. Queuing only in Repaint adds one check per frame, and the
        /// check is repeated when it runs because the state may have changed.
        /// </summary>
        private void DrawModView(float width)
        {
            MainView view = _main;
            ModInfo mod = view.Mod;
            if (mod == null)
            {
                GUILayout.Label(UiText.T("no_configs"), Styles.Subtitle);
                if (Event.current.type == EventType.Repaint)
                {
                    Defer(() =>
                    {
                        if (CurrentMod() == null && !IsSpecial(_view))
                        {
                            Navigate(ViewHome);
                        }
                    });
                }
                return;
            }
            DrawModHeader(view);

            List<SectionView> sections = view.Sections;
            if (sections.Count == 0)
            {
                GUILayout.Label(_onlyModified ? UiText.T("no_modified") : UiText.T("no_configs"), Styles.Subtitle);
                return;
            }

            // More than TabsThreshold (6) sections switch the page to tabs, showing one section at
            // a time. The active tab comes from the saved per-mod choice and falls back to the
            // first section when the saved one no longer exists.
            bool tabs = sections.Count > TabsThreshold;
            List<string> names = view.Names;
            string active = _state.Sections.TryGetValue(mod.Guid, out string s) ? s : names[0];
            if (!names.Contains(active))
            {
                active = names[0];
            }

            if (tabs)
            {
                DrawSectionTabs(mod, view, active);
            }

            // The active tab is part of the cull key, so switching tabs starts from fresh card
            // measurements.
            BeginCull(view.CullKey + (tabs ? "|tab:" + active : ""));
            _mainScroll = GUILayout.BeginScrollView(_mainScroll);
            foreach (SectionView section in sections)
            {
                if (tabs && section.Key != active)
                {
                    continue;
                }

                // Collapsible headers appear only for untabbed pages with several sections. A
                // single section or a tab shows a plain title row with the same section buttons.
                if (!tabs && sections.Count > 1)
                {
                    if (!DrawSectionHeader(mod, section))
                    {
                        continue;
                    }
                }
                else
                {
                    DrawSectionActions(mod, section);
                }

                foreach (EntryInfo e in section.Entries)
                {
                    DrawEntryCulled(e, width - 40);
                }
                GUILayout.Space(6);
            }
            GUILayout.EndScrollView();
            EndCull();
        }
        /// <summary>
        /// Call before the scroll view. On Layout it resets the card measurements when the list
        /// changed, clears the plan, decides whether culling is off, and sets the limit to scroll +
        /// view height + max(400, 0.75 × view height). For example, scroll 1200 with a 600-unit
        /// view gives 1200 + 600 + 450 = 2250.
        /// </summary>
        private void BeginCull(string viewKey)
        {
            if (Event.current.type == EventType.Layout)
            {
                if (!string.Equals(viewKey, _cullView, StringComparison.Ordinal))
                {
                    _cullView = viewKey;
                    _cardRects.Clear();
                }
                _cullPlan.Clear();
                string focus = GUI.GetNameOfFocusedControl();
                _cullOff = _noteEditId != null || _captureId != null
                    || _expandedChoice != null || _expandedColor != null
                    || (!string.IsNullOrEmpty(focus) && focus.StartsWith("uscm_", StringComparison.Ordinal)
                        && focus != "uscm_search");
                _cullLimit = _mainScroll.y + _mainViewH + Mathf.Max(400f, _mainViewH * 0.75f);
            }
            // The replay index and stop flag reset in every event pass, so each pass walks the
            // plan from its start.
            _cullIndex = 0;
            _cullStop = false;
        }

        /// <summary>
        /// After EndScrollView the last layout rect is the scroll view itself. Its height, measured
        /// in Repaint, sizes the next cull limit, and heights of 50 or less are ignored.
        /// </summary>
        private void EndCull()
        {
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            Rect last = GUILayoutUtility.GetLastRect();
            if (last.height > 50f)
            {
                _mainViewH = last.height;
            }
        }

        /// <summary>
        /// Draws a card or a spacer of the card's height. During Layout, the first card whose
        /// previously measured y lies past the limit stops drawing for it and every card after it.
        /// Cards never measured are always drawn. Other passes replay the Layout decision, and
        /// indexes past the plan are drawn.
        /// </summary>
        private void DrawEntryCulled(EntryInfo e, float width)
        {
            EventType et = Event.current.type;
            bool show;
            if (et == EventType.Layout)
            {
                if (!_cullOff && !_cullStop && _cardRects.TryGetValue(e.Id, out Rect prev) && prev.y > _cullLimit)
                {
                    _cullStop = true;
                }
                show = !_cullStop;
                _cullPlan.Add(show);
            }
            else
            {
                show = _cullIndex >= _cullPlan.Count || _cullPlan[_cullIndex];
            }
            _cullIndex++;

            if (show)
            {
                DrawEntry(e, width);
                if (et == EventType.Repaint)
                {
                    // Repaint records the real card rectangle, which later Layout passes compare
                    // against the limit.
                    _cardRects[e.Id] = GUILayoutUtility.GetLastRect();
                }
                return;
            }
            // A spacer keeps the card's last measured height, or 150 if unknown, plus 6 for the
            // gap. The spacer's own position is then stored with that height, so the scrollbar
            // length and the position of later cards stay stable.
            float h = _cardRects.TryGetValue(e.Id, out Rect r) && r.height > 1f ? r.height : CullEstimate;
            GUILayout.Space(h + 6f);
            if (et == EventType.Repaint)
            {
                Rect last = GUILayoutUtility.GetLastRect();
                _cardRects[e.Id] = new Rect(last.x, last.y, last.width, h);
            }
        }

        /// <summary>
        /// Title, then either the empty text or every group with its culled cards. Used by search,
        /// pinned, changed and news.
        /// </summary>
        private void DrawGroupedList(MainView view, float width)
        {
            GUILayout.Label(view.Title, Styles.Subtitle);
            if (view.Groups.Count == 0)
            {
                GUILayout.Space(10);
                GUILayout.Label(view.Empty, Styles.Desc);
                return;
            }
            BeginCull(view.CullKey);
            _mainScroll = GUILayout.BeginScrollView(_mainScroll);
            foreach (GroupView g in view.Groups)
            {
                GUILayout.Label(g.Header, Styles.Link);
                foreach (EntryInfo e in g.Entries)
                {
                    DrawEntryCulled(e, width - 40);
                }
                GUILayout.Space(6);
            }
            GUILayout.EndScrollView();
            EndCull();
        }

        private void DrawNewsView(float width)
        {
            if (_main.Count > 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(UiText.T("view_news_hint"), Styles.Meta);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(new GUIContent(UiText.T("mark_seen"), UiText.T("tip_mark_seen")),
                        Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
                {
                    // Counts are recomputed right after marking all seen, so the sidebar and home
                    // counters drop at once instead of at the next refresh.
                    Defer(() => { SyncClient.MarkAllSeen(); RecalcCounts(); });
                }
                GUILayout.EndHorizontal();
            }
            DrawGroupedList(_main, width);
        }

        private static string Sec(EntryInfo e) => e.SectionDisplay ?? e.Section;

        /// <summary>
        /// Higher Order first, then display name ignoring case.
        /// </summary>
        private static IEnumerable<EntryInfo> Sort(IEnumerable<EntryInfo> list)
            => list.OrderByDescending(e => e.Order).ThenBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Home page: stat tiles, news banner, up to 8 pinned cards, tips and shortcuts. It has no
        /// culling, because it draws at most 8 cards.
        /// </summary>
        private void DrawHome(float width)
        {
            _mainScroll = GUILayout.BeginScrollView(_mainScroll);
            GUILayout.Label(UiText.T("home_title"), Styles.Title);
            GUILayout.Label(HomeSituation(), Styles.Desc, GUILayout.MaxWidth(width - 40f));
            GUILayout.Space(10);
            List<ModInfo> mods = _listing.Mods;
            if (mods.Count == 0)
            {
                // With an empty listing, the text says whether mods exist but none are released in
                // a session, or no mods are present at all.
                bool released = ConfigCatalog.GetMods().Count > 0
                                && (SyncClient.Mode == SessionMode.ClientSynced
                                    || SyncClient.Mode == SessionMode.Host);
                GUILayout.Label(UiText.T(released
                    ? (SyncClient.AdminWaitingDevcommands ? "home_nothing_released_admin" : "home_nothing_released")
                    : "home_no_mods"), Styles.Desc, GUILayout.MaxWidth(width - 40f));
                GUILayout.EndScrollView();
                return;
            }

            int pinnedCount = _listing.Pinned.Count;
            int pending = _pendingRelog.Count + _pendingRestart.Count;

            GUILayout.BeginHorizontal();
            Stat(mods.Count, UiText.T("home_stat_mods"), UiText.T("tip_home_stat_mods"), null);
            Stat(_listing.TotalListed, UiText.T("home_stat_configs"), UiText.T("tip_home_stat_configs"), null);
            Stat(_changedCount, UiText.T("home_stat_changed"), UiText.T("tip_nav_changed"), ViewChanged);
            Stat(pinnedCount, UiText.T("home_stat_pinned"), UiText.T("tip_nav_pinned"), ViewPinned);
            if (SyncClient.Mode == SessionMode.ClientSynced)
            {
                Stat(_newsCount, UiText.T("home_stat_news"), UiText.T("tip_nav_news"), ViewNews);
            }
            // The pending tile is shown only when ZNet.instance exists, which is the same
            // condition DrawPendingBanners uses for its banner.
            if (ZNet.instance != null)
            {
                Stat(pending, UiText.T("home_stat_pending"), UiText.T("tip_home_stat_pending"), null);
            }

            if (_drafts.Count > 0)
            {
                Stat(_drafts.Count, UiText.T("home_stat_drafts"), UiText.T("tip_draft_mode"), null);
            }

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Space(10);

            if (_newsCount > 0)
            {
                GUILayout.BeginHorizontal(Styles.BannerInfo);
                GUILayout.Label(UiText.T("home_news", _newsCount), Styles.EntryTitle);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(UiText.T("home_news_open"), Styles.ButtonAccent, GUILayout.ExpandWidth(false)))
                {
                    Defer(() => Navigate(ViewNews));
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(8);
            }

            List<EntryInfo> pinned = _listing.Pinned;
            if (pinned.Count > 0)
            {
                GUILayout.Label(UiText.T("home_pinned_title"), Styles.EntryTitle);
                // Only the first 8 pinned entries are drawn here. The rest are reached through the
                // "more" button, which opens the pinned view.
                foreach (EntryInfo e in pinned.Take(8))
                {
                    DrawEntry(e, width - 40);
                }
                if (pinned.Count > 8 && GUILayout.Button(UiText.T("home_pinned_more", pinned.Count - 8),
                        Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
                {
                    Defer(() => Navigate(ViewPinned));
                }
                GUILayout.Space(8);
            }

            GUILayout.BeginVertical(Styles.Sidebar);
            GUILayout.Label(UiText.T("home_tips_title"), Styles.EntryTitle);
            foreach (string key in new[] { "home_tip_pick", "home_tip_badges", "home_tip_pin", "home_tip_draft" })
            {
                GUILayout.Label("•  " + UiText.T(key), Styles.Desc, GUILayout.MaxWidth(width - 60f));
            }
            if (EditService.CanManageAccess)
            {
                foreach (string key in new[] { "home_tip_admin_lock", "home_tip_admin_note" })
                {
                    GUILayout.Label("•  " + UiText.T(key), Styles.Desc, GUILayout.MaxWidth(width - 60f));
                }
            }
            GUILayout.EndVertical();

            GUILayout.Space(8);
            GUILayout.BeginVertical(Styles.Sidebar);
            GUILayout.Label(UiText.T("home_shortcuts_title"), Styles.EntryTitle);
            GUILayout.Label(UiText.T("home_shortcuts", Plugin.PanelHotkey.Value.ToString()), Styles.Desc,
                GUILayout.MaxWidth(width - 60f));
            GUILayout.EndVertical();

            GUILayout.EndScrollView();
        }

        private string HomeSituation()
        {
            switch (SyncClient.Mode)
            {
                case SessionMode.Host:
                    return SyncClient.SoloHost ? UiText.T("home_mode_solo") : UiText.T("home_mode_host");
                case SessionMode.ClientWaiting:
                    return UiText.T("home_mode_waiting");
                case SessionMode.ClientSynced:
                    return SyncClient.ActsAsAdmin ? UiText.T("home_mode_admin") : UiText.T("home_mode_player");
                case SessionMode.ClientNoMod:
                    return SyncClient.ServerProtocolMismatch != 0
                        ? UiText.T("banner_protocol", SyncClient.ServerProtocolMismatch, Protocol.Version) + "\n" + ProtocolFix()
                        : UiText.T("home_mode_no_mod");
                default:
                    return UiText.T("home_mode_offline");
            }
        }

        /// <summary>
        /// A tile with the number on the first line and the label on the second. Tiles with a null
        /// view are still buttons but do nothing when clicked.
        /// </summary>
        private void Stat(int value, string label, string tip, string view)
        {
            var content = new GUIContent(value.ToString(CultureInfo.InvariantCulture) + "\n" + label, tip);
            if (GUILayout.Button(content, Styles.StatButton, GUILayout.Width(118), GUILayout.MinHeight(64))
                && view != null)
            {
                Defer(() => Navigate(view));
            }
        }

        /// <summary>
        /// Shown only when connected to a server without the mod, and never on home, where
        /// HomeSituation already gives the same message.
        /// </summary>
        private void DrawConnectionBanner()
        {
            if (SyncClient.Mode != SessionMode.ClientNoMod || _view == ViewHome)
            {
                return;
            }
            bool mismatch = SyncClient.ServerProtocolMismatch != 0;
            GUILayout.BeginHorizontal(mismatch ? Styles.BannerDanger : Styles.BannerInfo);
            string msg = mismatch
                ? UiText.T("banner_protocol", SyncClient.ServerProtocolMismatch, Protocol.Version)
                : UiText.T("banner_no_mod");
            GUILayout.Label(new GUIContent(msg, mismatch ? ProtocolFix() : UiText.T("banner_no_mod_fix")), Styles.Meta);
            GUILayout.EndHorizontal();
            GUILayout.Space(6);
        }
        /// <summary>
        /// Up to three banners. Mod version differences are shown on synced clients, pending relog
        /// or restart entries while in a world, and server-side pending changes for managers.
        /// </summary>
        private void DrawPendingBanners()
        {
            bool inWorld = ZNet.instance != null;
            bool onHost = SyncClient.Mode == SessionMode.Host && !SyncClient.SoloHost;

            List<(string, string, string)> diff = SyncClient.ModVersionMismatch;
            List<(string, string)> missing = SyncClient.ModsMissing;

            if (SyncClient.Mode == SessionMode.ClientSynced && (diff.Count > 0 || missing.Count > 0))
            {
                // The banner uses the danger style if any version differs, and the plain banner
                // when mods are only missing. Each detail list is capped at 40 lines.
                GUILayout.BeginVertical(diff.Count > 0 ? Styles.BannerDanger : Styles.Banner);
                GUILayout.BeginHorizontal();
                var parts = new List<string>();
                if (diff.Count > 0)
                {
                    parts.Add(UiText.T("mods_banner_version", diff.Count));
                }
                if (missing.Count > 0)
                {
                    parts.Add(UiText.T("mods_banner_missing", missing.Count));
                }
                GUILayout.Label(new GUIContent(string.Join("   ·   ", parts), UiText.T("tip_mods_banner")),
                    Styles.EntryTitle);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(_showModDiff ? UiText.T("hide_list") : UiText.T("show_list"), Styles.ButtonSmall,
                        GUILayout.ExpandWidth(false)))
                {
                    Defer(() => _showModDiff = !_showModDiff);
                }
                GUILayout.EndHorizontal();
                if (_showModDiff)
                {
                    foreach (var (key, theirs, mine) in diff.Take(40))
                    {
                        GUILayout.Label("•  " + UiText.T("mod_version_line", key, theirs, mine), Styles.Desc);
                    }
                    foreach (var (key, theirs) in missing.Take(40))
                    {
                        GUILayout.Label("•  " + UiText.T("mod_missing_line", key, theirs), Styles.Meta);
                    }
                    if (diff.Count > 0)
                    {
                        GUILayout.Label(UiText.T("tip_mods_banner"), Styles.Meta);
                    }
                    if (missing.Count > 0)
                    {
                        GUILayout.Label(UiText.T("tip_mods_missing"), Styles.Meta);
                    }
                }
                GUILayout.EndVertical();
                GUILayout.Space(6);
            }

            if (inWorld && (_pendingRelog.Count > 0 || _pendingRestart.Count > 0))
            {
                GUILayout.BeginVertical(Styles.Banner);
                GUILayout.BeginHorizontal();
                var parts = new List<string>();
                if (_pendingRelog.Count > 0)
                {
                    // On a non-solo host the relog wording becomes a world-reload wording, and the
                    // relog button becomes "leave world".
                    parts.Add(UiText.T(onHost ? "pending_reload_world" : "pending_relog", _pendingRelog.Count));
                }
                if (_pendingRestart.Count > 0)
                {
                    parts.Add(UiText.T("pending_restart_game", _pendingRestart.Count));
                }
                GUILayout.Label(string.Join("   ·   ", parts), Styles.EntryTitle);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(_showClientPending ? UiText.T("hide_list") : UiText.T("show_list"),
                        Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
                {
                    Defer(() => _showClientPending = !_showClientPending);
                }
                if (_pendingRelog.Count > 0 && GUILayout.Button(new GUIContent(
                        onHost ? UiText.T("leave_world") : UiText.T("relog_now"),
                        onHost ? UiText.T("tip_leave_world")
                            : (JoinTracker.CanReconnect && Plugin.AutoReconnect.Value)
                                ? UiText.T("tip_relog_now")
                                : UiText.T("tip_relog_manual")), Styles.ButtonAccent, GUILayout.ExpandWidth(false)))
                {
                    // The panel closes before the relog starts.
                    Defer(() => { Close(); JoinTracker.RelogNow(); });
                }
                // Recomputed in every event pass. The closure captures this list, so the click
                // adopts exactly the entries counted on the button.
                List<EntryInfo> adoptable = _pendingRestart.Where(SyncClient.CanAdopt).ToList();
                if (adoptable.Count > 0
                    && GUILayout.Button(new GUIContent(UiText.T("adopt_values", adoptable.Count),
                        UiText.T("tip_adopt_values")), Styles.Button, GUILayout.ExpandWidth(false)))
                {
                    Defer(() =>
                    {
                        Toast(UiText.T("msg_adopted", SyncClient.AdoptServerValues(adoptable)), false);
                    });
                }
                GUILayout.EndHorizontal();
                if (_showClientPending)
                {
                    foreach (EntryInfo e in _pendingRelog.Concat(_pendingRestart).Take(30))
                    {
                        // Entries hidden for this user are listed under a generic label instead of
                        // their names.
                        GUILayout.Label("•  " + (SyncClient.HiddenForMe(e) ? UiText.T("hidden_item")
                            : e.ModName + " › " + e.DisplayName) + "   (" + ApplyLabel(e.Apply) + ")", Styles.Meta);
                    }
                }
                GUILayout.EndVertical();
                GUILayout.Space(6);
            }

            if (_serverPending.Count > 0)
            {
                GUILayout.BeginVertical(Styles.BannerDanger);
                GUILayout.BeginHorizontal();
                GUILayout.Label(new GUIContent(UiText.T(
                    onHost ? "server_pending_host" : "server_pending", _serverPending.Count),
                    UiText.T("tip_server_pending")), Styles.EntryTitle);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(_showServerPending ? UiText.T("hide_list") : UiText.T("show_list"),
                        Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
                {
                    Defer(() => _showServerPending = !_showServerPending);
                }
                GUILayout.EndHorizontal();
                if (_showServerPending)
                {
                    foreach ((string _, string line, ApplyMode _) in _serverPending.Take(30))
                    {
                        GUILayout.Label("•  " + line, Styles.Meta);
                    }
                }
                GUILayout.EndVertical();
                GUILayout.Space(6);
            }
        }

        /// <summary>
        /// Newest errors first, each with its clock time.
        /// </summary>
        private void DrawErrorLog()
        {
            GUILayout.BeginVertical(Styles.BannerDanger);
            GUILayout.BeginHorizontal();
            GUILayout.Label(UiText.T("errors_title"), Styles.EntryTitle);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(UiText.T("errors_clear"), Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
            {
                Defer(() => { _errorLog.Clear(); _showErrors = false; });
            }
            if (GUILayout.Button(UiText.T("hide_list"), Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
            {
                Defer(() => _showErrors = false);
            }
            GUILayout.EndHorizontal();
            for (int i = _errorLog.Count - 1; i >= 0; i--)
            {
                GUILayout.Label(TimeText.Clock(_errorLog[i].Item1) + "   " + _errorLog[i].Item2, Styles.Meta);
            }
            GUILayout.Label(UiText.T("errors_log_hint"), Styles.Meta);
            GUILayout.EndVertical();
            GUILayout.Space(6);
        }

        /// <summary>
        /// Builds the change summary and copies its text to the system clipboard. If there are no
        /// changes it shows a toast and copies nothing. Truncated and hidden-skipped counts are
        /// added to the confirmation toast.
        /// </summary>
        private void CopyChanges()
        {
            ChangeSummary.Result res = ChangeSummary.Build();
            if (res.Count == 0)
            {
                Toast(UiText.T("msg_nothing_changed"), false);
                return;
            }

            GUIUtility.systemCopyBuffer = res.Text;
            string msg = res.Truncated
                ? UiText.T("msg_copied_truncated", res.Count, "BepInEx/config/Ultimate_SCM/changes_summary.txt")
                : UiText.T("msg_copied", res.Count);
            if (res.HiddenSkipped > 0)
            {
                msg += " · " + UiText.T("msg_hidden_skipped", res.HiddenSkipped);
            }
            Toast(msg, false);
        }

        private static string ApplyLabel(ApplyMode m)
        {
            switch (m)
            {
                case ApplyMode.Live:
                    return UiText.T("apply_live");
                case ApplyMode.Relog:
                    return UiText.T("apply_relog");
                case ApplyMode.RestartGame:
                    return UiText.T("apply_restart");
                default:
                    return UiText.T("apply_unknown");
            }
        }

        /// <summary>
        /// The value a card shows: a staged draft wins over the live value.
        /// </summary>
        private string ValueOf(EntryInfo e)
            => _drafts.TryGetValue(e.Id, out string v) ? v : LiveValue(e);

        /// <summary>
        /// For entries whose edits go to the server, the server's value is used when known,
        /// otherwise the local CurrentValue.
        /// </summary>
        private static string LiveValue(EntryInfo e)
            => EditService.GoesToServer(e) ? SyncClient.ServerValueOf(e) ?? e.CurrentValue : e.CurrentValue;

        /// <summary>
        /// Null counts as empty, and surrounding whitespace is ignored, so " 5 " and "5" are equal.
        /// Every draft, buffer and default comparison in the panel goes through this.
        /// </summary>
        private static bool SameValue(string a, string b)
            => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.Ordinal);
        /// <summary>
        /// Every edit is deferred to Tick. In draft mode it is staged. Otherwise any draft for the
        /// entry is dropped first, so the live set is not later overwritten by a stale draft.
        /// </summary>
        private void Change(EntryInfo e, string value)
        {
            if (_state.DraftMode)
            {
                Defer(() => AddDraft(e, value));
                return;
            }
            Defer(() =>
            {
                _drafts.Remove(e.Id);
                EditService.Set(e, value);
            });
        }

        /// <summary>
        /// Stages a validated, normalised value. A value equal to the live one removes the draft
        /// instead. Returns false, with an error toast, when the entry is not editable or the value
        /// fails validation.
        /// </summary>
        private bool AddDraft(EntryInfo e, string value)
        {
            if (!EditService.CanEdit(e))
            {
                Toast(UiText.T("msg_denied_locked", e.DisplayName), true, key: "msg_denied_locked");
                return false;
            }
            if (!EditService.Validate(e, value, out string newValue, out string error))
            {
                Toast(e.DisplayName + ": " + error, true);
                return false;
            }
            if (SameValue(newValue, LiveValue(e)))
            {
                _drafts.Remove(e.Id);
            }
            else
            {
                _drafts[e.Id] = newValue;
            }
            return true;
        }

        /// <summary>
        /// Drops drafts whose entry vanished or whose value the live value now equals. Drafts for
        /// entries that are no longer editable are also dropped, and counted into one error toast.
        /// </summary>
        private void PruneDrafts()
        {
            if (_drafts.Count == 0)
            {
                return;
            }
            int lost = 0;
            // Iterates over a copy of the keys, because the dictionary is modified inside the
            // loop.
            foreach (string id in _drafts.Keys.ToList())
            {
                if (!ConfigCatalog.TryGet(id, out EntryInfo e) || SameValue(LiveValue(e), _drafts[id]))
                {
                    _drafts.Remove(id);
                }
                else if (!EditService.CanEdit(e))
                {
                    _drafts.Remove(id);
                    lost++;
                }
            }
            if (lost > 0)
            {
                Toast(UiText.T("msg_draft_lost", lost), true);
            }
        }

        /// <summary>
        /// Drops editor buffers whose entry vanished or whose text equals the value the card shows,
        /// leaving only real unapplied edits.
        /// </summary>
        private void PruneBuffers()
        {
            if (_buffers.Count == 0)
            {
                return;
            }
            foreach (string id in _buffers.Keys.ToList())
            {
                if (!ConfigCatalog.TryGet(id, out EntryInfo e) || SameValue(_buffers[id], ValueOf(e)))
                {
                    _buffers.Remove(id);
                }
            }
        }

        /// <summary>
        /// Prunes first, then sends every remaining draft in one SetMany call. Drafts are removed
        /// only when SetMany reports success, so a refused batch stays staged.
        /// </summary>
        private void ApplyDrafts()
        {
            PruneDrafts();
            var batch = new List<KeyValuePair<EntryInfo, string>>();
            foreach (KeyValuePair<string, string> item in _drafts)
            {
                if (ConfigCatalog.TryGet(item.Key, out EntryInfo e))
                {
                    batch.Add(new KeyValuePair<EntryInfo, string>(e, item.Value));
                }
            }
            if (batch.Count == 0)
            {
                _drafts.Clear();
                return;
            }
            if (EditService.SetMany(batch))
            {
                foreach (KeyValuePair<EntryInfo, string> item in batch)
                {
                    _drafts.Remove(item.Key.Id);
                }
                _showDraftList = false;
            }
        }

        /// <summary>
        /// Shown only while drafts exist. It gives the draft count, how many drafts affect other
        /// players, a list capped at 40, discard (two-click) and apply.
        /// </summary>
        private void DrawDraftBar()
        {
            if (_drafts.Count == 0)
            {
                return;
            }

            GUILayout.BeginVertical(Styles.BannerDraft);
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(UiText.T("draft_bar", _drafts.Count),
                UiText.T("tip_draft_mode")), Styles.EntryTitle);

            int affectingOthers = _drafts.Keys.Count(id =>
                ConfigCatalog.TryGet(id, out EntryInfo e) && EditService.AffectsOthers(e));
            if (affectingOthers > 0)
            {
                GUILayout.Label(UiText.T("draft_server_hint", affectingOthers), Styles.Meta,
                    GUILayout.ExpandWidth(false));
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(_showDraftList ? UiText.T("hide_list") : UiText.T("show_list"),
                    Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
            {
                Defer(() => _showDraftList = !_showDraftList);
            }
            if (ConfirmButton("draft_discard", UiText.T("draft_discard"), UiText.T("confirm"),
                    UiText.T("tip_draft_discard")))
            {
                Defer(() => { _drafts.Clear(); _showDraftList = false; });
            }
            if (GUILayout.Button(new GUIContent(UiText.T("draft_apply", _drafts.Count),
                    UiText.T("tip_draft_apply")), Styles.ButtonAccent, GUILayout.ExpandWidth(false)))
            {
                Defer(ApplyDrafts);
            }
            GUILayout.EndHorizontal();

            if (_showDraftList)
            {
                // Works on a snapshot list, so a removal queued from this loop cannot disturb the
                // enumeration.
                foreach (KeyValuePair<string, string> item in _drafts.Take(40).ToList())
                {
                    if (!ConfigCatalog.TryGet(item.Key, out EntryInfo e))
                    {
                        continue;
                    }
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("•  " + e.ModName + " › " + e.DisplayName + ":  "
                                    + Shorten(e.CurrentValue, 30) + "  →  " + Shorten(item.Value, 30), Styles.Meta);
                    GUILayout.FlexibleSpace();
                    string captured = item.Key;
                    if (GUILayout.Button(new GUIContent("x", UiText.T("tip_draft_remove")), Styles.ButtonSmall,
                            GUILayout.Width(HeaderControlH)))
                    {
                        Defer(() => _drafts.Remove(captured));
                    }
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndVertical();
            GUILayout.Space(6);
        }

        /// <summary>
        /// Without draft mode, the whole list goes to EditService.ResetToDefault. In draft mode,
        /// each editable entry not already at its default is drafted back to default, and a toast
        /// reports how many were drafted.
        /// </summary>
        private void ResetEntries(List<EntryInfo> list)
        {
            if (!_state.DraftMode)
            {
                EditService.ResetToDefault(list);
                return;
            }
            int count = 0;
            foreach (EntryInfo e in list)
            {
                if (EditService.CanEdit(e) && !SameValue(ValueOf(e), e.DefaultValue) && AddDraft(e, e.DefaultValue))
                {
                    count++;
                }
            }
            Toast(count > 0 ? UiText.T("msg_drafted", count) : UiText.T("msg_nothing_to_reset"), false);
        }

        /// <summary>
        /// Mod title, notes on server-only, external-sync and own-mod status, and the mod-wide
        /// buttons. For managers it adds mod visibility controls and the unlock-suggested action.
        /// </summary>
        private void DrawModHeader(MainView view)
        {
            ModInfo mod = view.Mod;
            GUILayout.BeginVertical(Styles.Sidebar);
            GUILayout.BeginHorizontal();
            GUILayout.Label(mod.Name, Styles.Title, GUILayout.ExpandWidth(false));
            GUILayout.Label("v" + mod.Version + "   " + mod.Guid, Styles.Subtitle);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            if (mod.OnlyOnServer)
            {
                GUILayout.Label(UiText.T("mod_only_on_server"), Styles.Meta);
            }

            if (mod.ExternalSync != null)
            {
                GUILayout.Label(view.ModMirrored ? UiText.T("mod_mirrored", mod.ExternalSync)
                    : UiText.T("mod_external_sync", mod.ExternalSync), Styles.Meta);
            }

            if (mod.Guid == Plugin.PluginGuid)
            {
                GUILayout.Label(UiText.T("mod_own"), Styles.Meta);
            }

            List<EntryInfo> all = view.Shown;
            GUILayout.BeginHorizontal();
            if (view.ModTranslatable)
            {
                if (GUILayout.Button(new GUIContent(UiText.T("tr_all"),
                        UiText.T("tip_tr_all", GameLanguage.Native(TranslationService.TargetName))),
                        Styles.ButtonSmall))
                {
                    Defer(() => TranslationService.TranslateMany(all));
                }
                if (GUILayout.Button(UiText.T("tr_show_original_all"), Styles.ButtonSmall))
                {
                    Defer(() => TranslationService.ShowOriginalMany(all));
                }
            }
            if (ConfirmButton("reset_mod_" + mod.Guid, UiText.T("reset_mod"), UiText.T("confirm"),
                    UiText.T("tip_reset_mod")))
            {
                Defer(() => ResetEntries(all));
            }
            DrawModFileButtons(view);
            if (mod.Guid == Plugin.PluginGuid && GUILayout.Button(new GUIContent(UiText.T("tr_test"), UiText.T("tip_tr_test")),
                    Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
            {
                Defer(TranslationService.TestServices);
            }

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            if (ShowAccessControls(mod))
            {
                string target = mod.Guid;
                AccessPolicy pol = SyncClient.Policy;
                bool unlocked = pol.UnlockedMods.Contains(target);
                bool shown = pol.ShownMods.Contains(target);
                // The mod's visibility state: unlocked means Edit, shown means View, and neither
                // means Hidden. The mixed hint appears when entries differ from it.
                Vis state = unlocked ? Vis.Edit : shown ? Vis.View : Vis.Hidden;
                string hint = view.VisMixed ? UiText.T("vis_mixed") : null;
                GUILayout.BeginHorizontal();
                DrawVisibility(target, isMod: true, state,
                    canHide: true, canView: true, canEdit: true, hint);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                List<EntryInfo> suggested = view.Suggested;
                // Hidden once the whole mod is unlocked. Clicking sets each suggested entry (isMod
                // false) to Edit in one call.
                if (suggested.Count > 0 && !unlocked)
                {
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(new GUIContent(UiText.T("unlock_suggested", suggested.Count),
                            UiText.T("tip_unlock_suggested")), Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
                    {
                        Defer(() => EditService.SetVisibility(suggested
                            .Select(e => (e.Id, false, (int)Vis.Edit)).ToList()));
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndVertical();
            GUILayout.Space(6);
        }

        /// <summary>
        /// Passed to EditService.SetVisibility as an int: Hidden 0, View 1, Edit 2.
        /// </summary>
        private enum Vis { Hidden, View, Edit }

        private void DrawVisibility(string target, bool isMod, Vis current,
            bool canHide, bool canView, bool canEdit, string hint)
        {
            MiddleLabel(UiText.T("vis_label"), Styles.Meta);
            VisButton(target, isMod, Vis.Hidden, current, canHide, "vis_hidden", "tip_vis_hidden");
            VisButton(target, isMod, Vis.View, current, canView, "vis_view", "tip_vis_view");
            VisButton(target, isMod, Vis.Edit, current, canEdit, "vis_edit", "tip_vis_edit");
            if (!string.IsNullOrEmpty(hint))
            {
                MiddleLabel(hint, Styles.Meta);
            }
        }

        /// <summary>
        /// A toggle button for one visibility state. Clicking the state that is already current
        /// does nothing.
        /// </summary>
        private void VisButton(string target, bool isMod, Vis state, Vis current, bool enabled,
            string label, string tip)
        {
            bool enabledBefore = GUI.enabled;
            GUI.enabled = enabledBefore && enabled;
            bool on = state == current;
            if (GUILayout.Button(new GUIContent(UiText.T(label), UiText.T(tip)), on ? Styles.ToggleOn : Styles.ToggleOff,
                    GUILayout.ExpandWidth(false)) && !on)
            {
                Defer(() => EditService.SetVisibility(new List<(string, bool, int)> { (target, isMod, (int)state) }));
            }
            GUI.enabled = enabledBefore;
        }

        private void DrawEntryVisibility(EntryInfo e)
        {
            if (!CanManageVisibility(e))
            {
                return;
            }
            // Unlocked means Edit. Otherwise the entry is Hidden or View depending on
            // SyncClient.IsHidden.
            Vis state = !SyncClient.Policy.IsUnlocked(e)
                ? (SyncClient.IsHidden(e) ? Vis.Hidden : Vis.View)
                : Vis.Edit;
            GUILayout.BeginHorizontal();
            DrawVisibility(e.Id, false, state, true, true, true, null);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The order of checks matters. The panel's own config is always manageable, before the
        /// exclusion and server-knowledge checks could refuse it. Entries the host lacks locally,
        /// excluded mods, and local entries the server does not know are refused.
        /// </summary>
        private static bool CanManageVisibility(EntryInfo e)
        {
            if (!EditService.CanManageAccess)
            {
                return false;
            }
            if (e.IsOwnConfig)
            {
                return true;
            }
            if (e.Local == null && SyncClient.Mode == SessionMode.Host)
            {
                return false;
            }
            if (Plugin.IsExcluded(e.ModGuid))
            {
                return false;
            }
            if (SyncClient.Mode == SessionMode.ClientSynced && e.Local != null
                && !SyncClient.ServerKnows(e))
            {
                return false;
            }
            return true;
        }

        private static bool ShowAccessControls(ModInfo mod)
            => EditService.CanManageAccess && (mod.Guid == Plugin.PluginGuid || !Plugin.IsExcluded(mod.Guid));

        /// <summary>
        /// A selection grid of up to 5 columns. A new choice is saved per mod and resets scroll
        /// through a deferred action, so the switch takes effect next frame.
        /// </summary>
        private void DrawSectionTabs(ModInfo mod, MainView view, string active)
        {
            List<string> names = view.Names;
            int cur = Mathf.Max(0, names.IndexOf(active));
            int cols = Mathf.Clamp(names.Count, 1, 5);
            int next = GUILayout.SelectionGrid(cur, view.TabLabels, cols, Styles.ButtonSmall);
            if (next != cur)
            {
                string guid = mod.Guid;
                string name = names[next];
                Defer(() =>
                {
                    _state.Sections[guid] = name;
                    _mainScroll = Vector2.zero;
                    MarkState();
                });
            }
            GUILayout.Space(6);
        }

        /// <summary>
        /// A header button that toggles the collapse key in the saved set, plus the section
        /// buttons. It returns the collapsed state as it was when drawn, because the toggle itself
        /// is deferred.
        /// </summary>
        private bool DrawSectionHeader(ModInfo mod, SectionView section)
        {
            string key = section.CollapseKey;
            bool collapsed = _state.Collapsed.Contains(key);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(collapsed ? section.LabelCollapsed : section.LabelExpanded, Styles.SectionHeader))
            {
                Defer(() =>
                {
                    if (!_state.Collapsed.Remove(key))
                    {
                        _state.Collapsed.Add(key);
                    }
                    MarkState();
                    // Card heights below this header change on a collapse, so all measurements are
                    // discarded.
                    _cardRects.Clear();
                });
            }
            DrawSectionButtons(mod, section);
            GUILayout.EndHorizontal();
            return !collapsed;
        }

        private void DrawSectionActions(ModInfo mod, SectionView section)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(section.Display, Styles.EntryTitle);
            GUILayout.FlexibleSpace();
            DrawSectionButtons(mod, section);
            GUILayout.EndHorizontal();
        }

        private void DrawSectionButtons(ModInfo mod, SectionView section)
        {
            List<EntryInfo> list = section.Entries;
            if (section.Translatable)
            {
                // Captured at draw time, so the click acts on the state the button label showed.
                bool anyTranslated = section.AnyTranslated;
                if (GUILayout.Button(anyTranslated
                        ? UiText.T("tr_show_original")
                        : UiText.T("tr_section"), Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
                {
                    Defer(() =>
                    {
                        if (anyTranslated)
                        {
                            TranslationService.ShowOriginalMany(list);
                        }
                        else
                        {
                            TranslationService.TranslateMany(list);
                        }
                    });
                }
            }
            if (ConfirmButton(section.ResetKey, UiText.T("reset_section"), UiText.T("confirm"),
                    UiText.T("tip_reset_section")))
            {
                Defer(() => ResetEntries(list));
            }
        }

        /// <summary>
        /// Draws one entry card: title row with badges, editor row, then error, lock reason, choice
        /// grid, colour sliders, note, description, meta lines and visibility controls.
        /// _currentError is set for this card so the editors can style invalid input, and it is
        /// cleared at the end.
        /// </summary>
        private void DrawEntry(EntryInfo e, float width)
        {
            EditService.Access access = EditService.GetAccess(e);
            bool editable = access == EditService.Access.Editable;
            bool compact = Compact;

            _currentError = BufferError(e);
            bool hidden = SyncClient.IsHidden(e);
            Color prevColor = GUI.color;
            if (hidden)
            {
                // Hidden entries are drawn at 72% opacity. The previous colour is restored after
                // the card.
                GUI.color = new Color(1f, 1f, 1f, 0.72f);
            }
            GUILayout.BeginVertical(Styles.CardBox, GUILayout.MaxWidth(width));

            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent(e.DisplayName, e.Id), Styles.EntryTitle, GUILayout.ExpandWidth(false));
            // The raw key is shown only when it differs from the display name, the card is not
            // compact, and the entry is not the panel's own config.
            if (!compact && !e.IsOwnConfig && !string.Equals(e.DisplayName, e.Key, StringComparison.Ordinal))
            {
                GUILayout.Label(e.Key, Styles.Key, GUILayout.ExpandWidth(false));
            }
            GUILayout.FlexibleSpace();
            DrawBadges(e, access);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            bool outerEnabled = GUI.enabled;
            GUI.enabled = outerEnabled && editable;
            DrawEditor(e);

            bool instant = IsInstantEditor(e);
            // Instant editors (toggles, choices, flags, KeyCode choices, live custom drawers)
            // commit on click. Other editors write a buffer, and the Apply button is enabled only
            // when the buffer differs from the shown value and validates.
            if (!instant)
            {
                bool changed = _buffers.TryGetValue(e.Id, out string buffer) && !SameValue(buffer, ValueOf(e));
                GUI.enabled = outerEnabled && editable && changed && _currentError == null;
                string tip = _state.DraftMode
                    ? UiText.T("tip_to_draft")
                    : EditService.GoesToServer(e)
                        ? UiText.T("tip_apply_server")
                        : UiText.T("tip_apply_local");
                if (GUILayout.Button(new GUIContent(_state.DraftMode ? UiText.T("to_draft") : UiText.T("apply"), tip),
                        Styles.ButtonAccent, GUILayout.ExpandWidth(false)))
                {
                    // Called directly; ApplyBuffer validates now and defers the actual write
                    // itself.
                    ApplyBuffer(e);
                }
            }

            // Default is enabled only when the shown value differs from the default. The buffer is
            // dropped at once, so the field shows the new value after the deferred change.
            GUI.enabled = outerEnabled && editable && !SameValue(ValueOf(e), e.DefaultValue);
            if (GUILayout.Button(new GUIContent(UiText.T("default"),
                    UiText.T("tip_default", Shorten(e.DefaultValue, 60))), Styles.Button, GUILayout.ExpandWidth(false)))
            {
                _buffers.Remove(e.Id);
                Change(e, e.DefaultValue);
            }
            GUI.enabled = outerEnabled;

            GUILayout.FlexibleSpace();
            bool pinnedNow = IsPinned(e);
            if (GUILayout.Button(
                    new GUIContent(pinnedNow ? UiText.T("unpin") : UiText.T("pin"),
                        pinnedNow ? UiText.T("tip_unpin") : UiText.T("tip_pin")),
                    pinnedNow ? Styles.ButtonAccent : Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
            {
                Defer(() => TogglePin(e));
            }
            // The add or edit note button is hidden while this entry's note editor is open.
            if (EditService.CanNote(e) && _noteEditId != e.Id)
            {
                bool has = SyncClient.MetaOf(e)?.HasNote ?? false;
                if (GUILayout.Button(new GUIContent(has ? UiText.T("note_edit") : UiText.T("note_add"),
                        UiText.T("tip_note_add")), Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
                {
                    string id = e.Id;
                    string text = SyncClient.MetaOf(e)?.Note ?? "";
                    Defer(() => { _noteEditId = id; _noteBuffer = text; });
                }
            }
            GUILayout.EndHorizontal();

            if (_currentError != null)
            {
                GUILayout.Label(_currentError, Styles.InlineError);
            }

            if (!editable)
            {
                GUILayout.Label(LockReason(e, access), Styles.Reason);
            }

            if (_expandedChoice == e.Id && e.Choices != null)
            {
                GUI.enabled = outerEnabled && editable;
                string shown = ValueOf(e);
                // The current index is found ignoring case and is -1 when the value is not among
                // the choices. Picking closes the grid through a deferred action.
                int current = Array.FindIndex(e.Choices,
                    c => string.Equals(c, shown, StringComparison.OrdinalIgnoreCase));
                int next = GUILayout.SelectionGrid(current, e.Choices, 3, Styles.ButtonSmall);
                GUI.enabled = outerEnabled;
                if (next != current && next >= 0)
                {
                    string picked = e.Choices[next];
                    Defer(() => _expandedChoice = null);
                    Change(e, picked);
                }
            }

            if (_expandedColor == e.Id && ValueFormats.IsColor(e))
            {
                GUI.enabled = outerEnabled && editable;
                DrawColorSliders(e);
                GUI.enabled = outerEnabled;
            }

            DrawNote(e, width);

            if (!string.IsNullOrWhiteSpace(e.Description))
            {
                DrawDescription(e, width);
            }
            if (!compact)
            {
                GUILayout.Label(MetaLine(e), Styles.Meta);
                string change = ChangeLine(e);
                if (change != null)
                {
                    GUILayout.Label(change, Styles.Meta);
                }
            }

            DrawEntryVisibility(e);

            GUILayout.EndVertical();
            GUI.color = prevColor;
            _currentError = null;
        }

        /// <summary>
        /// Explains why an entry is not editable. Read-only and waiting have their own texts. Any
        /// other access gives not installed, devcommands needed, locked for players, or locked,
        /// tested in that order.
        /// </summary>
        private static string LockReason(EntryInfo e, EditService.Access access)
        {
            switch (access)
            {
                case EditService.Access.ReadOnlyByMod:
                    return UiText.T("reason_readonly");
                case EditService.Access.Waiting:
                    return UiText.T("reason_waiting");
                default:
                    if (e.Local == null)
                    {
                        return UiText.T("reason_not_installed");
                    }
                    if (SyncClient.AdminWaitingDevcommands)
                    {
                        return UiText.T("reason_need_devcommands");
                    }
                    if (SyncClient.Mode == SessionMode.ClientSynced)
                    {
                        return UiText.T("reason_locked_player");
                    }
                    return UiText.T("reason_locked");
            }
        }

        /// <summary>
        /// A "changed by" line. It is null without metadata, and for non-admins it is null unless
        /// the entry is server-only or server-imposed. Admins see the author, or a changed-outside
        /// text when there is none.
        /// </summary>
        private static string ChangeLine(EntryInfo e)
        {
            EntryMeta meta = SyncClient.MetaOf(e);
            if (meta == null || meta.ChangedAt <= 0)
            {
                return null;
            }
            bool admin = SyncClient.ActsAsAdmin && ((SyncClient.Mode == SessionMode.Host && !SyncClient.SoloHost)
                                                    || SyncClient.Mode == SessionMode.ClientSynced);
            if (!admin && e.Local != null && !SyncClient.IsServerImposed(e))
            {
                return null;
            }
            string time = TimeText.Both(meta.ChangedAt);
            if (!admin)
            {
                return UiText.T("changed_by_admin", time);
            }
            return string.IsNullOrEmpty(meta.ChangedBy)
                ? UiText.T("changed_outside", time)
                : UiText.T("changed_by", meta.ChangedBy, time);
        }
        /// <summary>
        /// Badges left to right: draft, news or changed-since, modified, hidden, apply mode,
        /// warning, read-only, then one sync badge chosen by session mode, and the client-side hint
        /// for managers.
        /// </summary>
        private void DrawBadges(EntryInfo e, EditService.Access access)
        {
            if (_drafts.TryGetValue(e.Id, out string drafted))
            {
                Badge(UiText.T("badge_draft"),
                    UiText.T("tip_badge_draft", Shorten(e.CurrentValue, 40), Shorten(drafted, 40)), Styles.Green);
            }
            if (SyncClient.IsNews(e))
            {
                string seen = SyncClient.SeenValue(e);
                string when = TimeText.Both(SyncClient.MetaOf(e)?.ChangedAt ?? 0);
                if (seen == null)
                {
                    Badge(UiText.T("badge_new"), UiText.T("tip_badge_new"), Styles.Accent);
                }
                else
                {
                    Badge(UiText.T("badge_changed_since"),
                        UiText.T("tip_badge_changed_since", Shorten(seen, 40), Shorten(e.CurrentValue, 40)) + (when.Length > 0 ? "\n" + when : ""), Styles.Accent);
                }
            }
            if (!e.IsDefault)
            {
                Badge(UiText.T("badge_modified"),
                    UiText.T("tip_badge_modified", Shorten(e.DefaultValue, 40)), Styles.Orange);
            }
            if (SyncClient.IsHidden(e) && !SyncClient.SoloHost)
            {
                Badge(UiText.T("badge_hidden"), UiText.T("tip_badge_hidden"), Styles.Purple);
            }
            DrawApplyBadge(e);
            if (e.HintWarning)
            {
                Badge(UiText.T("badge_warning"), UiText.T("tip_badge_warning"), Styles.Red);
            }
            if (e.ReadOnlyByMod)
            {
                Badge(UiText.T("badge_readonly"), UiText.T("tip_badge_readonly"), Styles.Muted);
            }
            string external = SyncClient.ExternalSyncOf(e);
            switch (SyncClient.Mode)
            {
                // Sync badges appear for a host only when other players can join. Own config,
                // external sync, locked and unlocked are tested in that order.
                case SessionMode.Host:
                    if (!SyncClient.SoloHost)
                    {
                        if (e.IsOwnConfig)
                        {
                            Badge(UiText.T("badge_local"), UiText.T("tip_badge_local"), Styles.Muted);
                        }
                        else if (external != null)
                        {
                            Badge(external, UiText.T("tip_badge_external", external), Styles.Blue);
                        }
                        else if (SyncClient.IsLockedOnServer(e))
                        {
                            Badge(UiText.T("badge_synced"), UiText.T("tip_badge_synced"), Styles.Blue);
                        }
                        else
                        {
                            Badge(UiText.T("badge_unlocked"), UiText.T("tip_badge_unlocked_host"), Styles.Green);
                        }
                    }
                    break;
                case SessionMode.ClientSynced:
                    if (e.IsOwnConfig)
                    {
                        Badge(UiText.T("badge_local"), UiText.T("tip_badge_local"), Styles.Muted);
                    }
                    else if (e.Local == null)
                    {
                        Badge(UiText.T("badge_server_only"), UiText.T("tip_badge_server_only"), Styles.Blue);
                    }
                    else if (!SyncClient.ServerKnows(e))
                    {
                        Badge(UiText.T("badge_yours"), UiText.T("tip_badge_yours"), Styles.Muted);
                    }
                    else if (external != null)
                    {
                        Badge(external, UiText.T("tip_badge_external", external), Styles.Blue);
                    }
                    else if (SyncClient.IsLockedOnServer(e))
                    {
                        Badge(UiText.T("badge_locked"),
                            SyncClient.ActsAsAdmin ? UiText.T("tip_badge_locked_admin")
                                : UiText.T("tip_badge_locked"), Styles.Red);
                    }
                    else
                    {
                        Badge(UiText.T("badge_unlocked"), UiText.T("tip_badge_unlocked"), Styles.Green);
                    }
                    break;
            }

            if (EditService.CanManageAccess && e.HintClientSide && SyncClient.IsLockedOnServer(e)
                && external == null && !e.IsOwnConfig)
            {
                Badge(UiText.T("badge_client_hint"), UiText.T("tip_badge_client_hint"), Styles.Muted);
            }
        }

        /// <summary>
        /// Installed entries use their local apply mode and evidence; others use the server's apply
        /// mode with a server evidence text.
        /// </summary>
        private static void DrawApplyBadge(EntryInfo e)
        {
            ApplyMode effective = e.Local != null ? e.Apply : e.ServerApply;
            string evidence = UiText.T(e.Local != null ? e.ApplyEvidence : "evidence_server", e.ApplyEvidenceArg);
            switch (effective)
            {
                case ApplyMode.Live:
                    Badge(UiText.T("apply_live"), UiText.T("tip_apply_live") + "\n" + evidence, Styles.Green);
                    break;
                case ApplyMode.Relog:
                    Badge(UiText.T("apply_relog"), UiText.T("tip_apply_relog") + "\n" + evidence, Styles.Orange);
                    break;
                case ApplyMode.RestartGame:
                    Badge(UiText.T("apply_restart"), UiText.T("tip_apply_restart") + "\n" + evidence, Styles.Purple);
                    break;
                default:
                    Badge("?", UiText.T("tip_apply_unknown") + "\n" + evidence, Styles.Muted);
                    break;
            }
            // Managers on a synced client also see a warning when the server side needs a relog or
            // restart.
            if (EditService.CanManageAccess && SyncClient.Mode == SessionMode.ClientSynced
                && (e.ServerApply == ApplyMode.Relog || e.ServerApply == ApplyMode.RestartGame))
            {
                Badge(UiText.T("badge_server_restart"), UiText.T("tip_badge_server_restart"), Styles.Red);
            }
        }
        private static void Badge(string text, string tip, Color color)
        {
            GUILayout.Label(new GUIContent(text, tip), Styles.BadgeColored(color), GUILayout.ExpandWidth(false));
        }

        /// <summary>
        /// One synthetic EntryInfo per note text, so TranslationService can translate notes the
        /// same way it translates descriptions. The id combines the text's hash and length, so the
        /// same text maps to the same entry. The whole cache is cleared once it exceeds 500 texts.
        /// </summary>
        private readonly Dictionary<string, EntryInfo> _noteEntries = new Dictionary<string, EntryInfo>();

        private EntryInfo NoteEntry(string text)
        {
            if (!_noteEntries.TryGetValue(text, out EntryInfo e))
            {
                if (_noteEntries.Count > 500)
                {
                    _noteEntries.Clear();
                }
                _noteEntries[text] = e = new EntryInfo
                {
                    Id = "uscm-note:" + text.GetHashCode().ToString("x8", CultureInfo.InvariantCulture)
                         + ":" + text.Length,
                    Description = text,
                    DisplayName = "",
                };
            }
            return e;
        }

        /// <summary>
        /// Note ids already sent to auto-translation, so each note is requested at most once.
        /// </summary>
        private readonly HashSet<string> _noteAutoTried = new HashSet<string>();
        /// <summary>
        /// Shows the note editor when this entry is being edited. Otherwise it shows the existing
        /// note with a translate toggle and a time stamp, plus the author for admins in multiplayer
        /// sessions.
        /// </summary>
        private void DrawNote(EntryInfo e, float width)
        {
            if (_noteEditId == e.Id)
            {
                DrawNoteEditor(e, width);
                return;
            }
            EntryMeta meta = SyncClient.MetaOf(e);
            if (meta == null || !meta.HasNote)
            {
                return;
            }

            EntryInfo ne = NoteEntry(meta.Note);
            if (Plugin.AutoTranslate.Value && _noteAutoTried.Add(ne.Id))
            {
                Defer(() => TranslationService.AutoTranslate(new[] { ne }));
            }
            GUILayout.BeginVertical(Styles.NoteBox, GUILayout.MaxWidth(width - 20));
            GUILayout.Label(UiText.T("note_label") + "  " + TranslationService.DisplayText(ne),
                Styles.NoteText, GUILayout.MaxWidth(width - 40));
            GUILayout.BeginHorizontal();
            if (TranslationService.HasAny(ne))
            {
                string label;
                switch (TranslationService.GetState(ne))
                {
                    case TranslationService.State.Translated: label = UiText.T("tr_show_original"); break;
                    case TranslationService.State.Loading:    label = UiText.T("tr_loading"); break;
                    case TranslationService.State.Failed:     label = UiText.T("tr_retry"); break;
                    default: label = UiText.T("tr_translate", GameLanguage.Native(TranslationService.TargetName)); break;
                }
                if (GUILayout.Button(label, Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
                {
                    Defer(() => TranslationService.Toggle(ne));
                }
            }
            bool showAuthor = SyncClient.ActsAsAdmin && ((SyncClient.Mode == SessionMode.Host && !SyncClient.SoloHost)
                                                         || SyncClient.Mode == SessionMode.ClientSynced);
            string when = TimeText.Both(meta.NoteAt);
            string stamp = showAuthor && !string.IsNullOrEmpty(meta.NoteBy)
                ? UiText.T("note_by", meta.NoteBy, when) : UiText.T("note_at", when);
            GUILayout.Label(stamp, Styles.Meta);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Edits the note in _noteBuffer, truncating input to EntryMetaStore.MaxNoteLength on every
        /// pass. Save captures the buffer at click time, and remove saves an empty note.
        /// </summary>
        private void DrawNoteEditor(EntryInfo e, float width)
        {
            GUILayout.BeginVertical(Styles.NoteBox, GUILayout.MaxWidth(width - 20));
            GUILayout.Label(UiText.T("note_editor_title"), Styles.EntryTitle);
            GUI.SetNextControlName("uscm_note");
            string next = GUILayout.TextArea(_noteBuffer ?? "", Styles.TextArea,
                GUILayout.MaxWidth(width - 40), GUILayout.MinHeight(52));
            if (next.Length > EntryMetaStore.MaxNoteLength)
            {
                next = next.Substring(0, EntryMetaStore.MaxNoteLength);
            }
            _noteBuffer = next;

            GUILayout.BeginHorizontal();
            GUILayout.Label(UiText.T("note_chars", _noteBuffer.Length, EntryMetaStore.MaxNoteLength), Styles.Meta,
                GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(UiText.T("note_cancel"), Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
            {
                Defer(() => { _noteEditId = null; _clearFocus = true; });
            }
            if ((SyncClient.MetaOf(e)?.HasNote ?? false) && GUILayout.Button(UiText.T("note_remove"),
                    Styles.ButtonDanger, GUILayout.ExpandWidth(false)))
            {
                Defer(() =>
                {
                    EditService.SetNote(e, "");
                    _noteEditId = null;
                    _clearFocus = true;
                });
            }
            if (GUILayout.Button(UiText.T("note_save"), Styles.ButtonAccent, GUILayout.ExpandWidth(false)))
            {
                string save = _noteBuffer;
                Defer(() =>
                {
                    EditService.SetNote(e, save);
                    _noteEditId = null;
                    _clearFocus = true;
                });
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(UiText.T("note_editor_hint"), Styles.Meta, GUILayout.MaxWidth(width - 40));
            GUILayout.EndVertical();
        }
        /// <summary>
        /// The description in its current display form, followed by a translate, retry or
        /// show-original button. A translated text is labelled community or machine depending on
        /// its source.
        /// </summary>
        private void DrawDescription(EntryInfo e, float width)
        {
            TranslationService.State state = TranslationService.GetState(e);
            string shown = TranslationService.DisplayText(e);
            GUILayout.Label(shown, Styles.Desc, GUILayout.MaxWidth(width - 20));

            if (!TranslationService.HasAny(e))
            {
                return;
            }

            string label;
            switch (state)
            {
                case TranslationService.State.Translated:
                    label = UiText.T("tr_show_original");
                    break;
                case TranslationService.State.Loading:
                    label = UiText.T("tr_loading");
                    break;
                case TranslationService.State.Failed:
                    label = UiText.T("tr_retry");
                    break;
                default:
                    label = UiText.T("tr_translate", GameLanguage.Native(TranslationService.TargetName));
                    break;
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(label, Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
            {
                Defer(() => TranslationService.Toggle(e));
            }
            if (state == TranslationService.State.Translated)
            {
                string source = TranslationService.SourceOf(e);
                GUILayout.Label(source == "community"
                    ? UiText.T("tr_is_community")
                    : UiText.T("tr_is_machine", TranslationService.ProviderLabel(source)), Styles.Meta,
                    GUILayout.ExpandWidth(false));
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// One line joined with dots: default value and its hint, range if any bound exists, choice
        /// count for choice entries, type, and a remote marker for entries not installed locally.
        /// </summary>
        private static string MetaLine(EntryInfo e)
        {
            string defaultHint = ValueHints.Describe(e, e.DefaultValue);
            var parts = new List<string>
            {
                UiText.T("meta_default", Shorten(e.DefaultValue, 50)
                    + (defaultHint != null ? " (" + defaultHint + ")" : "")),
            };
            if (e.Min.HasValue || e.Max.HasValue)
            {
                parts.Add(UiText.T("meta_range", ValueCodec.RangeText(e)));
            }
            if (e.Choices != null && e.Kind == EditorKind.Choice)
            {
                parts.Add(UiText.T("meta_choices", e.Choices.Length));
            }
            parts.Add(UiText.T("meta_type", TypeLabel(e)));
            if (e.Local == null)
            {
                parts.Add(UiText.T("meta_remote"));
            }
            return string.Join("   ·   ", parts);
        }

        private static string TypeLabel(EntryInfo e)
        {
            // KeyCode is tested before Kind, so a KeyCode entry is labelled as a key whatever its
            // editor kind.
            if (e.TypeName == "KeyCode")
            {
                return UiText.T("type_key");
            }
            switch (e.Kind)
            {
                case EditorKind.Bool: return UiText.T("type_bool");
                case EditorKind.Int: return UiText.T("type_int");
                case EditorKind.Float: return UiText.T("type_float");
                case EditorKind.Enum:
                case EditorKind.Choice: return UiText.T("type_choice");
                case EditorKind.Flags: return UiText.T("type_flags");
                default:
                    switch (e.TypeName)
                    {
                        case "String": return UiText.T("type_text");
                        case "KeyboardShortcut": return UiText.T("type_shortcut");
                        case "KeyCode": return UiText.T("type_key");
                        case "Color": return UiText.T("type_color");
                        case "Vector2":
                        case "Vector3":
                        case "Vector4": return UiText.T("type_vector");
                        default: return e.TypeName;
                    }
            }
        }

        /// <summary>
        /// Must follow the same branch order as DrawEditor, because it decides whether the card
        /// shows an Apply button. A custom drawer is instant only when installed, working, not in
        /// draft mode and not server-bound. KeyCode entries are instant unless edited as text,
        /// shortcuts are never instant, and colours and text vectors need Apply.
        /// </summary>
        private bool IsInstantEditor(EntryInfo e)
        {
            if (e.CustomDrawer != null && e.Local != null && !e.CustomDrawerBroken
                && !_state.DraftMode && !EditService.GoesToServer(e))
            {
                return true;
            }
            if (ValueFormats.IsKeyType(e))
            {
                return e.TypeName == "KeyCode" && e.Kind != EditorKind.Text;
            }
            if (ValueFormats.IsColor(e))
            {
                return false;
            }
            if (ValueFormats.VectorDims(e.TypeName) > 0 && e.Kind == EditorKind.Text)
            {
                return false;
            }
            return e.Kind == EditorKind.Bool || e.Kind == EditorKind.Enum
                   || e.Kind == EditorKind.Choice || e.Kind == EditorKind.Flags;
        }

        /// <summary>
        /// Picks the editor for an entry in this order: custom drawer, key or shortcut, colour,
        /// text-edited vector, then by kind. Unknown kinds fall back to a 360-wide text field.
        /// </summary>
        private void DrawEditor(EntryInfo e)
        {
            string shown = ValueOf(e);

            if (e.CustomDrawer != null && e.Local != null && !e.CustomDrawerBroken
                && !_state.DraftMode && !EditService.GoesToServer(e))
            {
                DrawCustomDrawer(e);
                return;
            }

            if (ValueFormats.IsKeyType(e))
            {
                DrawKeyEditor(e, shown);
                return;
            }
            if (ValueFormats.IsColor(e))
            {
                DrawColorEditor(e, shown);
                return;
            }
            if (ValueFormats.VectorDims(e.TypeName) > 0 && e.Kind == EditorKind.Text)
            {
                DrawVectorEditor(e, shown);
                return;
            }

            switch (e.Kind)
            {
                case EditorKind.Bool:
                {
                    // Only "true", in any case, counts as on. Clicking writes the opposite
                    // literal.
                    bool b = string.Equals(shown, "true", StringComparison.OrdinalIgnoreCase);
                    if (GUILayout.Button(b ? UiText.T("on") : UiText.T("off"), b ? Styles.ToggleOn : Styles.ToggleOffBool,
                            GUILayout.Width(110)))
                    {
                        Change(e, b ? "false" : "true");
                    }
                    break;
                }
                case EditorKind.Enum:
                case EditorKind.Choice:
                    DrawChoice(e, shown);
                    break;
                case EditorKind.Flags:
                    DrawFlags(e, shown);
                    break;
                case EditorKind.Int:
                case EditorKind.Float:
                    DrawNumber(e, shown);
                    break;
                default:
                    TextFieldWithEnter(e, shown, 360f);
                    break;
            }
        }

        /// <summary>
        /// Uses a toolbar when there are 1–5 choices with at most 48 characters in total. Otherwise
        /// it shows arrows around a button that opens the choice grid. The arrows wrap around: with
        /// 4 choices and the value not in the list (cur -1), "&lt;" picks index 2 and "&gt;" picks
        /// index 0.
        /// </summary>
        private void DrawChoice(EntryInfo e, string shown)
        {
            string[] c = e.Choices ?? new string[0];
            int cur = Array.FindIndex(c, x => string.Equals(x, shown, StringComparison.OrdinalIgnoreCase));
            int textLen = c.Sum(x => x.Length);
            if (c.Length > 0 && c.Length <= 5 && textLen <= 48)
            {
                int idx = GUILayout.Toolbar(cur, c, Styles.ButtonSmall, GUILayout.ExpandWidth(false));
                if (idx != cur && idx >= 0)
                {
                    Change(e, c[idx]);
                }
                return;
            }
            if (GUILayout.Button("<", Styles.ButtonSmall, GUILayout.Width(HeaderControlH)) && c.Length > 0)
            {
                Change(e, c[(cur - 1 + c.Length) % c.Length]);
            }
            string id = e.Id;
            if (GUILayout.Button(new GUIContent(Shorten(shown, 40) + "  v", UiText.T("tip_choice_list")), Styles.Button,
                    GUILayout.MinWidth(180)))
            {
                Defer(() => _expandedChoice = _expandedChoice == id ? null : id);
            }
            if (GUILayout.Button(">", Styles.ButtonSmall, GUILayout.Width(HeaderControlH)) && c.Length > 0)
            {
                Change(e, c[(cur + 1) % c.Length]);
            }
        }

        private void DrawFlags(EntryInfo e, string shown)
        {
            // The current flags are parsed from a comma list, trimmed and ignoring case.
            var current = new HashSet<string>(
                (shown ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            foreach (string flag in e.Choices ?? new string[0])
            {
                bool on = current.Contains(flag);
                if (GUILayout.Button(flag, on ? Styles.ToggleOn : Styles.ToggleOff, GUILayout.ExpandWidth(false)))
                {
                    var next = new HashSet<string>(current, StringComparer.OrdinalIgnoreCase);
                    if (on)
                    {
                        next.Remove(flag);
                    }
                    else
                    {
                        next.Add(flag);
                    }
                    // The new value lists flags in the order of Choices. An empty set becomes
                    // "None" when that is a choice, otherwise "0".
                    List<string> ordered = (e.Choices ?? new string[0]).Where(next.Contains).ToList();
                    string value = ordered.Count == 0
                        ? (e.Choices.Contains("None") ? "None" : "0")
                        : string.Join(", ", ordered);
                    Change(e, value);
                }
            }
        }
        /// <summary>
        /// Shows a slider only for a finite, non-NaN range narrower than 1e7 with bounds below 1e9
        /// in magnitude. The slider writes only to the buffer, so Apply is still needed. If the
        /// buffer text does not parse, the slider sits at min and ignores moves.
        /// </summary>
        private void DrawNumber(EntryInfo e, string shown)
        {
            if (e.Min.HasValue && e.Max.HasValue && e.Max > e.Min
                && !double.IsInfinity(e.Min.Value) && !double.IsInfinity(e.Max.Value)
                && !double.IsNaN(e.Min.Value) && !double.IsNaN(e.Max.Value)
                && e.Max.Value - e.Min.Value < 1e7
                && Math.Abs(e.Min.Value) < 1e9 && Math.Abs(e.Max.Value) < 1e9)
            {
                string live = _buffers.TryGetValue(e.Id, out string b) ? b : shown;
                bool parsed = ValueCodec.TryParseNumber(live, out double cur)
                              && !double.IsNaN(cur) && !double.IsInfinity(cur);
                float min = (float)e.Min.Value;
                float max = (float)e.Max.Value;
                float value = Mathf.Clamp(parsed ? (float)cur : min, min, max);
                float next = GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(220));
                if (parsed && next != value)
                {
                    // Int entries round to whole numbers. Float entries round by range width and
                    // are written with up to three decimals.
                    double v = e.Kind == EditorKind.Int
                        ? Math.Round(next)
                        : RoundNice(next, e.Max.Value - e.Min.Value);
                    _buffers[e.Id] = v.ToString(e.Kind == EditorKind.Int ? "0" : "0.###",
                        CultureInfo.InvariantCulture);
                }
                GUILayout.Space(6);
            }
            TextFieldWithEnter(e, shown, 110f);
            string hintValue = _buffers.TryGetValue(e.Id, out string buf) ? buf : shown;
            GUILayout.Label(ValueHints.Describe(e, hintValue) ?? "", Styles.Link,
                GUILayout.MinWidth(90), GUILayout.ExpandWidth(false));
        }

        /// <summary>
        /// Fewer decimals for wider ranges. For example, a span of 200 gives 0 decimals, 50 gives
        /// 1, 5 gives 2 and 0.5 gives 3.
        /// </summary>
        private static double RoundNice(double v, double span)
        {
            int decimals = span >= 100 ? 0 : span >= 10 ? 1 : span >= 1 ? 2 : 3;
            return Math.Round(v, decimals);
        }

        /// <summary>
        /// The text field is named "uscm_" plus the entry id, the prefix BeginCull checks to switch
        /// culling off while typing. Enter is checked before the field is drawn, and applies the
        /// buffer only when it is valid.
        /// </summary>
        private void TextFieldWithEnter(EntryInfo e, string shown, float width)
        {
            string name = "uscm_" + e.Id;
            Event ev = Event.current;
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
            {
                if (GUI.GetNameOfFocusedControl() == name)
                {
                    if (_currentError == null)
                    {
                        ApplyBuffer(e);
                    }
                    ev.Use();
                }
            }
            string cur = _buffers.TryGetValue(e.Id, out string b) ? b : shown;
            GUI.SetNextControlName(name);
            string next = GUILayout.TextField(cur ?? "", _currentError != null ? Styles.TextFieldInvalid : Styles.TextField,
                GUILayout.Width(width));
            // A buffer is created only when the typed text differs from what was shown, so merely
            // displaying a field does not create one.
            if (next != cur)
            {
                _buffers[e.Id] = next;
            }
        }

        /// <summary>
        /// Null when there is no buffer or it equals the shown value. Otherwise it is the
        /// validation error, if any.
        /// </summary>
        private string BufferError(EntryInfo e)
        {
            if (!_buffers.TryGetValue(e.Id, out string buffer) || SameValue(buffer, ValueOf(e)))
            {
                return null;
            }
            return EditService.Validate(e, buffer, out _, out string error) ? null : error;
        }
        /// <summary>
        /// Validates now and shows an error toast on failure. The write is deferred. In draft mode
        /// the buffer is kept when staging fails. In live mode any draft is dropped, and the buffer
        /// is removed only if Set succeeds. Focus is cleared in both modes.
        /// </summary>
        private void ApplyBuffer(EntryInfo e)
        {
            if (!_buffers.TryGetValue(e.Id, out string value))
            {
                return;
            }
            if (!EditService.Validate(e, value, out _, out string error))
            {
                Toast(e.DisplayName + ": " + error, true);
                return;
            }
            Defer(() =>
            {
                if (_state.DraftMode)
                {
                    if (AddDraft(e, value))
                    {
                        _buffers.Remove(e.Id);
                        _clearFocus = true;
                    }
                    return;
                }
                _drafts.Remove(e.Id);
                if (EditService.Set(e, value))
                {
                    _buffers.Remove(e.Id);
                }
                _clearFocus = true;
            });
        }
        /// <summary>
        /// Hotkey hint, error-log button, background translation progress and language summary. The
        /// progress tooltip shows the background interval, never less than 10.
        /// </summary>
        private void DrawFooter()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(UiText.T("footer_hint", Plugin.PanelHotkey.Value.ToString()), Styles.Meta);
            GUILayout.FlexibleSpace();
            if (_errorLog.Count > 0 && GUILayout.Button(
                    new GUIContent(UiText.T("errors_button", _errorLog.Count), UiText.T("tip_errors_button")),
                    Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
            {
                Defer(() => _showErrors = !_showErrors);
            }
            if (TranslationService.BackgroundActive)
            {
                GUILayout.Label(new GUIContent(
                    UiText.T("bg_progress", TranslationService.BackgroundDone, TranslationService.BackgroundTotal),
                    UiText.T("tip_bg_progress", Mathf.RoundToInt(Mathf.Max(10f, Plugin.BackgroundInterval.Value)))),
                    Styles.Link, GUILayout.ExpandWidth(false));
            }
            GUILayout.Space(8);
            GUILayout.Label(UiText.T("footer_lang",
                    GameLanguage.Native(UiText.CurrentName), GameLanguage.Native(TranslationService.TargetName),
                    TranslationService.ProviderLabel(Plugin.TranslationProvider.Value) + " → "
                    + TranslationService.ProviderLabel(Plugin.TranslationFallback.Value)), Styles.Meta);
            GUILayout.Space(16);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Expired toasts are removed first. The rest are stacked upward from near the window
        /// bottom, the newest lowest, each at least 40 high. A click removes a toast by index
        /// through Defer; the bounds check covers the list shrinking before the action runs.
        /// </summary>
        private void DrawToasts(Rect win)
        {
            float now = Time.unscaledTime;
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                if (_toasts[i].Item3 < now)
                {
                    _toasts.RemoveAt(i);
                }
            }
            float width = Mathf.Min(620f, win.width - 40f);
            float y = win.yMax - 52f;
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                (string text, bool error, _, bool warn) = _toasts[i];
                GUIStyle style = error ? Styles.ToastError : warn ? Styles.ToastWarn : Styles.Toast;
                var content = new GUIContent(text);
                float height = Mathf.Max(40f, style.CalcHeight(content, width));
                var rect = new Rect(win.center.x - width / 2f, y - height, width, height);
                GUI.Box(rect, content, style);
                if (Event.current.type == EventType.MouseDown && rect.Contains(Event.current.mousePosition))
                {
                    int index = i;
                    Defer(() =>
                    {
                        if (index < _toasts.Count)
                        {
                            _toasts.RemoveAt(index);
                        }
                    });
                    Event.current.Use();
                }
                y -= height + 6f;
            }
        }

        /// <summary>
        /// Drawn only in Repaint, at most 420 wide, 16 to the right of the cursor and clamped on
        /// screen. If it would overflow the bottom, it flips above the cursor. For example, with
        /// the mouse at y 1000, a 100-high tip on a 1080 screen goes to y 892.
        /// </summary>
        private static void DrawTooltip(float screenW, float screenH)
        {
            string tip = GUI.tooltip;
            if (string.IsNullOrEmpty(tip) || Event.current.type != EventType.Repaint)
            {
                return;
            }
            var content = new GUIContent(tip);
            float width = Mathf.Min(420f, Styles.Tooltip.CalcSize(content).x + 4f);
            float height = Styles.Tooltip.CalcHeight(content, width);
            Vector2 m = Event.current.mousePosition;
            float x = Mathf.Clamp(m.x + 16, 8, Mathf.Max(8, screenW - width - 8));
            float y = m.y + 20;
            if (y + height > screenH - 8)
            {
                y = Mathf.Max(8, m.y - height - 8);
            }
            var rect = new Rect(x, y, width, height);
            GUI.Box(rect, content, Styles.Tooltip);
        }

        /// <summary>
        /// A full-screen overlay and a centred 660×340 box listing up to 6 lines, with a count of
        /// the rest, and the number of players online when known.
        /// </summary>
        private void DrawModal(float w, float h)
        {
            GUI.Box(new Rect(0, 0, w, h), GUIContent.none, Styles.Overlay);

            var rect = new Rect(w / 2 - 330, h / 2 - 170, 660, 340);
            GUILayout.BeginArea(rect, Styles.Modal);

            GUILayout.Label(UiText.T("extreme_title"), Styles.Title);
            GUILayout.Space(6);
            foreach (string line in _modalLines.Take(6))
            {
                GUILayout.Label("•  " + line, Styles.Desc);
            }
            if (_modalLines.Count > 6)
            {
                GUILayout.Label(UiText.T("extreme_more", _modalLines.Count - 6), Styles.Meta);
            }
            GUILayout.Space(6);
            int online = OnlinePlayers();
            GUILayout.Label(online > 0 ? UiText.T("extreme_everyone_online", online) : UiText.T("extreme_everyone"),
                Styles.Meta);

            GUILayout.FlexibleSpace();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(UiText.T("extreme_cancel"), Styles.Button, GUILayout.Width(180)))
            {
                Defer(() => CloseModal(false));
            }
            GUILayout.Space(10);
            if (GUILayout.Button(UiText.T("extreme_confirm"), Styles.ButtonDanger, GUILayout.Width(240)))
            {
                Defer(() => CloseModal(true));
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(UiText.T("extreme_hint"), Styles.Meta);

            GUILayout.EndArea();
        }
        /// <summary>
        /// The fields are cleared before the callback runs, so anything the callback sets survives.
        /// Cancelling only shows a toast.
        /// </summary>
        private void CloseModal(bool confirm)
        {
            Action fn = _modalConfirm;
            _modalLines = null;
            _modalConfirm = null;
            if (confirm)
            {
                fn?.Invoke();
            }
            else
            {
                Toast(UiText.T("extreme_cancelled"), false);
            }
        }

        /// <summary>
        /// Looks up ZNet's GetNrOfPlayers by reflection once and caches the result. Without it, the
        /// count is peers plus one. Any exception, or no ZNet instance, gives 0.
        /// </summary>
        private static int OnlinePlayers()
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null)
                {
                    return 0;
                }
                if (!_nrPlayersLooked)
                {
                    _nrPlayersLooked = true;
                    _nrPlayers = AccessTools.Method(typeof(ZNet), "GetNrOfPlayers");
                }
                return _nrPlayers != null
                    ? (int)_nrPlayers.Invoke(net, null)
                    : net.GetPeers().Count + 1;
            }
            catch
            {
                return 0;
            }
        }

        private static bool _nrPlayersLooked;
        private static MethodInfo _nrPlayers;

        /// <summary>
        /// Two-click confirmation. The first click arms this key for 4 seconds and returns false,
        /// and a second click within that time returns true. Only one key can be armed at a time,
        /// so arming another button disarms the previous one.
        /// </summary>
        private bool ConfirmButton(string key, string label, string confirmLabel, string tip)
        {
            bool armed = _confirmKey == key && Time.unscaledTime < _confirmUntil;
            if (!GUILayout.Button(new GUIContent(armed ? confirmLabel : label, tip),
                    armed ? Styles.ButtonDanger : Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
            {
                return false;
            }
            if (armed)
            {
                _confirmKey = null;
                return true;
            }
            _confirmKey = key;
            _confirmUntil = Time.unscaledTime + 4f;
            return false;
        }

        /// <summary>
        /// Caps length at max, including the ellipsis. For example, a 35-character string with max
        /// 30 becomes its first 29 characters plus "…".
        /// </summary>
        private static string Shorten(string s, int max)
        {
            s = s ?? "";
            return s.Length > max ? s.Substring(0, max - 1) + "…" : s;
        }
        /// <summary>
        /// Id of the entry currently capturing a key. It blocks the hotkey and shortcuts, and turns
        /// off culling.
        /// </summary>
        private string _captureId;

        private static bool PlayerView =>
            SyncClient.Mode == SessionMode.ClientSynced && !SyncClient.ActsAsAdmin;

        /// <summary>
        /// Compact cards hide the raw key and the meta lines; only non-admin synced clients can get
        /// them.
        /// </summary>
        private bool Compact => PlayerView && !_state.ShowDetails;

        /// <summary>
        /// Capture is handled before the field is drawn, so the captured key is consumed before the
        /// field can receive it. KeyCode entries not edited as text use the choice editor;
        /// shortcuts use a text field.
        /// </summary>
        private void DrawKeyEditor(EntryInfo e, string shown)
        {
            bool capturing = _captureId == e.Id;
            if (capturing)
            {
                HandleCapture(e);
            }

            if (e.TypeName == "KeyCode" && e.Kind != EditorKind.Text)
            {
                DrawChoice(e, shown);
            }
            else
            {
                TextFieldWithEnter(e, shown, 230f);
            }

            string id = e.Id;
            if (GUILayout.Button(new GUIContent(capturing ? UiText.T("key_press") : UiText.T("key_capture"),
                    UiText.T("tip_key_capture")), capturing ? Styles.ToggleOn : Styles.Button,
                    GUILayout.ExpandWidth(false), GUILayout.MinWidth(140)))
            {
                Defer(() =>
                {
                    _captureId = _captureId == id ? null : id;
                    _clearFocus = true;
                });
            }
        }

        /// <summary>
        /// Ignores non-key events, None and Escape; OnEscape cancels the capture instead. For
        /// shortcuts, a modifier alone keeps waiting. A right-side modifier is recorded only when
        /// it is held and the left one is not.
        /// </summary>
        private void HandleCapture(EntryInfo e)
        {
            Event ev = Event.current;
            if (ev.type != EventType.KeyDown || ev.keyCode == KeyCode.None || ev.keyCode == KeyCode.Escape)
            {
                return;
            }

            bool shortcut = e.TypeName == "KeyboardShortcut";
            if (shortcut && ValueFormats.IsModifierKey(ev.keyCode))
            {
                ev.Use();
                return;
            }

            string value;
            if (shortcut)
            {
                var mods = new List<KeyCode>();
                if (ev.control)
                {
                    mods.Add(Input.GetKey(KeyCode.RightControl) && !Input.GetKey(KeyCode.LeftControl)
                        ? KeyCode.RightControl : KeyCode.LeftControl);
                }
                if (ev.shift)
                {
                    mods.Add(Input.GetKey(KeyCode.RightShift) && !Input.GetKey(KeyCode.LeftShift)
                        ? KeyCode.RightShift : KeyCode.LeftShift);
                }
                if (ev.alt)
                {
                    mods.Add(Input.GetKey(KeyCode.RightAlt) && !Input.GetKey(KeyCode.LeftAlt)
                        ? KeyCode.RightAlt : KeyCode.LeftAlt);
                }
                value = ValueFormats.FormatShortcut(ev.keyCode, mods);
            }
            else
            {
                value = ev.keyCode.ToString();
            }

            ev.Use();
            Defer(() =>
            {
                _captureId = null;
                _buffers.Remove(e.Id);
            });
            // The change is queued after the capture reset and buffer removal, so all three run in
            // the same drain.
            Change(e, value);
        }
        private string _expandedColor;

        /// <summary>
        /// A swatch with a dark frame, drawn only in Repaint. It shows gray when the text does not
        /// parse, and its alpha is multiplied by GUI.color's, so dimmed hidden cards dim the swatch
        /// too.
        /// </summary>
        private void DrawColorEditor(EntryInfo e, string shown)
        {
            string cur = _buffers.TryGetValue(e.Id, out string b) ? b : shown;
            bool parsed = ValueFormats.TryParseColor(cur, out Color32 c);

            Rect swatch = GUILayoutUtility.GetRect(36, 24, GUILayout.Width(36), GUILayout.Height(24));
            if (Event.current.type == EventType.Repaint)
            {
                Color old = GUI.color;
                GUI.color = new Color(0.08f, 0.08f, 0.08f, old.a);
                GUI.DrawTexture(swatch, Texture2D.whiteTexture);
                var inner = new Rect(swatch.x + 2, swatch.y + 2, swatch.width - 4, swatch.height - 4);
                Color col = parsed ? c : Color.gray;
                GUI.color = new Color(col.r, col.g, col.b, (parsed ? col.a : 1f) * old.a);
                GUI.DrawTexture(inner, Texture2D.whiteTexture);
                GUI.color = old;
            }

            GUILayout.Space(6);
            TextFieldWithEnter(e, shown, 100f);

            string id = e.Id;
            bool open = _expandedColor == id;
            if (GUILayout.Button(new GUIContent(
                    UiText.T("color_adjust") + (open ? " ^" : " v"), UiText.T("tip_color_adjust")),
                    Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
            {
                Defer(() => _expandedColor = _expandedColor == id ? null : id);
            }
        }

        /// <summary>
        /// RGBA sliders over the buffer or shown value. They are disabled while the text does not
        /// parse, and any change writes the formatted colour into the buffer.
        /// </summary>
        private void DrawColorSliders(EntryInfo e)
        {
            string cur = _buffers.TryGetValue(e.Id, out string b) ? b : ValueOf(e);
            bool parsed = ValueFormats.TryParseColor(cur, out Color32 c);
            bool enabledBefore = GUI.enabled;
            GUI.enabled = enabledBefore && parsed;

            int[] v = { c.r, c.g, c.b, c.a };
            string[] names = { "R", "G", "B", "A" };
            bool changed = false;

            GUILayout.BeginHorizontal();
            for (int i = 0; i < 4; i++)
            {
                GUILayout.Label(names[i], Styles.Meta, GUILayout.Width(14));
                float next = GUILayout.HorizontalSlider(v[i], 0f, 255f, GUILayout.Width(110));
                int rounded = Mathf.RoundToInt(next);
                GUILayout.Label(rounded.ToString(), Styles.Meta, GUILayout.Width(32));
                if (rounded != v[i])
                {
                    v[i] = rounded;
                    changed = true;
                }
                GUILayout.Space(8);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUI.enabled = enabledBefore;
            if (changed && parsed)
            {
                _buffers[e.Id] = ValueFormats.FormatColor(new Color32((byte)v[0], (byte)v[1], (byte)v[2], (byte)v[3]));
            }
        }

        /// <summary>
        /// Per-entry component texts, and the combined string they were parsed from. Partial input
        /// such as "-" survives between frames and is re-parsed only when the combined value
        /// changes from outside.
        /// </summary>
        private readonly Dictionary<string, string[]> _vecParts = new Dictionary<string, string[]>();
        private readonly Dictionary<string, string> _vecSource = new Dictionary<string, string>();

        private void DrawVectorEditor(EntryInfo e, string shown)
        {
            int dims = ValueFormats.VectorDims(e.TypeName);
            string cur = _buffers.TryGetValue(e.Id, out string b) ? b : shown ?? "";
            if (!_vecParts.TryGetValue(e.Id, out string[] parts) || parts.Length != dims
                || !_vecSource.TryGetValue(e.Id, out string source) || source != cur)
            {
                // An unparsable value keeps the previous parts if their count still fits.
                // Otherwise it starts from zeros.
                if (ValueFormats.TryParseVector(cur, dims, out string[] parsedParts))
                {
                    parts = parsedParts;
                }
                else if (parts == null || parts.Length != dims)
                {
                    parts = Enumerable.Repeat("0", dims).ToArray();
                }
                _vecParts[e.Id] = parts;
                _vecSource[e.Id] = cur;
            }

            Event ev = Event.current;
            string baseName = "uscm_" + e.Id + "_";
            // Enter in any component field applies, because all the fields share the "uscm_" + id
            // + "_" prefix.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                && GUI.GetNameOfFocusedControl().StartsWith(baseName, StringComparison.Ordinal))
            {
                if (_currentError == null)
                {
                    ApplyBuffer(e);
                }
                ev.Use();
            }

            string[] letters = { "X", "Y", "Z", "W" };
            bool changed = false;
            for (int i = 0; i < dims; i++)
            {
                GUILayout.Label(letters[i], Styles.Meta, GUILayout.Width(14));
                GUI.SetNextControlName(baseName + i);
                string next = GUILayout.TextField(parts[i] ?? "",
                    _currentError != null ? Styles.TextFieldInvalid : Styles.TextField, GUILayout.Width(72));
                if (next != parts[i])
                {
                    parts[i] = next;
                    changed = true;
                }
                GUILayout.Space(4);
            }

            if (changed)
            {
                // The composed string is stored as both buffer and source, so the next frame does
                // not re-parse its own output and lose the typed text.
                string composed = ValueFormats.ComposeVector(parts, e.DefaultValue);
                _buffers[e.Id] = composed;
                _vecSource[e.Id] = composed;
            }
        }
        /// <summary>
        /// Runs the entry's own drawer. ExitGUIException is rethrown, since Unity uses it to end a
        /// GUI pass. Any other failure marks the drawer broken through Defer, after which
        /// DrawEditor and IsInstantEditor fall back to built-in editors.
        /// </summary>
        private void DrawCustomDrawer(EntryInfo e)
        {
            try
            {
                e.CustomDrawer(e.Local);
            }
            catch (Exception ex)
            {
                if (ex.GetType().Name == "ExitGUIException")
                {
                    throw;
                }
                Defer(() => e.CustomDrawerBroken = true);
                Plugin.Log.LogWarning("[Ultimate SCM] The custom editor of " + e.ModName + "/" + e.Key
                                      + " failed and was disabled: " + ex.Message);
            }
        }

        /// <summary>
        /// An open-file button, and a two-click reload that is disabled on synced clients. Both use
        /// the file list cached in the MainView.
        /// </summary>
        private void DrawModFileButtons(MainView view)
        {
            ModInfo mod = view.Mod;
            if (mod.OnlyOnServer)
            {
                return;
            }
            List<ConfigFile> files = view.Files;
            if (files.Count == 0)
            {
                return;
            }
            string names = view.FileNames;

            if (GUILayout.Button(new GUIContent(UiText.T("open_cfg"),
                    UiText.T("tip_open_cfg", names)), Styles.ButtonSmall, GUILayout.ExpandWidth(false)))
            {
                Defer(() => OpenCfg(files));
            }

            bool onClient = SyncClient.Mode == SessionMode.ClientSynced;
            bool enabledBefore = GUI.enabled;
            GUI.enabled = enabledBefore && !onClient;
            if (ConfirmButton("reload_cfg_" + mod.Guid, UiText.T("reload_cfg"), UiText.T("confirm"),
                    UiText.T(onClient ? "tip_reload_cfg_blocked" : "tip_reload_cfg", names)))
            {
                string guid = mod.Guid;
                Defer(() => ReloadCfg(guid, files));
            }
            GUI.enabled = enabledBefore;
        }

        /// <summary>
        /// Opens each file through the shell. If that throws, it opens the containing folder as a
        /// file URL. Only when both fail is a warning logged and an error toast shown.
        /// </summary>
        private void OpenCfg(List<ConfigFile> files)
        {
            foreach (ConfigFile f in files)
            {
                string path = f.ConfigFilePath;
                try
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                catch
                {
                    try
                    {
                        Application.OpenURL("file://" + Path.GetDirectoryName(path));
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("[Ultimate SCM] Could not open " + path + ": " + ex.Message);
                        Toast(UiText.T("msg_open_failed", Path.GetFileName(path)), true);
                    }
                }
            }
        }
        /// <summary>
        /// Reflects ConfigFile's public parameterless Reload. A missing method counts as a failure
        /// for each file. Buffers and drafts of the mod are cleared whether or not reloading
        /// succeeded.
        /// </summary>
        private void ReloadCfg(string guid, List<ConfigFile> files)
        {
            if (SyncClient.Mode == SessionMode.ClientSynced)
            {
                return;
            }

            MethodInfo reload = typeof(ConfigFile).GetMethod("Reload",
                BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);

            int loaded = 0;
            foreach (ConfigFile f in files)
            {
                string fileName = Path.GetFileName(f.ConfigFilePath);
                try
                {
                    if (reload == null)
                    {
                        throw new MissingMethodException("ConfigFile.Reload");
                    }
                    reload.Invoke(f, null);
                    loaded++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[Ultimate SCM] Could not reload " + fileName + ": " + ex.Message);
                    Toast(UiText.T("msg_reload_failed", fileName), true);
                }
            }

            foreach (EntryInfo e in ConfigCatalog.All.Where(x => x.ModGuid == guid).ToList())
            {
                _buffers.Remove(e.Id);
                _drafts.Remove(e.Id);
            }
            if (loaded > 0)
            {
                Toast(UiText.T("msg_reloaded", loaded), false);
            }
        }

        // ---- state ----
        private Vector2 _modScroll;
        /// <summary>
        /// Main scroll position, saved and restored per view by Navigate.
        /// </summary>
        private Vector2 _mainScroll;
        /// <summary>
        /// Scaled screen size. Set in each OnGUI and used by HandleWindowMouse to store fractions;
        /// the defaults apply before the first OnGUI.
        /// </summary>
        private float _screenW = 1920f;
        private float _screenH = 1080f;

        private Rect _win;
        private bool _dragging;
        private bool _resizing;
        private Vector2 _dragOffset;

        /// <summary>
        /// Each input field is edited by controls and deferred actions. Its applied partner is
        /// copied from it on Layout and used by filtering and caching.
        /// </summary>
        private string _searchInput = "";
        private string _search = "";
        private bool _onlyModifiedInput;
        private bool _onlyModified;
        private bool _showAdvancedInput;
        private bool _showAdvanced;
        /// <summary>
        /// The show-hidden filter starts on until Awake loads the saved value.
        /// </summary>
        private bool _showHiddenInput = true;
        private bool _showHidden = true;
        private bool _focusSearch;
        private bool _clearFocus;
        /// <summary>
        /// The single armed ConfirmButton key and its expiry time.
        /// </summary>
        private string _confirmKey;
        private float _confirmUntil;
        /// <summary>
        /// Validation error of the card being drawn. DrawEntry sets it, editors read it, and it is
        /// null outside a card.
        /// </summary>
        private string _currentError;

        /// <summary>
        /// Uncommitted editor text per entry id. Removed on apply, prune or default; kept while
        /// invalid.
        /// </summary>
        private readonly Dictionary<string, string> _buffers = new Dictionary<string, string>();
        /// <summary>
        /// Staged values per entry id, already validated and normalised by AddDraft.
        /// </summary>
        private readonly Dictionary<string, string> _drafts = new Dictionary<string, string>();
        private bool _showDraftList;
        private string _noteEditId;
        private string _noteBuffer = "";
        /// <summary>
        /// Each toast holds its text, error flag, expiry time in unscaled seconds, and warn flag.
        /// </summary>
        private readonly List<(string, bool, float, bool)> _toasts = new List<(string, bool, float, bool)>();
        private readonly List<(DateTime, string)> _errorLog = new List<(DateTime, string)>();
        private bool _showErrors;
        /// <summary>
        /// Actions queued during GUI passes and run by Tick.
        /// </summary>
        private readonly Queue<Action> _deferred = new Queue<Action>();

        /// <summary>
        /// A non-null line list means the confirm modal is open. The action runs only on confirm.
        /// </summary>
        private List<string> _modalLines;
        private Action _modalConfirm;

        /// <summary>
        /// Entries waiting for a relog or a game restart, passed to SyncClient.GetPending each
        /// refresh.
        /// </summary>
        private readonly List<EntryInfo> _pendingRelog = new List<EntryInfo>();
        private readonly List<EntryInfo> _pendingRestart = new List<EntryInfo>();
        /// <summary>
        /// Tuples of an id, a display line and an apply mode. It is empty unless the user can
        /// manage access.
        /// </summary>
        private List<(string, string, ApplyMode)> _serverPending = new List<(string, string, ApplyMode)>();
        private int _newsCount;
        private int _changedCount;
        private readonly Dictionary<string, int> _newsByMod = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _modifiedByMod = new Dictionary<string, int>();

        private bool _showServerPending;
        private bool _showClientPending;
        private bool _showModDiff;
        private float _nextPendingCalc;
        /// <summary>
        /// More than this many sections switch a mod page to tabs.
        /// </summary>
        private const int TabsThreshold = 6;
        /// <summary>
        /// Cap on search results, and on the count shown in the "too many" title.
        /// </summary>
        private const int MaxSearchResults = 300;
        /// <summary>
        /// Number of error log lines kept.
        /// </summary>
        private const int MaxErrorLog = 20;

        private string _expandedChoice;

        // pseudo-mod ids
        private const string ViewHome = "@home";
        /// <summary>
        /// IsSpecial recognises exactly these four, together with ViewHome; any other view string
        /// is treated as a mod Guid.
        /// </summary>
        private const string ViewPinned = "@pinned";
        private const string ViewChanged = "@changed";
        private const string ViewNews = "@news";

        /// <summary>
        /// Persisted UI state, loaded in Awake and written by SaveState.
        /// </summary>
        private UiState _state;
        private bool _stateDirty;
        /// <summary>
        /// Unscaled time after which Tick saves dirty state.
        /// </summary>
        private float _nextStateSave;
    }
}
