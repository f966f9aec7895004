using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UltimateSCM.Core;
using UltimateSCM.Localization;
using UltimateSCM.Util;
using UnityEngine;

namespace UltimateSCM.Net
{
    /// <summary>
    /// Lado cliente de la sincronización: aplica los valores que impone el servidor,
    /// guarda copia de los valores locales y los restaura al desconectarse.
    /// </summary>
    public static class SyncClient
    {
        public static SessionMode Mode { get; private set; } = SessionMode.Offline;
        public static AccessPolicy Policy { get; private set; } = new AccessPolicy();
        public static bool IsAdmin { get; private set; }

        /// <summary>Protocolo del servidor si difiere del mío; 0 si coincide o no hay datos.</summary>
        public static int ServerProtocolMismatch { get; private set; }

        /// <summary>La sesión o sus copias de seguridad han cambiado.</summary>
        public static event Action Changed;

        /// <summary>Respuesta del servidor: aceptado, mensaje y detalle.</summary>
        public static event Action<bool, string, string> Result;

        /// <summary>Host jugando solo: nadie más conectado y el servidor no está abierto.</summary>
        public static bool SoloHost { get; private set; }

        private static readonly Dictionary<string, string> ServerValues = new Dictionary<string, string>();

        /// <summary>id de la entrada → mod que la sincroniza por su cuenta, según el servidor.</summary>
        private static readonly Dictionary<string, string> ExternalByServer = new Dictionary<string, string>();

        /// <summary>Entradas que el servidor marca como espejo.</summary>
        private static readonly HashSet<string> MirrorIds = new HashSet<string>();

        /// <summary>
        /// id to the player's value before the server forced it. Its presence marks an entry as
        /// forced unless it is a mirror.
        /// </summary>
        private static readonly Dictionary<string, string> Backups = new Dictionary<string, string>();
        /// <summary>
        /// Config file to its original SaveOnConfigSet. Its presence also means the revert handler
        /// is attached.
        /// </summary>
        private static readonly Dictionary<ConfigFile, bool> SaveFlags = new Dictionary<ConfigFile, bool>();

        /// <summary>
        /// Valor de cada entrada local la primera vez que se ve en esta partida; si ya había copia
        /// de seguridad, el valor de esa copia. Sirve para saber qué requiere reiniciar el juego.
        /// </summary>
        private static readonly Dictionary<string, string> GameBaseline = new Dictionary<string, string>();

        /// <summary>
        /// Valor de cada entrada local al entrar en el mundo. Sirve para saber qué requiere volver a entrar.
        /// </summary>
        private static readonly Dictionary<string, string> WorldBaseline = new Dictionary<string, string>();

        /// <summary>
        /// Total pending at the last notice. CaptureWorldBaseline resets it to 0.
        /// </summary>
        private static int _lastNotifiedPending;

        /// <summary>Mods presentes en los dos lados con distinta versión, recibidos con la instantánea.</summary>
        public static List<(string Name, string Server, string Mine)> ModVersionMismatch { get; private set; } = new List<(string, string, string)>();

        /// <summary>Mods del servidor que faltan en este cliente, recibidos con la instantánea.</summary>
        public static List<(string Name, string Version)> ModsMissing { get; private set; } = new List<(string, string)>();

        /// <summary>Metadatos del valor del servidor: por quién y cuándo.</summary>
        private static readonly Dictionary<string, EntryMeta> MetaById = new Dictionary<string, EntryMeta>();

        /// <summary>Cambios del servidor pendientes de aplicar, recibidos con la instantánea.</summary>
        public static List<(string Id, string Key, ApplyMode Apply)> ServerPending { get; private set; } = new List<(string, string, ApplyMode)>();
        /// <summary>
        /// -1 makes the first Update run the catalog branch unless the revision is also -1.
        /// </summary>
        private static int _catalogRevision = -1;

        /// <summary>
        /// devcommands: con él desactivado (el modo "ver como juegan normal") el panel no
        /// ofrece herramientas de admin. Si no se puede leer, true.
        /// </summary>
        public static bool CheatsOn { get; private set; } = true;

        /// <summary>
        /// The mode last seen by RefreshEnvironment. A change bypasses the throttle.
        /// </summary>
        private static SessionMode _envMode = SessionMode.Offline;

        /// <summary>Reversiones seguidas por entrada: inicio de la ventana y cuenta.</summary>
        private static readonly Dictionary<string, (float WindowStart, int Count)> RevertBursts =
            new Dictionary<string, (float, int)>();

        /// <summary>
        /// Zero means no restore is scheduled; otherwise it holds the unscaled time at which
        /// RestoreAll runs.
        /// </summary>
        private static float _restoreAt;
        /// <summary>Instante en que se pre-aplicó el caché antes de entrar al mundo.</summary>
        private static float _preAppliedAt;
        /// <summary>
        /// Greater than zero while this class writes values itself.
        /// </summary>
        private static int _applyDepth;
        /// <summary>
        /// Set when shutdown happens with ZNet still alive; Update does nothing until ZNet is gone.
        /// </summary>
        private static bool _shutdown;

        private static bool _backupDirty;
        private static float _connectedAt, _nextRequest;
        private static int _requests;
        private const float RequestTimeout = 3f, RetryEvery = 5f;
        private const int MaxRequests = 3;
        /// <summary>
        /// Must equal the first int of the server's snapshot; any other value ends synchronisation.
        /// </summary>
        private const int ProtocolVersion = Protocol.Version;
        private const float CatalogScanInterval = 5f;
        private const float CacheSaveDebounce = 2f;
        /// <summary>
        /// Offsets below 5 s in either direction are ignored.
        /// </summary>
        private const long ClockSlackSeconds = 5;
        /// <summary>
        /// The window starts at the first revert and is not extended by later ones.
        /// </summary>
        private const float RevertBurstWindow = 2f;
        private const int RevertBurstLimit = 5;

        private static bool _cacheDirty;
        private static float _nextCacheSave;
        private static float _nextCatalogScan;

        /// <summary>"Novedades del servidor": lo configurado desde la última vez que cerraste el panel (baseline por servidor, en disco).</summary>
        private static Dictionary<string, string> _seen;
        private static string _seenKey;
        private static bool _announceNews;

        /// <summary>
        /// The lookup happens once even when the field is missing.
        /// </summary>
        private static FieldInfo _openServerField;
        private static bool _openServerLooked;

        private static void RefreshEnvironment()
        {
            // Outside host or synced client there is nothing to read, so SoloHost is reset.
            if (Mode != SessionMode.Host && Mode != SessionMode.ClientSynced)
            {
                SoloHost = false;
                _envMode = Mode;
                return;
            }
            // Rechecked at most every 0.25 s while the mode is unchanged.
            if (_envMode == Mode && Time.unscaledTime < _nextEnvCheck) return;
            _envMode = Mode;
            _nextEnvCheck = Time.unscaledTime + EnvCheckInterval;
            RefreshCheats();
            SoloHost = Mode == SessionMode.Host && ComputeSolo();
        }

