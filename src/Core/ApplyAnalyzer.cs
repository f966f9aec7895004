/*
 * Classifies each catalogued config entry as taking effect live, after a relog, or after a game
 * restart. Run is a coroutine that loads each loaded plugin's assembly with Mono.Cecil, one per
 * frame, and finds every IL call that reads a config value through a field. It gives each reading
 * method a context from Harmony patch targets, plugin lifecycle methods and Unity update
 * callbacks, then spreads that context to callees through the module's local call graph. Rebind
 * turns the stored reads into live ConfigEntryBase objects by reading the fields through
 * reflection, then has Decide pick one mode per entry. Decide tries, in order: the author's tag,
 * the entry's own SettingChanged listeners, a restart hint, the code reads, and finally listeners
 * on the whole file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;

namespace UltimateSCM.Core
{
    /// <summary>
    /// Works out, for every option in the catalog, how a change takes effect: immediately, after a
    /// relog, or after a full game restart. The classification is derived from the running game and
    /// the mod assemblies, never from a hand-written table of mod names. The author's tag and the
    /// mod's own subscriber wiring override the code analysis.
    /// </summary>
    public static class ApplyAnalyzer
    {
        /// <summary>
        /// Per plugin assembly, the config-field reads found by AnalyzeAssembly; only Run writes to
        /// it, and every Rebind goes through all of it.
        /// </summary>
        private static readonly Dictionary<Assembly, List<FieldRead>> Reads = [];
        /// <summary>
        /// Run sets this back to -1 so the following Rebind call does not return early for an
        /// unchanged catalog revision.
        /// </summary>
        private static int _boundRevision = -1;
        /// <summary>
        /// Harmony targets, written as the short type name plus method name that HarmonyTarget
        /// builds, whose patches are classed GameStart, so reads in them need a restart.
        /// </summary>
        private static readonly HashSet<string> GameStartTargets = new(new[]
        {
            "FejdStartup.Awake", "FejdStartup.Start", "FejdStartup.SetupGui",
            "Localization.SetupLanguage", "Localization.Initialize", "ZInput.Initialize",
            "Terminal.InitTerminal", "Console.Awake"
        });

        /// <summary>
        /// Targets whose patches are classed WorldLoad, which maps to a relog; a known patch target
        /// that is in neither set counts as Live.
        /// </summary>
        private static readonly HashSet<string> WorldLoadTargets = new(new[]
        {
            "ObjectDB.Awake", "ObjectDB.CopyOtherDB", "ObjectDB.UpdateRegisters", "ObjectDB.UpdateItemHashes",
            "ZNetScene.Awake", "ZNetScene.Start", "Game.Awake", "Game.Start", "ZNet.Awake",
            "Player.Awake", "Player.OnSpawned", "Player.SetLocalPlayer", "Hud.Awake",
            "InventoryGui.Awake", "InventoryGui.Start", "Minimap.Awake", "Minimap.Start",
            "EnvMan.Awake", "ZoneSystem.Awake", "ZoneSystem.Start", "DungeonDB.Start",
            "EnemyHud.Awake", "MessageHud.Awake", "Chat.Awake", "StoreGui.Awake", "Game.SpawnPlayer"
        });

        /// <summary>
        /// Unity per-frame callback names; any method with one of these names, in any type, gets
        /// the Live base context.
        /// </summary>
        private static readonly HashSet<string> LiveMethodNames = new(new[]
        {
            "Update", "FixedUpdate", "LateUpdate", "OnGUI"
        });

        /// <summary>
        /// Flags, so a method reached from several callers can carry several contexts at once; Rank
        /// then picks the most costly one.
        /// </summary>
        [Flags]
        private enum Ctx
        {
            None = 0, GameStart = 1, WorldLoad = 2, Live = 4, Unknown = 8
        }

        /// <summary>
        /// One IL read of a config value: the runtime field its receiver was loaded from, the
        /// context of the reading method, and that method's Type.Method name as evidence.
        /// </summary>
        private sealed class FieldRead
        {
            public FieldInfo Field;
            public Ctx Context;
            public string Evidence;
        }

        /// <summary>
        /// Per-entry merge of all reads in Rebind: Ctx is the OR of every read's context, and
        /// OtherCtx is the highest-ranked non-live context. LiveEvidence keeps the first live read,
        /// and OtherEvidence keeps the read that set OtherCtx.
        /// </summary>
        private sealed class Found
        {
            public Ctx Ctx;
            public Ctx OtherCtx;
            public string LiveEvidence;
            public string OtherEvidence;
        }

        /// <summary>
        /// Set once Run has visited every plugin. Until then Rebind builds no map, and Decide
        /// reports evidence_pending for entries it cannot settle by other means.
        /// </summary>
        public static bool Ready { get; private set; }

        /// <summary>
        /// Coroutine that analyses one assembly per yielded frame to spread the cost. Only plugins
        /// with a live instance are used, a shared assembly is analysed once, and this mod's own
        /// assembly is skipped; an assembly that throws is logged and left out of Reads.
        /// </summary>
        public static IEnumerator Run()
        {
            var plugins = BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                .Where(p => p.Instance != null).ToList();
            var seen = new HashSet<Assembly>();
            var watch = Stopwatch.StartNew();

            foreach (PluginInfo plugin in plugins)
            {
                Assembly asm = plugin.Instance.GetType().Assembly;
                if (asm == typeof(ApplyAnalyzer).Assembly || !seen.Add(asm)) continue;

                // One assembly per frame.
                try { Reads[asm] = AnalyzeAssembly(asm, plugin.Location); }
                catch (Exception ex) { Plugin.Log.LogDebug("[Ultimate SCM] Analysis of " + plugin.Metadata.Name + " skipped: " + ex.Message); }
                yield return null;
            }

            // Ready must be true before Rebind so the collected reads are bound, and the revision
            // reset makes that Rebind do its work even if the catalog is unchanged since an
            // earlier call.
            Ready = true;
            _boundRevision = -1;
            Rebind();
            // seen counts every distinct assembly visited, including those whose analysis threw.
            Plugin.Log.LogInfo($"[Ultimate SCM] Analysis of {seen.Count} mods finished in {watch.ElapsedMilliseconds} ms.");
        }

        /// <summary>Resolves every catalogued field the analysis found; everything else keeps its
        /// manual tag or stays unknown.</summary>
        public static void Rebind()
        {
            // Rebind does nothing while the catalog revision is unchanged, so callers can invoke
            // it freely.
            if (_boundRevision == ConfigCatalog.Revision) return;
            _boundRevision = ConfigCatalog.Revision;

            var map = new Dictionary<ConfigEntryBase, Found>();
            // Before Run finishes the map stays empty, and every entry falls through to the
            // evidence in Decide that does not depend on code reads.
            if (Ready)
            {
                foreach (var bundle in Reads)
                {
                    foreach (FieldRead read in bundle.Value)
                    {
                        // The field value is read at bind time, so the current entry object is
                        // used. When no owner instance is found the result is null and the read is
                        // dropped.
                        ConfigEntryBase entry = ReadField(read.Field);
                        if (entry == null) continue;
                        // Several fields or assemblies may hold the same entry object, so their
                        // reads merge into one Found.
                        if (!map.TryGetValue(entry, out Found f)) map[entry] = f = new Found();
                        f.Ctx |= read.Context;
                        if ((read.Context & Ctx.Live) != 0) f.LiveEvidence ??= read.Evidence;

                        // The worst non-live context, with the method that produced it.
                        Ctx worst = read.Context & ~Ctx.Live;
                        // Example: reads with contexts WorldLoad and then GameStart|Live give
                        // worst values WorldLoad, then GameStart. Rank 3 beats 0, then 4 beats 3,
                        // so OtherCtx ends as GameStart with the second read's evidence.
                        if (worst != Ctx.None && Worse(f.OtherCtx, worst)) { f.OtherCtx = worst; f.OtherEvidence = read.Evidence; }
                    }
                }
            }

            foreach (EntryInfo info in ConfigCatalog.All)
            {
                // Entries without a Local entry object are left untouched.
                if (info.Local == null) continue;
                Decide(info, map);
            }
        }

        private static bool Worse(Ctx current, Ctx candidate) => Rank(candidate) > Rank(current);

        /// <summary>
        /// Orders contexts by how much a change costs: GameStart 4, WorldLoad 3, Unknown 2, Live 1,
        /// None 0. With several flags set the highest one wins, so GameStart|Live ranks 4.
        /// </summary>
        private static int Rank(Ctx c) => (c & Ctx.GameStart) != 0 ? 4 : (c & Ctx.WorldLoad) != 0 ? 3 : (c & Ctx.Unknown) != 0 ? 2 : (c & Ctx.Live) != 0 ? 1 : 0;

        /// <summary>
        /// Sets Apply, ApplyEvidence and ApplyEvidenceArg from the first rule that yields a result;
        /// where a method is involved, the argument names it as Type.Method.
        /// </summary>
        private static void Decide(EntryInfo e, Dictionary<ConfigEntryBase, Found> map)
        {
            // 1. The author's explicit tag is the strongest signal there is.
            ApplyMode authored = AuthorTag(e.Local);
            if (authored != ApplyMode.Unknown)
            {
                e.Apply = authored; e.ApplyEvidence = "evidence_author"; e.ApplyEvidenceArg = "";
                return;
            }

            // Null when no loaded plugin instance has this GUID; both listener checks are then
            // skipped.
            Assembly owner = OwnerAssembly(e.ModGuid);

            // 2. A SettingChanged subscriber the mod itself registered is proof positive that the
            // game acts on the value during play - decisive on its own. Restricted to ConfigEntry
            // events: ConfigFile.SettingChanged is shared by every entry in the file, so a listener
            // found there belongs to a neighbour.
            string subscriber = owner == null ? null : FindListener(e.Local, e.Local.GetType(), owner);
            if (subscriber != null)
            {
                e.Apply = ApplyMode.Live; e.ApplyEvidence = "evidence_listener"; e.ApplyEvidenceArg = subscriber;
                return;
            }

            // 3. A documented hint that the option needs a restart.
            if (e.HintRequiresRestart) { e.Apply = ApplyMode.RestartGame; e.ApplyEvidence = "evidence_comment"; e.ApplyEvidenceArg = ""; return; }

            // 4. Code that reads this exact entry, attributed to the context it runs in.
            if (map.TryGetValue(e.Local, out Found f))
            {
                // Any live read wins over startup or load reads, since the value is used during
                // play. When start or load reads also exist, the result is marked partial.
                if ((f.Ctx & Ctx.Live) != 0)
                {
                    e.Apply = ApplyMode.Live;
                    bool partial = (f.Ctx & (Ctx.GameStart | Ctx.WorldLoad)) != 0;
                    e.ApplyEvidence = partial ? "evidence_read_partial" : "evidence_read_live";
                    // Example: a live read in Plugin.Update plus a start read in Plugin.Awake
                    // gives evidence_read_partial with the argument "Plugin.Update /
                    // Plugin.Awake".
                    e.ApplyEvidenceArg = partial ? (f.LiveEvidence + " / " + (f.OtherEvidence ?? f.LiveEvidence)) : f.LiveEvidence;
                    return;
                }
                // Set before the branches so each of the three outcomes below names the method
                // behind the highest-ranked context.
                e.ApplyEvidenceArg = f.OtherEvidence ?? "";
                // GameStart is checked first, so an entry read both at startup and on world load
                // needs a restart.
                if ((f.Ctx & Ctx.GameStart) != 0) { e.Apply = ApplyMode.RestartGame; e.ApplyEvidence = "evidence_read_start"; return; }
                if ((f.Ctx & Ctx.WorldLoad) != 0) { e.Apply = ApplyMode.Relog; e.ApplyEvidence = "evidence_read_world"; return; }
                // Read only in a context that could not be attributed.
                e.Apply = ApplyMode.Unknown; e.ApplyEvidence = "evidence_read_unknown";
                return;
            }

            // 5. Nobody in the code reads this entry object - a listener on its whole file is the
            // last evidence left.
            string fileSubscriber = owner == null ? null : FindListener(e.Local.ConfigFile, typeof(ConfigFile), owner);
            if (fileSubscriber != null)
            {
                e.Apply = ApplyMode.Live; e.ApplyEvidence = "evidence_file_listener"; e.ApplyEvidenceArg = fileSubscriber;
                return;
            }

            e.Apply = ApplyMode.Unknown;
            e.ApplyEvidence = Ready ? "evidence_not_found" : "evidence_pending";
            e.ApplyEvidenceArg = "";
        }

        private static ApplyMode AuthorTag(ConfigEntryBase entry)
        {
            // Tags are matched case-insensitively after trimming, non-string tags are ignored, and
            // the first recognised tag wins.
            foreach (object tag in entry.Description?.Tags ?? Array.Empty<object>())
            {
                switch ((tag as string)?.Trim().ToLowerInvariant())
                {
                    case "scm:live": return ApplyMode.Live;
                    case "scm:relog": return ApplyMode.Relog;
                    case "scm:restart": return ApplyMode.RestartGame;
                }
            }
            return ApplyMode.Unknown;
        }

        /// <summary>Names the mod's own method which subscribes to SettingChanged, or null. Listeners
        /// registered by frameworks are ignored - they watch their own configs, and counting them
        /// would brand an unrelated mod live. With type, the target object's declared
        /// SettingChanged; with a ConfigFile, the file-level event.</summary>
        private static string FindListener(object target, Type type, Assembly owner)
        {
            if (target == null) return null;
            // The event's delegate is read from a field of the same name; a missing field or a
            // null value means there are no subscribers.
            FieldInfo ev = type.GetField("SettingChanged", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (ev?.GetValue(target) is not Delegate multicast) return null;

            // Returns the first subscriber declared in the owning mod's assembly; lambdas and
            // closures are reported under their enclosing type by CleanName.
            foreach (Delegate d in multicast.GetInvocationList())
            {
                MethodInfo m = d.Method;
                Type t = m?.DeclaringType;
                if (t == null || t.Assembly != owner) continue;
                string ns = t.Namespace ?? "";
                // Subscribers in types under these namespace prefixes are passed over, even inside
                // the owner assembly.
                if (ns.StartsWith("ServerSync", StringComparison.Ordinal) || ns.StartsWith("Jotunn", StringComparison.Ordinal)) continue;
                return CleanName(t) + "." + m.Name;
            }
            return null;
        }

        private static Assembly OwnerAssembly(string guid)
        {
            // Looks the plugin up by GUID in the chainloader's table of loaded plugins.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info.Instance != null)
                return info.Instance.GetType().Assembly;
            return null;
        }

        // ---------------------------------------------------------- enumeration --

        private static List<FieldRead> AnalyzeAssembly(Assembly asm, string path)
        {
            var result = new List<FieldRead>();
            using AssemblyDefinition cecil = AssemblyDefinition.ReadAssembly(path,
                new ReaderParameters { ReadSymbols = false, InMemory = true });
            ModuleDefinition module = cecil.MainModule;

            // Only methods with IL bodies are scanned; GetTypes includes nested types, so lambda
            // closures and iterator classes take part too.
            var methods = module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody).ToList();

            // Every call, virtual call and constructor call: config-value reads together with the
            // field their receiver comes from, and calls into this module, so that a method's
            // context can be traced from its callers.
            var localCalls = new Dictionary<MethodDefinition, List<MethodDefinition>>();
            var reads      = new List<(FieldDefinition field, MethodDefinition method)>();

            foreach (MethodDefinition method in methods)
            {
                foreach (Instruction inst in method.Body.Instructions)
                {
                    // Newobj is included so that constructors also join the call graph as callees.
                    if (inst.OpCode.Code != Code.Call && inst.OpCode.Code != Code.Callvirt && inst.OpCode.Code != Code.Newobj) continue;
                    if (!(inst.Operand is MethodReference mr)) continue;
                    if (IsConfigRead(mr))
                    {
                        FieldDefinition receiverField = ReceiverField(inst);
                        // Reads whose receiver does not reduce to one field, such as a local
                        // variable or a parameter, are dropped.
                        if (receiverField != null) reads.Add((receiverField, method));
                    }
                    else if (ResolveLocal(mr, module) is MethodDefinition callee)
                    {
                        if (!localCalls.TryGetValue(callee, out List<MethodDefinition> callers)) localCalls[callee] = callers = new List<MethodDefinition>();
                        callers.Add(method);
                    }
                }
            }

            // Base contexts come from how a method is registered; finalCtx starts as a copy of
            // them and then gains the propagated contexts.
            var baseCtx = methods.ToDictionary(m => m, m => BaseContext(m, asm));
            var finalCtx = new Dictionary<MethodDefinition, Ctx>(baseCtx);

            // Callers pass their context on to the methods they call, until nothing changes or
            // the pass limit is reached.
            for (int pass = 0; pass < 12; pass++)
            {
                // Each pass sets every non-root method's context to the OR of its callers' current
                // contexts, so a context moves at least one call level per pass. Chains deeper
                // than the pass limit may stop partway.
                bool changed = false;
                foreach (MethodDefinition method in methods)
                {
                    if (baseCtx[method] != Ctx.None) continue; // registration roots stay authoritative
                    Ctx fromCallers = Ctx.None;
                    if (localCalls.TryGetValue(method, out List<MethodDefinition> callers))
                        foreach (MethodDefinition c in callers) fromCallers |= finalCtx.TryGetValue(c, out Ctx cc) ? cc : Ctx.None;
                    if (fromCallers != finalCtx[method]) { finalCtx[method] = fromCallers; changed = true; }
                }
                if (!changed) break;
            }

            foreach ((FieldDefinition field, MethodDefinition method) in reads)
            {
                // A read in a method that no root reaches, directly or through callers, is kept as
                // Unknown rather than dropped.
                Ctx ctx = finalCtx.TryGetValue(method, out Ctx c) && c != Ctx.None ? c : Ctx.Unknown;
                // Maps the Cecil field to the loaded runtime field; if no type or field is found,
                // the read is dropped.
                FieldInfo fi = RuntimeField(asm, field);
                if (fi != null) result.Add(new FieldRead
                {
                    Field = fi,
                    Context = ctx,
                    Evidence = CleanName(method.DeclaringType) + "." + method.Name
                });
            }

            return result;
        }

        private static bool IsConfigRead(MethodReference mr)
        {
            TypeReference dt = mr.DeclaringType;
            if (dt == null || dt.Namespace != "BepInEx.Configuration") return false;
            // Generic ConfigEntry types carry the `1 arity suffix in their metadata name; for
            // these, only the Value getter counts as a read.
            if (dt.Name.StartsWith("ConfigEntry`1", StringComparison.Ordinal)) return mr.Name == "get_Value";
            return dt.Name == "ConfigEntryBase" && (mr.Name == "get_BoxedValue" || mr.Name == "GetSerializedValue");
        }

        /// <summary>Where a read's receiver comes from, when that can be reduced to one field: a
        /// field load directly before the call, or a getter of at most six instructions whose
        /// first field load names it. Anything deeper is not followed.</summary>
        private static FieldDefinition ReceiverField(Instruction call)
        {
            // The Value and BoxedValue getters and GetSerializedValue take no arguments, so the
            // receiver is whatever the instruction right before the call pushed.
            Instruction load = call.Previous;
            if (load == null) return null;
            // Example: ldsfld Plugin::speed followed by callvirt ConfigEntry`1::get_Value yields
            // the field speed.
            if (load.OpCode.Code == Code.Ldsfld || load.OpCode.Code == Code.Ldfld) return Resolve(load.Operand as FieldReference);
            if ((load.OpCode.Code == Code.Call || load.OpCode.Code == Code.Callvirt) && load.Operand is MethodReference get
                && get.Name.StartsWith("get_", StringComparison.Ordinal))
            {
                // Only tiny getters are followed.
                MethodDefinition def; try { def = get.Resolve(); } catch { return null; }
                // Larger getters are treated as not reducible to one field.
                if (def == null || !def.HasBody || def.Body.Instructions.Count > 6) return null;
                // The first field load in the getter is taken, even when the getter loads more
                // than one field.
                foreach (Instruction i in def.Body.Instructions)
                    if (i.OpCode.Code == Code.Ldsfld || i.OpCode.Code == Code.Ldfld) return Resolve(i.Operand as FieldReference);
            }
            return null;
        }

        private static FieldDefinition Resolve(FieldReference fr)
        {
            if (fr == null) return null;
            // Resolution can throw when a referenced assembly cannot be found, and the field is
            // then treated as unknown.
            try { return fr.Resolve(); } catch { return null; }
        }

        private static MethodDefinition ResolveLocal(MethodReference mr, ModuleDefinition module)
        {
            // Only calls whose declaring type lives in the scanned module join the call graph;
            // calls into the game or other assemblies are ignored.
            if (!(mr.DeclaringType?.Scope is ModuleDefinition m) || m != module) return null;
            try { return mr.Resolve(); } catch { return null; }
        }

        private static Ctx BaseContext(MethodDefinition m, Assembly asm)
        {
            // A static constructor runs at most once per process, so reads in it need a restart.
            if (m.Name == ".cctor") return Ctx.GameStart;

            (bool harmony, bool transpiler, string target) = HarmonyTarget(m);
            if (harmony)
            {
                if (transpiler) return Ctx.GameStart; // one IL rewrite holds until the game next starts
                // A patch whose HarmonyPatch attributes do not give both a type and a method name
                // is Unknown.
                if (target == null) return Ctx.Unknown;
                return GameStartTargets.Contains(target) ? Ctx.GameStart
                     : WorldLoadTargets.Contains(target) ? Ctx.WorldLoad
                     : Ctx.Live;
            }

            bool ownPlugin = IsPluginType(m.DeclaringType, asm);
            // Lifecycle methods and constructors of the mod's own BaseUnityPlugin subclass are
            // treated as startup code.
            if (ownPlugin && (m.Name == "Awake" || m.Name == "Start" || m.Name == "OnEnable" || m.IsConstructor))
                return Ctx.GameStart;
            if (LiveMethodNames.Contains(m.Name)) return Ctx.Live;

            // None means the method's context will come only from its callers.
            return Ctx.None;
        }

        private static (bool isHarmony, bool isTranspiler, string target) HarmonyTarget(MethodDefinition m)
        {
            PatchInfo typeLevel = FindHarmonyPatch(m.DeclaringType.CustomAttributes);
            PatchInfo methodLevel = FindHarmonyPatch(m.CustomAttributes);
            bool conventional = m.CustomAttributes.Any(a => a.AttributeType.Name is "HarmonyPrefix" or "HarmonyPostfix" or "HarmonyTranspiler" or "HarmonyFinalizer");
            bool conventionalName = m.Name is "Prefix" or "Postfix" or "Transpiler" or "Finalizer";
            bool transp = m.Name == "Transpiler" || m.CustomAttributes.Any(a => a.AttributeType.Name == "HarmonyTranspiler");
            // A method counts as a patch when it has its own HarmonyPatch attribute, or when its
            // type has one and the method is a Prefix, Postfix, Transpiler or Finalizer by name or
            // by attribute.
            if (methodLevel == null && (typeLevel == null || !(conventional || conventionalName)))
                return (false, false, null);
            // Method-level values take precedence; for example, a class with
            // [HarmonyPatch(typeof(Player), "Awake")] and a Postfix gives the target
            // "Player.Awake", which falls in WorldLoadTargets.
            string type = methodLevel?.type ?? typeLevel?.type;
            string name = methodLevel?.name ?? typeLevel?.name;
            return (true, transp, type == null || name == null ? null : type + "." + name);
        }

        private static PatchInfo FindHarmonyPatch(IEnumerable<CustomAttribute> attrs)
        {
            PatchInfo patch = null;
            foreach (CustomAttribute a in attrs)
            {
                if (a.AttributeType.Name != "HarmonyPatch") continue;
                patch ??= new PatchInfo();
                foreach (CustomAttributeArgument arg in a.ConstructorArguments)
                {
                    // Across all HarmonyPatch attributes on the member, the first Type argument
                    // becomes the type and the first string becomes the method name; argument
                    // arrays and other values are ignored.
                    if (arg.Value is TypeReference tr && patch.type == null) patch.type = tr.Name;
                    else if (arg.Value is string s && patch.name == null) patch.name = s;
                }
            }
            return patch;
        }

        private sealed class PatchInfo { public string type, name; }

        private static bool IsPluginType(TypeDefinition t, Assembly asm)
        {
            Type rt = RuntimeType(asm, t);
            return rt != null && typeof(BaseUnityPlugin).IsAssignableFrom(rt);
        }

        private static Type RuntimeType(Assembly asm, TypeReference t)
        {
            // Cecil separates nested type names with '/' and reflection with '+'; a lookup that
            // throws yields null.
            try { return asm.GetType(t.FullName.Replace('/', '+')); } catch { return null; }
        }

        private static FieldInfo RuntimeField(Assembly asm, FieldDefinition f)
        {
            Type owner = RuntimeType(asm, f.DeclaringType);
            // Searches both instance and static fields of any visibility, by the name Cecil
            // reported.
            return owner?.GetField(f.Name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        private static ConfigEntryBase ReadField(FieldInfo f)
        {
            try
            {
                // Only fields whose type is ConfigEntryBase or a subclass are read.
                if (!typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)) return null;
                if (f.IsStatic) return f.GetValue(null) as ConfigEntryBase;
                // Instance fields need an object, supplied by FindInstance; without one the read
                // yields nothing.
                object owner = FindInstance(f.DeclaringType);
                return owner == null ? null : f.GetValue(owner) as ConfigEntryBase;
            }
            catch { return null; }
        }

        private static object FindInstance(Type t)
        {
            // Returns the first loaded plugin instance of the type, otherwise the first static
            // singleton field or property among these names whose type fits; null when neither is
            // found.
            foreach (PluginInfo p in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                if (p.Instance != null && t.IsInstanceOfType(p.Instance)) return p.Instance;

            foreach (string name in new[] { "Instance", "instance", "_instance", "m_instance", "Plugin" })
            {
                FieldInfo fi = t.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null && t.IsAssignableFrom(fi.FieldType)) return fi.GetValue(null);
                PropertyInfo pi = t.GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi != null && t.IsAssignableFrom(pi.PropertyType)) return pi.GetValue(null, null);
            }
            return null;
        }

        private static string CleanName(TypeReference t)
        {
            string n = t.Name;
            // Lambdas, closures and iterators live in nested types whose names start with '<'.
            // Walking out to the first enclosing type with a normal name gives a readable name
            // such as Plugin.
            while (n.StartsWith("<", StringComparison.Ordinal) && t.DeclaringType != null) { t = t.DeclaringType; n = t.Name; }
            return n;
        }

        private static string CleanName(Type t)
        {
            while (t.Name.StartsWith("<", StringComparison.Ordinal) && t.DeclaringType != null) t = t.DeclaringType;
            return t.Name;
        }
    }
}
