using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UltimateSCM.Core;
using UltimateSCM.Localization;
using UltimateSCM.Util;
using UnityEngine;

namespace UltimateSCM.Translation
{
    /// <summary>
    /// Machine translation of descriptions and admin notes into the interface language. Requests go
    /// to the provider the settings name, then to the fallback; a provider with a transport error
    /// is paused for a while. Results are kept in memory and in translation_cache.json in the data
    /// folder. Every request runs as a coroutine on the plug-in.
    /// </summary>
    public static class TranslationService
    {
        /// <summary>Original is the untranslated state: the description as the mod wrote it.</summary>
        public enum State { Original, Loading, Translated, Failed }

        /// <summary>Message key, its argument, and whether it is an error.</summary>
        public static event Action<string, string, bool> Notify;
        /// <summary>Raised when a state or a cached text changed, so the panel redraws.</summary>
        public static event Action Changed;

        /// <summary>A provider that failed to answer is left out for this long.</summary>
        public const float PauseSeconds = 300f;

        public static int Pending => Queue.Count + (_working ? 1 : 0);
        public static bool BackgroundActive { get; private set; }
        public static int BackgroundDone { get; private set; }
        public static int BackgroundTotal { get; private set; }

        /// <summary>The language translations go to: the one the interface asks for.</summary>
        public static string TargetName => GameLanguage.CurrentName();
        private static string TargetIso => GameLanguage.ToIso(TargetName);

        private static readonly Dictionary<string, (string Text, string Source)> Cache = new Dictionary<string, (string, string)>();
        private static readonly HashSet<string> Shown = new HashSet<string>();
        private static readonly HashSet<string> Loading = new HashSet<string>();
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private static readonly List<(EntryInfo Entry, bool Quiet)> Queue = new List<(EntryInfo, bool)>();
        private static readonly List<EntryInfo> BackgroundQueue = new List<EntryInfo>();
        private static readonly Dictionary<string, float> PausedUntil = new Dictionary<string, float>();
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>();
        private static bool _working;
        private static bool _loaded;

        private static string CacheFile => Path.Combine(Plugin.DataDir, "translation_cache.json");

        /// <summary>Makes the translator that a provider name stands for; null for "None" or an unknown name.</summary>
        private static ITranslator MakeProvider(string name)
        {
            switch (name)
            {
                case "DeepL": return new DeepLTranslator(Plugin.DeepLKey?.Value);
                case "MyMemory": return new MyMemoryTranslator(Plugin.MyMemoryEmail?.Value);
                default: return null;
            }
        }

        // ---------------- what the panel reads ----------------

        /// <summary>True when the entry has a description and the target language is not English, the source.</summary>
        public static bool HasAny(EntryInfo e)
            => e != null && !string.IsNullOrWhiteSpace(e.Description)
               && !TargetIso.StartsWith("en", StringComparison.OrdinalIgnoreCase);

        public static State GetState(EntryInfo e)
        {
            if (!HasAny(e)) return State.Original;
            string id = e.Id ?? "";
            if (Loading.Contains(id)) return State.Loading;
            if (Shown.Contains(id) && Lookup(e) != null) return State.Translated;
            return Failed.Contains(id) ? State.Failed : State.Original;
        }

        /// <summary>The kept translation of the entry's description into the target language, or null.</summary>
        public static string CachedTranslation(EntryInfo e) => HasAny(e) ? Lookup(e)?.Text : null;

        public static string DisplayText(EntryInfo e)
            => GetState(e) == State.Translated ? Lookup(e).Value.Text : e?.Description ?? "";

        /// <summary>The provider name that made the shown translation, or null.</summary>
        public static string SourceOf(EntryInfo e) => HasAny(e) ? Lookup(e)?.Source : null;

        public static string ProviderLabel(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            if (!Labels.TryGetValue(name, out string label))
                Labels[name] = label = MakeProvider(name)?.Label ?? name;
            return label;
        }

        // ---------------- what the panel asks ----------------

        /// <summary>Shows the translation or the original; a missing translation is requested.</summary>
        public static void Toggle(EntryInfo e)
        {
            switch (GetState(e))
            {
                case State.Translated: Shown.Remove(e.Id ?? ""); Changed?.Invoke(); break;
                case State.Loading: break;
                default: if (HasAny(e)) ShowOrRequest(e, false); break;
            }
        }