        /// <summary>Host no dedicado, sin jugadores conectados y con el servidor cerrado.</summary>
        private static bool ComputeSolo()
        {
            if (Mode != SessionMode.Host) return false;
            var zn = ZNet.instance;
            if (zn == null) return false;
            // Any exception means not solo.
            try
            {
                if (zn.IsDedicated()) return false;
                if (zn.GetPeers().Count > 0) return false;
                if (!_openServerLooked)
                {
                    _openServerLooked = true;
                    _openServerField = AccessTools.Field(typeof(ZNet), "m_openServer");
                }
                // A missing m_openServer field counts as a closed server.
                if (_openServerField != null && _openServerField.GetValue(zn) is bool open && open) return false;
            }
            catch { return false; }
            return true;
        }

        /// <summary>Entradas forzadas ahora mismo: con copia de seguridad y sin ser espejo.</summary>
        public static int ForcedCount => Backups.Keys.Count(id => !MirrorIds.Contains(id));

        /// <summary>
        /// Lee si devcommands está activo; si no hay forma de leerlo, se da por activo.
        /// </summary>
        private static void RefreshCheats()
        {
            bool was = CheatsOn;
            try
            {
                if (!_cheatsLooked)
                {
                    _cheatsLooked = true;
                    _consoleType = typeof(ZNet).Assembly.GetType("Console", false) ?? AccessTools.TypeByName("Console");
                    if (_consoleType != null)
                    {
                        // Console.instance puede ser propiedad o campo según la versión.
                        _consoleInstanceProp = _consoleType.GetProperty("instance",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
                        if (_consoleInstanceProp == null)
                            _consoleInstanceField = AccessTools.Field(_consoleType, "instance")
                                ?? AccessTools.Field(_consoleType, "m_instance");
                        _cheatsMethod = AccessTools.Method(_consoleType, "IsCheatsEnabled", Type.EmptyTypes);
                        _cheatField = AccessTools.Field(_consoleType, "m_cheat");
                    }
                    // Una línea de diagnóstico: deja ver qué se ha resuelto en el log del mod.
                    Plugin.Log.LogInfo("[Ultimate SCM] devcommands reader: console=" + (_consoleType != null)
                        + ", instance=" + (_consoleInstanceProp != null ? "property" : _consoleInstanceField != null ? "field" : "none")
                        + ", IsCheatsEnabled=" + (_cheatsMethod != null ? (_cheatsMethod.IsStatic ? "static" : "instance") : "none")
                        + ", m_cheat=" + (_cheatField != null ? (_cheatField.IsStatic ? "static" : "instance") : "none"));
                }
                object inst = null;
                try { inst = _consoleInstanceProp != null ? _consoleInstanceProp.GetValue(null, null) : _consoleInstanceField != null ? _consoleInstanceField.GetValue(null) : null; }
                catch { }
                bool found = false, result = false;
                // The method and the field are combined with OR: either one reporting true turns
                // cheats on.
                if (_cheatsMethod != null && (_cheatsMethod.IsStatic || inst != null))
                {
                    // found is set before the call, so a read that throws still counts as a
                    // reading of false.
                    try { found = true; if (_cheatsMethod.Invoke(_cheatsMethod.IsStatic ? null : inst, null) is bool b && b) result = true; }
                    catch { }
                }
                if (_cheatField != null && (_cheatField.IsStatic || inst != null))
                {
                    try { found = true; if (_cheatField.GetValue(_cheatField.IsStatic ? null : inst) is bool f && f) result = true; }
                    catch { }
                }
                // A reading sets CheatsOn to its value. If no reader was found at all, CheatsOn
                // stays true and a warning is logged once. If readers exist but none could be
                // used, CheatsOn becomes false.
                if (found)
                    // Hay lectura: manda lo que diga. CheatsOn=false cierra las herramientas de admin.
                    CheatsOn = result;
                else if (_cheatsMethod == null && _cheatField == null)
                {
                    CheatsOn = true;
                    if (!_cheatsLogged)
                    {
                        _cheatsLogged = true;
                        Plugin.Log.LogWarning("[Ultimate SCM] Could not read the devcommands state from this Valheim version: admin tools stay always on.");
                    }
                }
                else CheatsOn = false;
            }
            catch { CheatsOn = true; }
            if (CheatsOn != was)
                Plugin.Log.LogInfo("[Ultimate SCM] devcommands " + (CheatsOn ? "ON: admin tools enabled." : "OFF: admin tools disabled (you see what players see)."));
        }

        private static bool _cheatsLooked, _cheatsLogged;
        private static float _nextEnvCheck;
        private const float EnvCheckInterval = 0.25f;
        private static Type _consoleType;
        private static FieldInfo _consoleInstanceField;
        private static PropertyInfo _consoleInstanceProp;
        private static MethodInfo _cheatsMethod;
        private static FieldInfo _cheatField;

        /// <summary>Por frame: detecta el modo de sesión, restaura, guarda el caché y pide la instantánea al servidor.</summary>
        public static void Update()
        {
            RefreshEnvironment();
            var zn = ZNet.instance;
            if (_shutdown)
            {
                if (zn != null) return; // esperando a que el juego termine de soltarlo
                _shutdown = false;
            }
            // A client that is ClientSynced or ClientNoMod stays there while ZNet exists. Any
            // other connected client state becomes ClientWaiting, which drives the snapshot
            // requests below.
            SessionMode mode =
                zn == null ? SessionMode.Offline :
                zn.IsServer() ? SessionMode.Host :
                Mode == SessionMode.ClientSynced || Mode == SessionMode.ClientNoMod ? Mode :
                SessionMode.ClientWaiting;
            if (mode != Mode)
            {
                // The restore runs one second after going offline, and only if session state
                // remains. OnMainMenu can run it earlier.
                if (mode == SessionMode.Offline && HasSessionState) _restoreAt = Time.unscaledTime + 1f;
                if (mode == SessionMode.ClientWaiting) { _connectedAt = Time.unscaledTime; _requests = 0; _nextRequest = 0f; }
                Mode = mode;
                // Host and Offline count as admin. A client's admin flag comes from the snapshot.
                IsAdmin = Mode == SessionMode.Host || Mode == SessionMode.Offline;
                if (Mode == SessionMode.Host) Policy = SyncServer.Policy;
                if (Mode == SessionMode.Offline)
                {
                    // Leaving the world drops the relog baseline, the protocol notice and the
                    // pending news greeting.
                    WorldBaseline.Clear();
                    ServerProtocolMismatch = 0;
                    _announceNews = false;
                }
                // _envMode now differs from Mode, so this call skips the 0.25 s throttle and
                // recomputes SoloHost and the devcommands state at once.
                RefreshEnvironment();
                Changed?.Invoke();
            }

            if (_restoreAt > 0f && Time.unscaledTime >= _restoreAt) RestoreAll();
            // Caché pre-aplicado pero la conexión no llegó a completarse: se deshace pasados 90 s.
            if (Mode == SessionMode.Offline && _preAppliedAt > 0f && zn == null && Time.unscaledTime - _preAppliedAt > 90f)
                RestoreAll();

            // The crash backup is recovered before the game baseline is captured. That way the
            // baseline records the player's own values, not server values left over from a crash.
            if (_catalogRevision != ConfigCatalog.Revision)
            {
                _catalogRevision = ConfigCatalog.Revision;
                if (Mode == SessionMode.Offline) RecoverCrashBackup();
                CaptureGameBaseline();
                // New local bindings may match server ids already received, so they are reconciled
                // as soon as they appear.
                if (Mode == SessionMode.ClientSynced) Reconcile();
            }

            // Escaneo periódico del catálogo local mientras se está sincronizado.
            if (Mode == SessionMode.ClientSynced && Time.unscaledTime >= _nextCatalogScan)
            {
                _nextCatalogScan = Time.unscaledTime + CatalogScanInterval;
                ConfigCatalog.RefreshLocal();
            }

            if (_cacheDirty && Time.unscaledTime >= _nextCacheSave) SaveServerCache();

            // El aviso de novedades sale cuando el jugador ya es jugador (este Update corre también en el menú principal).
            if (_announceNews && Mode == SessionMode.ClientSynced && Player.m_localPlayer != null
                && MessageHud.instance != null)
            {
                _announceNews = false;
                int news = CountNews();
                if (news > 0)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        UiText.T("notice_news", news, Plugin.PanelHotkey.Value.ToString()), 0, null);
            }

            // Se pide la instantánea unas pocas veces; si el servidor no responde, se asume que
            // no tiene el mod y los configs vuelven a ser locales.
            if (Mode == SessionMode.ClientWaiting && Player.m_localPlayer != null && Time.unscaledTime >= _nextRequest)
            {
                // With a 3 s timeout, 5 s retries and 3 requests, a player already in the world
                // sends requests near 3, 8 and 13 s and gives up near 18 s. Nothing advances while
                // the local player is null.
                if (_requests >= MaxRequests)
                {
                    Mode = SessionMode.ClientNoMod;
                    IsAdmin = false;
                    Plugin.Log.LogInfo("[Ultimate SCM] The server did not answer — it seems to not have Ultimate SCM. Your configs stay local.");
                    // Mirror entries are restored too, since every backup is restored except
                    // externally synced ones.
                    RestoreForcedOnly();
                    Changed?.Invoke();
                }
                else if (Time.unscaledTime - _connectedAt > RequestTimeout)
                {
                    _requests++;
                    _nextRequest = Time.unscaledTime + RetryEvery;
                    // The request only goes out after the timeout, and _nextRequest spaces out the
                    // retries.
                    ZRoutedRpc.instance?.InvokeRoutedRPC(Protocol.ServerPeerId(), Protocol.Request, new ZPackage());
                }
            }
        }

