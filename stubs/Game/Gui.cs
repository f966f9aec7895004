// Stand-in for the game's menus and messages: FejdStartup (the main menu and its join), Menu (the
// ESC menu), MessageHud (messages on screen, printed as "[hud] text"), Console (devcommands) and
// Localization (the selected language).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The server a join goes to.</summary>
public class ServerJoinData
{
    public string m_host;
    public int m_port;

    public ServerJoinData(string host, int port) { m_host = host; m_port = port; }

    public override string ToString() => m_host + ":" + m_port;
}

/// <summary>The main menu.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    /// <summary>The server that JoinServer connects to.</summary>
    public ServerJoinData m_joinServer;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Start() { System.Console.WriteLine("[game] main menu"); }

    /// <summary>Leaves the menu and loads the world as a client of m_joinServer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JoinServer()
    {
        if (m_joinServer == null) return;
        ZNet.m_isServer = false;
        ZNet.m_openServer = false;
        ZNet.m_isDedicated = false;
        ZNet.m_serverHost = m_joinServer.m_host;
        ZNet.m_serverPort = m_joinServer.m_port;
        GameHost.LoadWorld();
    }

    /// <summary>Leaves the menu and starts a world of this computer, its server open or not.</summary>
    public void StartWorld(bool openServer, int port)
    {
        ZNet.m_isServer = true;
        ZNet.m_openServer = openServer;
        ZNet.m_isDedicated = false;
        ZNet.m_hostPort = port;
        GameHost.LoadWorld();
    }
}

/// <summary>The ESC menu: a dialog of buttons.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_menuDialog;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (IsVisible()) Hide();
        else Show();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_menuDialog.SetActive(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => m_menuDialog.SetActive(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_menuDialog.activeSelf;

    /// <summary>The buttons of the open dialog.</summary>
    public List<Button> Buttons() =>
        m_menuDialog.GetComponentsInChildren<Button>().ToList();

    /// <summary>Builds the menu with its buttons under m_menuDialog, closed.</summary>
    public static Menu Create(Transform parent)
    {
        var go = new GameObject("Menu");
        go.transform.SetParent(parent);
        Menu menu = go.AddComponent<Menu>();
        menu.m_menuDialog = new GameObject("MenuDialog", typeof(RectTransform));
        menu.m_menuDialog.transform.SetParent(go.transform);
        menu.m_menuDialog.SetActive(false);
        string[] names = { "Continue", "Settings", "Logout", "Exit" };
        for (int i = 0; i < names.Length; i++)
        {
            var b = new GameObject(names[i], typeof(RectTransform));
            b.transform.SetParent(menu.m_menuDialog.transform);
            ((RectTransform)b.transform).anchoredPosition = new Vector2(0, -50 * i);
            Button button = b.AddComponent<Button>();
            var label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(b.transform);
            label.AddComponent<Text>().text = names[i];
            if (names[i] == "Continue") button.onClick.AddListener(menu.Hide);
            if (names[i] == "Logout") button.onClick.AddListener(() => { menu.Hide(); Game.instance?.Logout(); });
        }
        return menu;
    }
}

/// <summary>Messages on screen; here they are printed.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, object icon = null) =>
        System.Console.WriteLine("[hud] " + text);
}

/// <summary>The game's console; devcommands turns the cheats on.</summary>
public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_cheat;

    private void Awake() { instance = this; }

    public bool IsCheatsEnabled() => m_cheat;
}

/// <summary>The game's translations; only the selected language here.</summary>
public class Localization
{
    private static Localization s_instance;

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public string GetSelectedLanguage() => GameHost.Language;
}
