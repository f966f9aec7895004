// Stand-in for the game's world objects: Game (the running world, logout), ZNetScene (the world's
// objects), Player (the local character), PlayerController (its input) and GameCamera (mouse capture).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The running world.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    private bool m_loggingOut;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Leaves the world: the network shuts down, the world goes, the main menu comes back.</summary>
    public void Logout()
    {
        if (m_loggingOut) return;
        m_loggingOut = true;
        System.Console.WriteLine("[game] logout");
        ZNet.instance?.Shutdown();
        GameHost.UnloadWorld();
        GameHost.MainMenu();
    }

    /// <summary>Creates the local player.</summary>
    public void SpawnPlayer()
    {
        var go = new GameObject("Player");
        go.transform.SetParent(transform);
        go.AddComponent<Player>().m_name = GameHost.PlayerName;
        go.AddComponent<PlayerController>();
        System.Console.WriteLine("[game] player " + GameHost.PlayerName + " spawned");
    }
}

/// <summary>The world's objects; awakes once the world is there (on a client, after the handshake).</summary>
public class ZNetScene : MonoBehaviour
{
    private void Awake() { }
}

/// <summary>A character; the one of this computer is m_localPlayer.</summary>
public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public string m_name = "";

    private void Awake() { m_localPlayer = this; }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public string GetPlayerName() => m_name;
}

/// <summary>Walks the local player forward with W while it takes input.</summary>
public class PlayerController : MonoBehaviour
{
    /// <summary>How far the player has walked.</summary>
    public float m_walked;

    private void Update()
    {
        if (TakeInput() && Input.GetKey(KeyCode.W)) m_walked += Time.deltaTime;
    }

    /// <summary>Whether the character reacts to input now: not while the menu is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible();
}

/// <summary>The camera: locks the cursor for mouse-look unless a menu is open.</summary>
public class GameCamera : MonoBehaviour
{
    private void LateUpdate() => UpdateMouseCapture();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