        /// <summary>El servidor (este juego, host) recalcula cuando cambia su config file.</summary>
        public static void OnLocalServerChanged()
        {
            if (Mode == SessionMode.Host)
            {
                Policy = SyncServer.Policy;
                ServerPending = SyncServer.PendingRestart();
            }
            Changed?.Invoke();
        }

        public static bool ServerKnows(EntryInfo e) => ServerValues.ContainsKey(e.Id);

        /// <summary>Metadatos del valor efectivo del servidor; null si no hay o aún no llegaron.</summary>
        public static EntryMeta MetaOf(EntryInfo e)
        {
            if (e == null) return null;
            EntryMeta m;
            // The host reads its own metadata store; a waiting or modless client gets nothing.
            if (Mode == SessionMode.Host) return EntryMetaStore.TryGet(e.Id, out m) ? m : null;
            if (Mode != SessionMode.ClientSynced) return null;
            return MetaById.TryGetValue(e.Id, out m) ? m : null;
        }

        /// <summary>
        /// Fusiona metadatos del servidor corrigiendo el reloj: el servidor manda su instante actual y
        /// sus marcas de tiempo se reexpresan sobre el reloj local.
        /// </summary>
        private static void MergeMeta(long serverNow, List<KeyValuePair<string, EntryMeta>> items, bool replaceAll)
        {
            // The offset moves server timestamps onto the local clock. With server now 1010 and
            // local now 1000, off is 10 and a ChangedAt of 1005 becomes 995. A serverNow of 0
            // means no correction.
            long off = serverNow > 0 ? serverNow - EntryMetaStore.NowUtc : 0;
            if (Math.Abs(off) < ClockSlackSeconds) off = 0; // desfases pequeños se ignoran
            // A full snapshot replaces the metadata; incremental updates merge into it.
            if (replaceAll) MetaById.Clear();

            foreach (var kv in items)
            {
                var m = kv.Value;
                // Zero timestamps mean unset and are left unshifted.
                if (m.NoteAt > 0) m.NoteAt -= off;
                if (m.ChangedAt > 0) m.ChangedAt -= off;
                // Empty metadata removes the entry instead of storing it.
                if (m.IsEmpty) MetaById.Remove(kv.Key);
                else MetaById[kv.Key] = m;
            }
        }

        /// <summary>¿De las que me impone el servidor? Solo esas pueden ser "novedades".</summary>
        private static bool TracksNews(EntryInfo e) =>
            ServerValues.ContainsKey(e.Id) && !HiddenForMe(e) && e.Browsable
            && !e.IsOwnConfig && !SyncServer.IsSensitive(e) // las propias y los datos sensibles no pasan por aquí
            && (e.Local == null || IsServerImposed(e));

        /// <summary>
        /// An id missing from the seen baseline counts as news. A seen id counts only when the
        /// server value differs from what was seen.
        /// </summary>
        public static bool IsNews(EntryInfo e)
            => Mode == SessionMode.ClientSynced && _seen != null && TracksNews(e)
               && (!_seen.TryGetValue(e.Id, out var seen) || ServerValues.TryGetValue(e.Id, out var v) && v != seen);

        /// <summary>El valor que se vio la última vez; null si no hay.</summary>
        public static string SeenValue(EntryInfo e)
            => _seen != null && _seen.TryGetValue(e.Id, out var v) ? v : null;

        /// <summary>Cuántas opciones han cambiado desde la última vez (saludo al entrar).</summary>
        public static int CountNews()
            => Mode == SessionMode.ClientSynced && _seen != null ? ConfigCatalog.All.Count(IsNews) : 0;

        private static string SeenFile(string key) => Path.Combine(Path.Combine(Plugin.DataDir, "servers"), key + ".seen.json");