        public static void TranslateMany(IEnumerable<EntryInfo> entries)
        {
            foreach (EntryInfo e in entries.ToList())
                if (HasAny(e) && !Loading.Contains(e.Id ?? "")) ShowOrRequest(e, false);
        }

        public static void ShowOriginalMany(IEnumerable<EntryInfo> entries)
        {
            foreach (EntryInfo e in entries) if (e != null) Shown.Remove(e.Id ?? "");
            Changed?.Invoke();
        }

        /// <summary>
        /// With the AutoTranslate setting on, translates what is shown. Entries that failed before
        /// wait for a retry by hand, and their errors stay quiet.
        /// </summary>
        public static void AutoTranslate(IEnumerable<EntryInfo> entries)
        {
            if (Plugin.AutoTranslate == null || !Plugin.AutoTranslate.Value) return;
            EnsureLoaded();
            foreach (EntryInfo e in entries.ToList())
            {
                string id = e?.Id ?? "";
                if (HasAny(e) && !Loading.Contains(id) && !Failed.Contains(id)) ShowOrRequest(e, true);
            }
        }

        /// <summary>Loads the cache file once and starts the background pass when the setting asks for it.</summary>
        public static void Warm()
        {
            EnsureLoaded();
            if (BackgroundActive || Plugin.AutoTranslate == null || !Plugin.AutoTranslate.Value
                || TargetIso.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return;
            BackgroundQueue.Clear();
            var seen = new HashSet<string>();
            foreach (EntryInfo e in ConfigCatalog.All.ToList())
                if (HasAny(e) && Lookup(e) == null && !Loading.Contains(e.Id ?? "") && seen.Add(e.Description)) BackgroundQueue.Add(e);
            if (BackgroundQueue.Count == 0) return;
            BackgroundTotal = BackgroundQueue.Count;
            BackgroundDone = 0;
            BackgroundActive = true;
            Plugin.Instance.StartCoroutine(Background());
        }

        /// <summary>Moves these entries to the front of the background pass, in their order.</summary>
        public static void BackgroundPrioritize(IEnumerable<EntryInfo> entries)
        {
            List<EntryInfo> first = entries.Where(BackgroundQueue.Contains).ToList();
            BackgroundQueue.RemoveAll(first.Contains);
            BackgroundQueue.InsertRange(0, first);
        }

        /// <summary>Sends a short text to each provider and tells how each answered.</summary>
        public static void TestServices()
        {
            foreach (string name in new[] { "DeepL", "MyMemory" })
            {
                ITranslator tr = MakeProvider(name);
                if (tr != null) Plugin.Instance.StartCoroutine(Test(tr));
            }
        }

        // ---------------- requests ----------------

        private static void ShowOrRequest(EntryInfo e, bool quiet)
        {
            EnsureLoaded();
            string id = e.Id ?? "";
            if (Lookup(e) != null) Shown.Add(id);
            else
            {
                Loading.Add(id);
                Failed.Remove(id);
                Queue.Add((e, quiet));
                if (!_working) Plugin.Instance.StartCoroutine(Work());
            }
            Changed?.Invoke();
        }

        /// <summary>One request at a time, in the order they were asked for.</summary>
        private static IEnumerator Work()
        {
            _working = true;
            try
            {
                while (Queue.Count > 0)
                {
                    (EntryInfo e, bool quiet) = Queue[0];
                    Queue.RemoveAt(0);
                    string id = e.Id ?? "";
                    bool ok = false;
                    string error = null;
                    yield return Translate(e.Description, TargetIso, () => ok = true, err => error = err, quiet);
                    Loading.Remove(id);
                    if (ok) Shown.Add(id);
                    else
                    {
                        Failed.Add(id);
                        if (!quiet && error != null) Notify?.Invoke("tr_failed", TrError.Describe(error), true);
                    }
                    Changed?.Invoke();
                }
            }
            finally { _working = false; }
        }

        /// <summary>
        /// Through the provider, then the fallback, skipping paused ones; the result lands in the
        /// cache. onFail gets the last error, or null when every provider was paused.
        /// </summary>
        private static IEnumerator Translate(string text, string iso, Action onOk, Action<string> onFail, bool quiet)
        {
            List<ITranslator> chain = Chain();
            string lastError = null;
            bool tried = false;
            foreach (ITranslator tr in chain)
            {
                if (IsPaused(tr.Name)) continue;
                tried = true;
                string result = null, error = null;
                yield return TranslatePieces(tr, text, iso, t => result = t, err => error = err);
                if (result != null)
                {
                    Store(iso, text, result, tr.Name);
                    onOk();
                    yield break;
                }
                lastError = error;
                Plugin.Log.LogWarning("[Ultimate SCM] Translation through " + tr.Label + " failed: " + TrError.ForLog(error));
                if (TrError.IsTransport(error))
                {
                    PausedUntil[tr.Name] = Time.realtimeSinceStartup + PauseSeconds;
                    bool anyLeft = chain.Any(x => !IsPaused(x.Name));
                    Notify?.Invoke(anyLeft ? "tr_provider_down" : "tr_all_paused", anyLeft ? tr.Label : "", true);
                }
            }
            // With every provider paused nothing was sent; a request by hand still hears why.
            if (!tried && !quiet) Notify?.Invoke("tr_all_paused", "", true);
            onFail(lastError);
        }

        /// <summary>A text over the provider's MaxBytes goes in pieces, joined again in order.</summary>
        private static IEnumerator TranslatePieces(ITranslator tr, string text, string iso, Action<string> onOk, Action<string> onFail)
        {
            var sb = new StringBuilder();
            foreach (string piece in Split(text, tr.MaxBytes))
            {
                string core = piece.Trim();
                if (core.Length == 0) { sb.Append(piece); continue; }
                string result = null, error = null;
                yield return tr.Translate(core, iso, t => result = t, err => error = err);
                if (result == null) { onFail(TrError.WithLabel(error ?? TrError.Make(tr.Label, "tr_err_empty"), tr.Label)); yield break; }
                // The whitespace around a piece (line breaks too) is kept as it was.
                int lead = piece.Length - piece.TrimStart().Length;
                sb.Append(piece, 0, lead).Append(result).Append(piece.Substring(lead + core.Length));
            }
            onOk(sb.ToString());
        }

        /// <summary>
        /// Cuts the text into pieces of at most maxBytes UTF-8 bytes, preferring a cut after a line
        /// break, then after a sentence, then after a space. Joined, the pieces give the text back.
        /// </summary>
        internal static List<string> Split(string text, int maxBytes)
        {
            var pieces = new List<string>();
            int start = 0;
            while (start < text.Length)
            {
                int end = start, bytes = 0;
                while (end < text.Length)
                {
                    int len = char.IsHighSurrogate(text[end]) && end + 1 < text.Length ? 2 : 1;
                    int b = Encoding.UTF8.GetByteCount(text.Substring(end, len));
                    if (bytes + b > maxBytes) break;
                    bytes += b;
                    end += len;
                }
                if (end == text.Length) { pieces.Add(text.Substring(start)); break; }
                if (end == start) end = start + 1;
                int cut = CutAfter(text, start, end, "\n");
                if (cut < 0) cut = CutAfter(text, start, end, ". ", "! ", "? ");
                if (cut < 0) cut = CutAfter(text, start, end, " ");
                if (cut < 0) cut = end;
                pieces.Add(text.Substring(start, cut - start));
                start = cut;
            }
            return pieces;
        }

        private static int CutAfter(string text, int start, int end, params string[] marks)
        {
            int best = -1;
            foreach (string m in marks)
            {
                int i = text.LastIndexOf(m, end - 1, end - start, StringComparison.Ordinal);
                if (i >= start && i + m.Length <= end && i + m.Length > start) best = Math.Max(best, i + m.Length);
            }
            return best;
        }

        private static List<ITranslator> Chain()
        {
            var chain = new List<ITranslator>();
            foreach (string name in new[] { Plugin.TranslationProvider?.Value, Plugin.TranslationFallback?.Value }.Distinct())
            {
                ITranslator tr = string.IsNullOrEmpty(name) ? null : MakeProvider(name);
                if (tr != null) chain.Add(tr);
            }
            return chain;
        }

        private static bool IsPaused(string name)
            => PausedUntil.TryGetValue(name, out float until) && Time.realtimeSinceStartup < until;

        /// <summary>One request every BackgroundInterval seconds (at least 10) over the descriptions not yet translated.</summary>
        private static IEnumerator Background()
        {
            try
            {
                while (BackgroundQueue.Count > 0 && Plugin.AutoTranslate.Value)
                {
                    yield return new WaitForSecondsRealtime(Mathf.Max(10f, Plugin.BackgroundInterval.Value));
                    // While every provider is paused the pass only waits.
                    if (Chain().All(t => IsPaused(t.Name))) continue;
                    // Entries translated meanwhile (the player opened them) count as done without a request.
                    while (BackgroundQueue.Count > 0 && (!HasAny(BackgroundQueue[0]) || Lookup(BackgroundQueue[0]) != null))
                    {
                        BackgroundQueue.RemoveAt(0);
                        BackgroundDone++;
                    }
                    if (BackgroundQueue.Count == 0) break;
                    EntryInfo e = BackgroundQueue[0];
                    BackgroundQueue.RemoveAt(0);
                    yield return Translate(e.Description, TargetIso, () => { }, err => { }, true);
                    BackgroundDone++;
                    Changed?.Invoke();
                }
            }
            finally
            {
                BackgroundQueue.Clear();
                BackgroundActive = false;
            }
        }

        private static IEnumerator Test(ITranslator tr)
        {
            // MyMemory refuses English as a target, since English is the source.
            string iso = TargetIso.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "de" : TargetIso;
            string result = null, error = null;
            yield return tr.Translate("Hello", iso, t => result = t, err => error = err);
            if (result != null)
            {
                PausedUntil.Remove(tr.Name);
                Notify?.Invoke("tr_test_ok", tr.Label + ": " + result, false);
            }
            else Notify?.Invoke("tr_test_fail", TrError.Describe(TrError.WithLabel(error, tr.Label)), true);
        }

        // ---------------- cache ----------------

        private static string CacheKey(string iso, string text) => iso + "\u001F" + text;

        private static (string Text, string Source)? Lookup(EntryInfo e)
        {
            EnsureLoaded();
            return Cache.TryGetValue(CacheKey(TargetIso, e.Description ?? ""), out var hit) ? hit : ((string, string)?)null;
        }

        private static void Store(string iso, string text, string translated, string source)
        {
            Cache[CacheKey(iso, text)] = (translated, source);
            Save();
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(CacheFile)) return;
                // { "de": { "original": ["translation", "provider"] } }
                var root = MiniJson.ParseObject(File.ReadAllText(CacheFile));
                if (root == null) return;
                foreach (var lang in root)
                {
                    if (!(lang.Value is Dictionary<string, object> texts)) continue;
                    foreach (var kv in texts)
                        if (kv.Value is List<object> pair && pair.Count == 2 && pair[0] is string t && pair[1] is string p)
                            Cache[CacheKey(lang.Key, kv.Key)] = (t, p);
                }
            }
            catch (Exception ex)
            {
                SafeFile.Quarantine(CacheFile);
                Plugin.Log.LogWarning("[Ultimate SCM] Unreadable translation_cache.json (" + ex.Message + "). Translations start empty.");
            }
        }

        private static void Save()
        {
            try
            {
                var root = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (var kv in Cache)
                {
                    int sep = kv.Key.IndexOf('\u001F');
                    string iso = kv.Key.Substring(0, sep);
                    if (!root.TryGetValue(iso, out object texts))
                        root[iso] = texts = new SortedDictionary<string, object>(StringComparer.Ordinal);
                    ((SortedDictionary<string, object>)texts)[kv.Key.Substring(sep + 1)] =
                        new List<object> { kv.Value.Text, kv.Value.Source };
                }
                Directory.CreateDirectory(Plugin.DataDir);
                SafeFile.WriteAllText(CacheFile, MiniJson.Serialize(root, true));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Ultimate SCM] Could not save translation_cache.json: " + ex.Message); }
        }
    }
}
