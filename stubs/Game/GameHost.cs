// Stand-in for the game's scene changes (main menu, world) and the host's way in: GameHost lets the
// example host and the tests drive the game as a player would (menu, play, host, join, logout, the
// ESC menu, devcommands).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Drives the game: the flows a player would go through, and the values it was started with.</summary>
public static class GameHost
{
    public static string GameDir = "game";
    public static string PlayerName = "Player";
    public static string PlatformId = "";
    public static string WorldName = "World";
    public static string Language = "English";

    private static GameObject s_menu;
    private static GameObject s_world;

    /// <summary>Shows the main menu; its Start runs on the next frame.</summary>
    public static void MainMenu()
    {
        EnsureConsole();
        s_menu = new GameObject("StartGui");
        s_menu.AddComponent<FejdStartup>();
    }

    /// <summary>A dedicated server: the world loads at once, with no player.</summary>
    public static void StartDedicated(int port)
    {
        EnsureConsole();
        ZNet.m_isServer = true;
        ZNet.m_openServer = true;
        ZNet.m_isDedicated = true;
        ZNet.m_hostPort = port;
        LoadWorld();
    }

    /// <summary>A world alone: a server with no peers and a closed server.</summary>
    public static void Play() => InMenu().StartWorld(false, 0);

    /// <summary>A world with an open server on the port, and a local player.</summary>
    public static void Host(int port) => InMenu().StartWorld(true, port);

    /// <summary>Joins a server from the main menu.</summary>
    public static void Join(string host, int port)
    {
        FejdStartup menu = InMenu();
        menu.m_joinServer = new ServerJoinData(host, port);
        menu.JoinServer();
    }

    public static void Logout()
    {
        if (Game.instance == null) throw new InvalidOperationException("not in a world");
        Game.instance.Logout();
    }

    /// <summary>Opens the ESC menu and returns its button names (none outside a world).</summary>
    public static IList<string> OpenMenu()
    {
        if (Menu.instance == null) return new List<string>();
        Menu.instance.Show();
        return Menu.instance.Buttons().Select(b => b.name).ToList();
    }

    /// <summary>Clicks the ESC menu's button with that name or label.</summary>
    public static bool ClickMenu(string name)
    {
        Button button = Menu.instance?.Buttons().FirstOrDefault(b =>
            b.name == name || b.GetComponentsInChildren<Text>().Any(t => t.text == name));
        if (button == null) return false;
        button.onClick.Invoke();
        return true;
    }

    /// <summary>The console's devcommands: toggles the cheats and returns the new state.</summary>
    public static bool ToggleDevcommands()
    {
        EnsureConsole();
        Console.instance.m_cheat = !Console.instance.m_cheat;
        return Console.instance.m_cheat;
    }

    private static FejdStartup InMenu() =>
        FejdStartup.instance ?? throw new InvalidOperationException("not in the main menu");

    private static void EnsureConsole()
    {
        if (Console.instance == null) new GameObject("Console").AddComponent<Console>();
    }

    /// <summary>Leaves the main menu and loads the world; a client completes it after the handshake.</summary>
    internal static void LoadWorld()
    {
        if (s_menu != null) UnityEngine.Object.Destroy(s_menu);
        s_menu = null;
        s_world = new GameObject("_GameMain");
        s_world.AddComponent<ZNet>();
        s_world.AddComponent<Game>();
        if (ZNet.m_isServer) WorldReady();
    }

    /// <summary>The world's objects, then (except on a dedicated server) the GUI and the local player.</summary>
    internal static void WorldReady()
    {
        s_world.AddComponent<ZNetScene>();
        if (ZNet.m_isDedicated) return;
        s_world.AddComponent<MessageHud>();
        Menu.Create(s_world.transform);
        var camera = new GameObject("GameCamera");
        camera.transform.SetParent(s_world.transform);
        camera.AddComponent<GameCamera>();
        Game.instance.SpawnPlayer();
    }

    internal static void UnloadWorld()
    {
        if (s_world != null) UnityEngine.Object.Destroy(s_world);
        s_world = null;
    }
}