        /// <summary>
        /// Baseline de "lo visto" de cada servidor. Sin fichero (primera vez) = punto de partida: nada cuenta como novedad.
        /// </summary>
        private static void LoadSeen()
        {
            // With no server key, _seen stays null and news is off. A readable file enables the
            // greeting. A missing or unreadable file becomes a fresh baseline in which nothing is
            // news.
            _seen = null;
            _seenKey = JoinTracker.CurrentServerKey;
            if (_seenKey == null) return;
            try
            {
                string path = SeenFile(_seenKey);
                if (File.Exists(path) && MiniJson.ParseObject(File.ReadAllText(path))?.TryGetValue("values", out var v) == true
                    && v is Dictionary<string, object> vals)
                {
                    _seen = new Dictionary<string, string>();
                    foreach (var kv in vals) if (kv.Value is string s) _seen[kv.Key] = s;
                    _announceNews = true;
                    return;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Ultimate SCM] Unreadable 'seen' file: " + ex.Message); }
            MarkAllSeen();
        }

        /// <summary>El panel lo vio: lo que había como novedad pasa a ser baseline.</summary>
        public static void MarkSeen(IEnumerable<KeyValuePair<string, string>> values)
        {
            // Without a loaded baseline there is nothing to mark.
            if (_seen == null) return;
            foreach (var kv in values) _seen[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Baseline = lo que impone ahora el servidor, sin los datos sensibles; se guarda en disco.
        /// </summary>
        public static void MarkAllSeen()
        {
            // The key check keeps one server's baseline from being written into another server's
            // file.
            if (Mode != SessionMode.ClientSynced || _seenKey == null || _seenKey != JoinTracker.CurrentServerKey) return;
            _seen = new Dictionary<string, string>();
            foreach (var kv in ServerValues)
                if (!(ConfigCatalog.TryGet(kv.Key, out var e) && SyncServer.IsSensitive(e)))
                    _seen[kv.Key] = kv.Value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SeenFile(_seenKey)));
                var doc = new Dictionary<string, object>
                {
                    ["_info"] = "Ultimate SCM: this server's values the last time you closed the panel (to mark what the admin changed afterwards).",
                    ["savedUtc"] = EntryMetaStore.NowUtc,
                    ["values"] = new SortedDictionary<string, object>(_seen.ToDictionary(k => k.Key, k => (object)k.Value))
                };
                SafeFile.WriteAllText(SeenFile(_seenKey), MiniJson.Serialize(doc, pretty: true));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Ultimate SCM] Could not save the 'seen' file: " + ex.Message); }
        }

        // ------------------------------------------------------------------
        // Reglas de cliente
        // ------------------------------------------------------------------

        public static bool IsLockedOnServer(EntryInfo e)
        {
            // La autoridad es por entrada, no por servidor ni por proveedor.
            if (e.IsOwnConfig || Plugin.IsExcluded(e.ModGuid)) return false;
            return !Policy.IsUnlocked(e);
        }

        /// <summary>
        /// ¿Está oculto por la política? Solo cuenta con el servidor sincronizado o como host.
        /// </summary>
        public static bool IsHidden(EntryInfo e)
        {
            if (Mode != SessionMode.ClientSynced && Mode != SessionMode.Host) return false;
            return Policy.IsHidden(e) && !Policy.IsUnlocked(e);
        }

        /// <summary>Oculto para mí: lo propio y lo bloqueado por el servidor; el admin sí lo ve.</summary>
        public static bool HiddenForMe(EntryInfo e)
            => IsHidden(e) && !SeesAdminView && (e.IsOwnConfig || IsLockedOnServer(e));

        /// <summary>En sesión y sin actuar como admin, solo lo desbloqueado es editable.</summary>
        public static bool OwnConfigEditable(EntryInfo e)
            => (Mode == SessionMode.ClientSynced || Mode == SessionMode.Host) && !ActsAsAdmin
                ? Policy.IsUnlocked(e) : true;

        /// <summary>Vista de administración: con permisos y con devcommands si se exige.</summary>
        public static bool SeesAdminView => ActsAsAdmin;

        public static bool ActsAsAdmin =>
            IsAdmin && (Mode == SessionMode.Offline || CheatsOn || !Plugin.AdminNeedsDevcommands.Value);

        /// <summary>Admin de verdad pero sin devcommands: ve como un jugador normal hasta reactivarlos.</summary>
        public static bool AdminWaitingDevcommands => IsAdmin && !ActsAsAdmin;

        // ------------------------------------------------------------------
        // Autoridad del servidor en el valor del cliente
        // ------------------------------------------------------------------

        /// <summary>Se fuerza el valor del servidor: hay copia local y no es espejo.</summary>
        public static bool IsForced(EntryInfo e) => Backups.ContainsKey(e.Id) && !MirrorIds.Contains(e.Id);

        /// <summary>El servidor marca esta entrada como espejo.</summary>
        public static bool IsMirrored(EntryInfo e) => MirrorIds.Contains(e.Id);

        /// <summary>
        /// ¿El servidor impone su valor en esta entrada, forzado o como espejo?
        /// </summary>
        public static bool IsServerImposed(EntryInfo e) =>
            ServerValues.ContainsKey(e.Id) && (ShouldForce(e) || MirrorIds.Contains(e.Id));

        /// <summary>¿Se puede adoptar el valor del servidor en el fichero local?</summary>
        public static bool CanAdopt(EntryInfo e) =>
            e.Local != null && ServerValues.ContainsKey(e.Id) && (ShouldForce(e) || MirrorIds.Contains(e.Id));

        /// <summary>Mod que sincroniza esta entrada por su cuenta; null si ninguno.</summary>
        public static string ExternalSyncOf(EntryInfo e) => e.ExternalSync ?? (ExternalByServer.TryGetValue(e.Id, out var g) ? g : null);

        /// <summary>
        /// Mods detectados como propietarios de su propia sincronización: revierten los cambios
        /// locales mientras se está conectado. Se persiste entre sesiones para no tener que volver a detectarlos.
        /// </summary>
        private static HashSet<string> _selfSynced;

        /// <summary>Lee la lista persistida la primera vez; un fichero ilegible se deja de lado en vez de tirar el arranque.</summary>
        private static HashSet<string> SelfSynced
        {
            get
            {
                if (_selfSynced != null) return _selfSynced;
                // Ordinal comparison: mod GUIDs match exactly.
                _selfSynced = new HashSet<string>(StringComparer.Ordinal);
                try
                {
                    if (File.Exists(SelfSyncedFile)
                        && MiniJson.ParseObject(File.ReadAllText(SelfSyncedFile))?.TryGetValue("mods", out var v) == true
                        && v is List<object> list)
                        foreach (var x in list) if (x is string s && s.Length > 0) _selfSynced.Add(s);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Ultimate SCM] Unreadable self_synced_mods.json: " + ex.Message); }
                return _selfSynced;
            }
        }

        public static bool IsSelfSynced(EntryInfo e) => e.ModGuid != null && SelfSynced.Contains(e.ModGuid);

        /// <summary>
        /// Marca el mod como de sincronización propia: a partir de ahora no se le fuerza; el
        /// admin cambia sus ajustes por el servidor y el mod los entrega por su cuenta.
        /// Se persiste en fichero.
        /// </summary>
        private static void MarkSelfSynced(EntryInfo e)
        {
            // Add returns false for a mod already listed, so the warning and the file write happen
            // once per mod.
            if (e.ModGuid == null || !SelfSynced.Add(e.ModGuid)) return;
            Plugin.Log.LogWarning("[Ultimate SCM] " + e.ModName + " enforces its own settings while connected (it reverted '"
                + e.Section + "/" + e.Key + "'). Ultimate SCM will no longer force this mod's values on this PC; admins still change them through the server and the mod delivers them itself.");
            try
            {
                var doc = new Dictionary<string, object>
                {
                    ["_info"] = "Mods detected as having their own config sync (they revert local changes while connected). Ultimate SCM does not force their values. Delete this file to detect again.",
                    ["mods"] = SelfSynced.OrderBy(x => x).Cast<object>().ToList()
                };
                SafeFile.WriteAllText(SelfSyncedFile, MiniJson.Serialize(doc, pretty: true));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Ultimate SCM] Could not save self_synced_mods.json: " + ex.Message); }
            Changed?.Invoke();
        }

        /// <summary>
        /// Tras aplicar, el valor volvió al anterior: el mod lo revierte por su cuenta.
        /// </summary>
        private static bool WasReverted(EntryInfo e, string before, string applied)
        {
            string after = e.CurrentValue;
            // before is null outside ClientSynced, so no revert is detected then. If the applied
            // value equals the old one, nothing was expected to change, so matching before is not
            // a revert.
            return before != null && after == before && before != applied;
        }

        /// <summary>
        /// An entry is forced only when locked on the server and not delivered by another mod or by
        /// the mod itself.
        /// </summary>
        private static bool ShouldForce(EntryInfo e) => IsLockedOnServer(e) && ExternalSyncOf(e) == null && !IsSelfSynced(e);

        /// <summary>
        /// El valor que el admin fija en el servidor para esta entrada; null si el servidor no lo conoce o no hay sesión.
        /// </summary>
        public static string ServerValueOf(EntryInfo e) => e != null && Mode == SessionMode.ClientSynced && ServerValues.TryGetValue(e.Id, out var v) ? v : null;

        // ------------------------------------------------------------------
        // Autoridad disponible antes de unirse (caché por servidor)
        // ------------------------------------------------------------------

        /// <summary>
        /// Aplica el caché del servidor al conectar, antes de que cargue el mundo. Toma copia igual
        /// que TakeBackup y la guarda en disco. Si ya había valores aplicados, los deshace antes.
        /// </summary>
        public static void PreApply(string serverKey)
        {
            // The pre-apply option disables this step entirely.
            if (!Plugin.PreApplyCache.Value) return;
            // Any earlier session or pre-apply is undone first, so the backups taken below hold
            // the player's own values and not those of a previous server.
            if (_restoreAt > 0 || Backups.Count > 0) RestoreAll();
            ConfigCatalog.RefreshLocal();
            var cache = JoinTracker.LoadCache(serverKey);
            int applied = 0;
            foreach (var kv in cache)
            {
                // Only entries with a local binding and outside this mod's own or excluded configs
                // are touched.
                if (!ConfigCatalog.TryGet(kv.Key, out var e) || e.Local == null
                    || e.IsOwnConfig || Plugin.IsExcluded(e.ModGuid)) continue;
                // A backup is taken for every cached entry, even one whose value already matches.
                // This stops the file from saving and makes the entry count as forced.
                TakeBackup(e);
                if (e.CurrentValue != kv.Value) { ApplyGuarded(e, kv.Value); applied++; }
            }
            // _preAppliedAt starts the 90 s fallback in Update. The crash file lets the next start
            // undo these values if the game closes before the snapshot arrives.
            if (Backups.Count > 0)
            {
                _preAppliedAt = Time.unscaledTime;
                SaveCrashBackup();
                Plugin.Log.LogInfo($"[Ultimate SCM] {applied} config(s) of this server applied before the world loaded (cache).");
            }
        }

        private static bool HasSessionState =>
            Backups.Count > 0 || SaveFlags.Count > 0 || ServerValues.Count > 0 || MetaById.Count > 0;

        /// <summary>
        /// Vuelta al menú principal: si queda estado de sesión o una restauración pendiente, se restaura ya.
        /// </summary>
        public static void OnMainMenu()
        {
            if (HasSessionState || _restoreAt > 0) RestoreAll();
        }

        // ------------------------------------------------------------------
        // Copia de seguridad y conexión
        // ------------------------------------------------------------------

        private static void TakeBackup(EntryInfo e)
        {
            // The first value wins: later calls in the same session never overwrite the player's
            // original with a server value.
            if (Backups.ContainsKey(e.Id)) return;
            Backups[e.Id] = e.CurrentValue;
            _backupDirty = true;
            // Callers must have checked that e.Local is set.
            SuspendSaving(e.Local.ConfigFile);
        }

        /// <summary>
        /// Valor de partida de cada entrada local no vista aún; si hay copia de seguridad, manda la copia.
        /// </summary>
        private static void CaptureGameBaseline()
        {
            foreach (var e in ConfigCatalog.All)
            {
                if (e.Local == null || GameBaseline.ContainsKey(e.Id)) continue;
                // A backup holds the value before the server applied its own, so it is the true
                // starting value.
                GameBaseline[e.Id] = Backups.TryGetValue(e.Id, out var original) ? original : e.CurrentValue;
            }
        }

        /// <summary>Nuevo "para aplicar" desde ahora. Lo que ya haya cambiado desde antes no cuenta.</summary>
        public static void CaptureWorldBaseline()
        {
            // Changes made before this call are not counted as needing a relog.
            WorldBaseline.Clear();
            ConfigCatalog.RefreshLocal();
            foreach (var e in ConfigCatalog.All)
                if (e.Local != null) WorldBaseline[e.Id] = e.CurrentValue;
            _lastNotifiedPending = 0;
        }

        /// <summary>
        /// Reused between calls to avoid allocating each notice.
        /// </summary>
        private static readonly List<EntryInfo> TmpRelog = new List<EntryInfo>();
        private static readonly List<EntryInfo> TmpRestart = new List<EntryInfo>();

        /// <summary>Lo cambiado que requiere volver a entrar o reiniciar el juego para surtir efecto.</summary>
        public static void GetPending(List<EntryInfo> relog, List<EntryInfo> restart)
        {
            relog.Clear(); restart.Clear();
            foreach (var e in ConfigCatalog.All)
            {
                if (e.Local == null) continue;
                string v = e.CurrentValue;
                // Restart entries compare against the value at game start. Relog entries compare
                // against the values at world entry, and only once those have been captured.
                if (e.Apply == ApplyMode.RestartGame)
                {
                    if (GameBaseline.TryGetValue(e.Id, out var g) && g != v) restart.Add(e);
                }
                else if (e.Apply == ApplyMode.Relog && WorldBaseline.Count > 0
                    && WorldBaseline.TryGetValue(e.Id, out var w) && w != v) relog.Add(e);
            }
        }

        /// <summary>Avisa en pantalla cuando crece lo pendiente de volver a entrar o reiniciar.</summary>
        private static void NotifyPendingIfGrew()
        {
            if (Player.m_localPlayer == null || MessageHud.instance == null) return;
            GetPending(TmpRelog, TmpRestart);
            int total = TmpRelog.Count + TmpRestart.Count;
            // The total is stored even when it shrinks, so a later growth shows the notice again.
            // An unchanged or smaller total shows nothing.
            if (total > _lastNotifiedPending)
            {
                string msg = TmpRestart.Count > 0
                    ? UiText.T("notice_restart", TmpRestart.Count, TmpRelog.Count)
                    : UiText.T("notice_relog", TmpRelog.Count);
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg, 0, null);
            }
            _lastNotifiedPending = total;
        }

        /// <summary>
        /// Escribe en el fichero local el valor del servidor y lo deja como copia, de modo que se conserva al desconectar.
        /// </summary>
        public static int AdoptServerValues(IEnumerable<EntryInfo> entries)
        {
            int n = 0;
            foreach (var e in entries)
            {
                if (e.Local == null || !ServerValues.TryGetValue(e.Id, out var sv)) continue;
                // Only a successful file write counts and gets a backup.
                if (CfgFileWriter.WriteValue(e.Local.ConfigFile.ConfigFilePath, e.Section, e.Key, sv))
                {
                    // TakeBackup suspends saving and creates the entry if needed. The backup is
                    // then overwritten with the server value, so the restore on disconnect keeps
                    // the adopted value instead of the old local one.
                    TakeBackup(e);
                    Backups[e.Id] = sv;
                    n++;
                }
            }
            if (n > 0) { _backupDirty = true; SaveCrashBackup(); }
            return n;
        }

        /// <summary>
        /// Cruza los mods del servidor con los locales. Solo informa.
        /// </summary>
        private static void CompareMods(List<(string Key, string Name, string Version)> serverMods)
        {
            // Local mod key to version.
            var mine = Protocol.LocalMods().ToDictionary(m => m.Item1, m => m.Item3);
            var mismatch = new List<(string, string, string)>();
            var missing = new List<(string, string)>();
            foreach (var (key, name, version) in serverMods)
            {
                if (!mine.TryGetValue(key, out var v)) { missing.Add((name, version)); continue; }
                if (v != version) mismatch.Add((name, version, v));
            }
            ModVersionMismatch = mismatch.OrderBy(m => m.Item1).ToList();
            ModsMissing = missing.OrderBy(m => m.Item1).ToList();
            if (ModVersionMismatch.Count > 0)
                Plugin.Log.LogWarning("[Ultimate SCM] Mods with a different version from the server: "
                    + string.Join(", ", ModVersionMismatch.Select(m => m.Name + " (server " + m.Server + ", you " + m.Mine + ")")));
            if (ModVersionMismatch.Count > 0 && MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    UiText.T("notice_mod_versions", ModVersionMismatch.Count), 0, null);
        }

        /// <summary>Cualquier paquete con otro remitente que el servidor se descarta.</summary>
        private static bool FromServer(long sender)
        {
            // Without a routed RPC instance there is no server to compare, so the packet is
            // dropped.
            if (ZRoutedRpc.instance == null || sender != Protocol.ServerPeerId())
            {
                Plugin.Log.LogWarning($"[Ultimate SCM] Packet ignored: it did not come from the server (sender {sender}).");
                return false;
            }
            return true;
        }

        /// <summary>Solo un cliente remoto aplica los paquetes del servidor.</summary>
        private static bool IsRemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();

        public static void RPC_Snapshot(long sender, ZPackage outer)
        {
            // The host ignores its own snapshots, and packets from any peer other than the server
            // are dropped.
            if (!IsRemoteClient || !FromServer(sender)) return;
            try
            {
                var pkg = Protocol.Unpack(outer);
                // A different protocol is handled like a server without the mod. Forced values go
                // back to local, and the server's number is kept for display until fully offline.
                int version = pkg.ReadInt();
                if (version != ProtocolVersion)
                {
                    ServerProtocolMismatch = version;
                    Plugin.Log.LogWarning($"[Ultimate SCM] Different protocol version (server {version}, client {ProtocolVersion}). Update Ultimate SCM.");
                    Mode = SessionMode.ClientNoMod;
                    RestoreForcedOnly();
                    Result?.Invoke(false, "msg_version_mismatch", "");
                    Changed?.Invoke();
                    return;
                }
                ServerProtocolMismatch = 0;

                // Each read consumes the next field, so this order must match the order the server
                // writes.
                JoinTracker.OnServerIdentified(pkg.ReadString());
                IsAdmin = pkg.ReadBool();
                Policy = AccessPolicy.Read(pkg);
                // Refreshing before the loop lets the TryGet at the end of each record find
                // bindings registered since the last scan.
                ConfigCatalog.RefreshLocal();

                // The three server maps are rebuilt from scratch. An id absent from this snapshot
                // stops being known, external or mirrored.
                ServerValues.Clear();
                ExternalByServer.Clear();
                MirrorIds.Clear();
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string id = pkg.ReadString();
                    string serverValue = pkg.ReadString();
                    string ext = pkg.ReadString();
                    bool mirror = pkg.ReadBool();

                    var apply = (ApplyMode)pkg.ReadInt();
                    bool hasMeta = pkg.ReadBool();
                    ServerValues[id] = serverValue;
                    if (!string.IsNullOrEmpty(ext)) ExternalByServer[id] = ext;
                    if (mirror) MirrorIds.Add(id);
                    // Metadata is added only for records that carry it, so the panel can show
                    // entries without a local binding.
                    if (hasMeta) ConfigCatalog.AddRemote(Protocol.ReadMeta(pkg, id, serverValue, ext));
                    // The server's apply mode is stored on known entries only.
                    if (ConfigCatalog.TryGet(id, out var e)) e.ServerApply = apply;
                }

                // Solo los admin reciben la lista de pendientes.
                if (IsAdmin) ServerPending = Protocol.ReadPending(pkg);
                CompareMods(Protocol.ReadMods(pkg));

                var m = Protocol.ReadMetaRecords(pkg);
                MergeMeta(m.Item1, m.Item2, replaceAll: true);

                // Mode must be ClientSynced before Reconcile runs. ApplyGuarded records the
                // previous value for revert detection only in that mode, and MarkAllSeen inside
                // LoadSeen returns early in any other mode.
                Mode = SessionMode.ClientSynced;
                _preAppliedAt = 0f; // la instantánea sustituye al caché
                // Recording the current revision keeps the next Update from running the catalog
                // branch and reconciling a second time.
                _catalogRevision = ConfigCatalog.Revision; // la instantánea ya lo trae todo
                Reconcile();

                // Novedades del servidor: lo ya visto (baseline en disco) no cuenta; lo nuevo, sí, y se anuncia al entrar.
                if (_seenKey != JoinTracker.CurrentServerKey || _seen == null) LoadSeen();

                Plugin.Log.LogInfo($"[Ultimate SCM] Server configs received: {count} (admin={IsAdmin}, enforced={ForcedCount}, mirrored={MirrorIds.Count}).");
                Changed?.Invoke();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Ultimate SCM] Invalid snapshot: {e}");
            }
        }

        /// <summary>Valores cambiados durante la sesión.</summary>
        public static void RPC_Values(long sender, ZPackage outer)
        {
            // Updates are ignored until a snapshot has made the session ClientSynced.
            if (!IsRemoteClient || !FromServer(sender) || Mode != SessionMode.ClientSynced) return;
            foreach (var kv in Protocol.ReadValues(Protocol.Unpack(outer)))
            {
                ServerValues[kv.Key] = kv.Value;
                // Entradas sin binding local: el panel muestra el valor remoto.
                if (ConfigCatalog.TryGet(kv.Key, out var e) && e.Local == null) e.RemoteValue = kv.Value;
            }
            Reconcile();
            Changed?.Invoke();
        }

        /// <summary>Política de acceso cambiada durante la sesión.</summary>
        public static void RPC_Access(long sender, ZPackage outer)
        {
            if (!IsRemoteClient || !FromServer(sender) || Mode != SessionMode.ClientSynced) return;
            Policy = AccessPolicy.Read(Protocol.Unpack(outer));
            Reconcile();
            Changed?.Invoke();
        }

        public static void RPC_Meta(long sender, ZPackage outer)
        {
            if (!IsRemoteClient || !FromServer(sender) || Mode != SessionMode.ClientSynced) return;
            var m = Protocol.ReadMetaRecords(Protocol.Unpack(outer));
            MergeMeta(m.Item1, m.Item2, replaceAll: false);
            Changed?.Invoke();
        }

        public static void RPC_Pending(long sender, ZPackage outer)
        {
            if (!IsRemoteClient || !FromServer(sender)) return;
            ServerPending = Protocol.ReadPending(Protocol.Unpack(outer));
            Changed?.Invoke();
        }

        public static void RPC_Result(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            bool accepted = pkg.ReadBool();
            string msg = pkg.ReadString();
            string detail = pkg.ReadString();
            Result?.Invoke(accepted, msg, detail);
        }

        private static void Reconcile()
        {
            foreach (var kv in ServerValues)
            {
                // Entries without a local binding have nothing to apply.
                if (!ConfigCatalog.TryGet(kv.Key, out var e) || e.Local == null) continue;

                if (ShouldForce(e))
                {
                    // The backup is taken before the value is applied, so it holds the local
                    // value.
                    TakeBackup(e);
                    if (e.CurrentValue != kv.Value) ApplyGuarded(e, kv.Value);
                    continue;
                }

                // Ya no se fuerza: se devuelve el valor local guardado.
                if (!MirrorIds.Contains(e.Id) && !IsSelfSynced(e) && Backups.TryGetValue(e.Id, out var original))
                {
                    Backups.Remove(e.Id);
                    _backupDirty = true;
                    ApplyGuarded(e, original);
                }
            }
            // The crash file is rewritten only when backups changed.
            if (_backupDirty) SaveCrashBackup();
            // Each reconcile pushes the cache save 2 s later, so a burst of updates ends in a
            // single write.
            _cacheDirty = true;
            _nextCacheSave = Time.unscaledTime + CacheSaveDebounce;
            NotifyPendingIfGrew();
        }

        /// <summary>
        /// Guarda en el caché del servidor los valores forzados y espejo, para pre-aplicarlos en la
        /// próxima conexión. Con retardo: una ráfaga de cambios es una única escritura.
        /// </summary>
        private static void SaveServerCache()
        {
            // The flag is cleared even when nothing is written, so a pending save is dropped once
            // the session ends.
            _cacheDirty = false;
            if (Mode != SessionMode.ClientSynced || JoinTracker.CurrentServerKey == null) return;
            var entries = new Dictionary<string, string>();
            foreach (var kv in ServerValues)
                if (ConfigCatalog.TryGet(kv.Key, out var e) && e.Local != null
                    && (ShouldForce(e) || MirrorIds.Contains(e.Id)))
                    entries[kv.Key] = kv.Value;
            JoinTracker.SaveCache(JoinTracker.CurrentServerKey, entries);
        }

        /// <summary>
        /// Mientras el servidor manda no se guarda el fichero; al restaurar se recupera el ajuste
        /// y se guarda una vez.
        /// </summary>
        private static void SuspendSaving(ConfigFile cfg)
        {
            // Only the first entry of a file records its setting. A later record would capture the
            // false written just below.
            if (cfg == null || SaveFlags.ContainsKey(cfg)) return;
            SaveFlags[cfg] = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            // Attached once per file and detached in RestoreAll.
            cfg.SettingChanged += OnSettingChangedWhileConnected;
        }

        private static void ApplyGuarded(EntryInfo e, string value)
        {
            // Revert detection needs the previous value, which is only taken while synced.
            string before = Mode == SessionMode.ClientSynced ? e.CurrentValue : null;
            // _applyDepth marks this write as the class's own, so the SettingChanged handler
            // ignores it.
            _applyDepth++;
            bool ok;
            try { ok = ValueCodec.ApplyLocal(e, value); }
            finally { _applyDepth--; }
            // Si el mod revirtió el valor al instante, sincroniza por su cuenta.
            if (ok && Mode == SessionMode.ClientSynced && WasReverted(e, before, value)) MarkSelfSynced(e);
        }

        /// <summary>Un mod con sincronización propia revierte el valor sin pasar por ValueCodec.ApplyLocal.</summary>
        private static void OnSettingChangedWhileConnected(object sender, SettingChangedEventArgs args)
        {
            // Writes made by this class and events outside a synced session are ignored.
            if (_applyDepth > 0 || Mode != SessionMode.ClientSynced) return;
            var e = ConfigCatalog.Find(args.ChangedSetting);
            // Only forced entries whose server value is known are defended; mirror and self-synced
            // ones are left alone.
            if (e == null || MirrorIds.Contains(e.Id) || IsSelfSynced(e)
                || !Backups.ContainsKey(e.Id) || !ServerValues.TryGetValue(e.Id, out var v)) return;
            string reverted = e.CurrentValue;
            if (reverted == v) return;
            // Las reversiones llegan en ráfagas: con cinco en dos segundos el mod se da por autosincronizado.
            float now = Time.unscaledTime;
            // Reverts at 10.0, 10.5, 11.0, 11.5 and 11.9 s share the window started at 10.0, and
            // the fifth marks the mod. A revert at 12.1 s starts a new window with count 1.
            (float WindowStart, int Count) burst = RevertBursts.TryGetValue(e.Id, out var b) && now - b.WindowStart < RevertBurstWindow
                ? (b.WindowStart, b.Count + 1) : (now, 1);
            RevertBursts[e.Id] = burst;
            // At the limit the mod is treated as self-synced and its value is no longer re-forced.
            if (burst.Count >= RevertBurstLimit) { MarkSelfSynced(e); return; }
            // Below the limit, the server value is written back.
            ApplyGuarded(e, v);
        }

        public static void OnShutdown()
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) SyncServer.Stop();
            // While ZNet still exists, Update waits for it to go away before deriving a new mode.
            _shutdown = ZNet.instance != null;
            // The restore is delayed one second, like a normal disconnect.
            if (HasSessionState) _restoreAt = Time.unscaledTime + 1f;
        }

        /// <summary>Devuelve al valor local lo forzado, salvo lo que sincroniza otro mod.</summary>
        private static void RestoreForcedOnly()
        {
            // Keys are copied first because entries are removed inside the loop.
            var forced = Backups.Keys.ToList();
            _applyDepth++;
            try
            {
                foreach (var id in forced)
                    if (ConfigCatalog.TryGet(id, out var e) && e.ExternalSync == null)
                    {
                        ValueCodec.ApplyLocal(e, Backups[id]);
                        Backups.Remove(id);
                    }
            }
            finally { _applyDepth--; }
            SaveCrashBackup();
        }

        public static void RestoreAll()
        {
            // Clearing both timers stops Update from running this again for the same disconnect.
            _restoreAt = 0f;
            _preAppliedAt = 0f;
            if (Backups.Count > 0)
            {
                int n = 0;
                _applyDepth++;
                try
                {
                    // n counts only successful applies, which is what the log reports.
                    foreach (var kv in Backups)
                        if (ConfigCatalog.TryGet(kv.Key, out var e) && ValueCodec.ApplyLocal(e, kv.Value)) n++;
                }
                finally { _applyDepth--; }
                Plugin.Log.LogInfo($"[Ultimate SCM] {n} config(s) restored to your local value.");
            }

            // Each file gets its original save setting back, loses the handler, and is saved once
            // with the restored values.
            foreach (var kv in SaveFlags)
            {
                try
                {
                    kv.Key.SettingChanged -= OnSettingChangedWhileConnected;
                    kv.Key.SaveOnConfigSet = kv.Value;
                    kv.Key.Save();
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Ultimate SCM] Failed to save " + kv.Key.ConfigFilePath + ": " + ex.Message); }
            }

            // Backups is emptied before SaveCrashBackup so the crash file is deleted instead of
            // rewritten.
            Backups.Clear();
            SaveCrashBackup();
            SaveFlags.Clear();
            ServerValues.Clear();
            ExternalByServer.Clear();
            MirrorIds.Clear();
            ServerPending = new List<(string, string, ApplyMode)>();
            ModVersionMismatch = new List<(string, string, string)>();
            ModsMissing = new List<(string, string)>();
            MetaById.Clear();
            // News state is per server and is reloaded by the next snapshot.
            _seen = null; _seenKey = null; _announceNews = false;
            // Con el mundo aún cargado se conserva el aviso de protocolo distinto.
            if (ZNet.instance == null) ServerProtocolMismatch = 0;
            // Server apply modes, remote entries, history and policy all go back to their offline
            // defaults.
            foreach (var e in ConfigCatalog.All) e.ServerApply = ApplyMode.Unknown;
            ConfigCatalog.ClearRemote();
            ChangeHistory.Clear();
            Policy = new AccessPolicy();
            IsAdmin = false;
            // While ZNet is still alive, Mode is left to Update, which derives it on the next
            // frame.
            if (ZNet.instance == null) Mode = SessionMode.Offline;
            Changed?.Invoke();
        }

        // ------------------------------------------------------------------
        // Recuperación tras cierre: si el juego se cierra estando conectado, los valores
        // locales guardados se restauran en el siguiente arranque.
        // ------------------------------------------------------------------

        private static string CrashBackupFile => Path.Combine(Plugin.DataDir, "client_backup.json");

        private static string SelfSyncedFile => Path.Combine(Plugin.DataDir, "self_synced_mods.json");

        private static void SaveCrashBackup()
        {
            // Cleared first, so a failed write is not retried until something changes again.
            _backupDirty = false;
            try
            {
                // With no backups, the crash file is removed so the next start recovers nothing.
                if (Backups.Count == 0)
                {
                    if (File.Exists(CrashBackupFile)) File.Delete(CrashBackupFile);
                    return;
                }
                var doc = new Dictionary<string, object>();
                foreach (var kv in Backups) doc[kv.Key] = kv.Value;
                SafeFile.WriteAllText(CrashBackupFile, MiniJson.Serialize(doc, pretty: true));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Ultimate SCM] Could not save the local backup: " + ex.Message); }
        }

        /// <summary>Restaura los valores locales que quedaron guardados por un cierre en plena sesión.</summary>
        public static void RecoverCrashBackup()
        {
            // Skipped while backups exist, so values from an older file are never applied over a
            // running session.
            if (Backups.Count > 0) return;
            try
            {
                if (!File.Exists(CrashBackupFile)) return;
                var doc = MiniJson.ParseObject(File.ReadAllText(CrashBackupFile));
                int n = 0;
                var keep = new Dictionary<string, object>();
                if (doc != null)
                    foreach (var kv in doc)
                        if (kv.Value is string val)
                        {
                            // Entries whose binding is not registered yet are kept in the file. A
                            // later catalog revision retries them.
                            if (ConfigCatalog.TryGet(kv.Key, out var e) && e.Local != null)
                            {
                                if (ValueCodec.ApplyLocal(e, val)) n++;
                            }
                            else keep[kv.Key] = val; // binding no registrado todavía: se conserva para más tarde
                        }
                // The file is deleted only once every stored value has found its binding.
                if (keep.Count == 0) File.Delete(CrashBackupFile);
                else SafeFile.WriteAllText(CrashBackupFile, MiniJson.Serialize(keep, pretty: true));
                if (n > 0) Plugin.Log.LogInfo($"[Ultimate SCM] The game closed while connected to a server last time: {n} local config(s) recovered.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Ultimate SCM] Failed to recover the local backup: " + ex.Message); }
        }
    }
}
