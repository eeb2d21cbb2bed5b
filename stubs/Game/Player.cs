// Stand-in for the game's player, input and menu classes (the game's own assembly), which can't
// be had here. The host sets the input, what the player looks at and which menus are open.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class HitData {
    public float m_damage;
}

public class Character : MonoBehaviour {
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_health -= hit.m_damage; }
}

public sealed class MessageHud {
    public enum MessageType { TopLeft, Center }
}

public sealed class Player : Character {
    public static Player m_localPlayer;
    public GameObject m_hovering;
    public bool m_placeMode, m_teleporting;
    public string m_lastMessage = "";
    private readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private void Awake() { m_localPlayer = this; }

    private void Update() {
        if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")) Interact(m_hovering, false, false);
        else if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) Interact(m_hovering, true, false);
    }

    public GameObject GetHoverObject() { return m_hovering; }
    public bool InPlaceMode() { return m_placeMode; }
    public bool IsDead() { return m_health <= 0f; }
    public bool IsTeleporting() { return m_teleporting; }
    public void Message(MessageHud.MessageType type, string msg) { m_lastMessage = msg; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() { return InputFree(); }

    internal static bool InputFree() {
        return !(Chat.instance && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible();
    }

    /// <summary>
    /// A press (not a hold) on a fire adds one fuel, up to its maximum.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Interact(GameObject go, bool hold, bool alt) {
        Fireplace fire = go ? go.GetComponent<Fireplace>() : null;
        if (hold || !fire || !fire.m_fuelItem) return;
        ZDO zdo = fire.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_fuel, Mathf.Min(zdo.GetFloat(ZDOVars.s_fuel, 0f) + 1f, fire.m_maxFuel));
    }
}

public sealed class PlayerController : MonoBehaviour {
    public float m_speed = 4f;

    private void Update() {
        if (!TakeInput()) return;
        Transform player = Player.m_localPlayer.transform;
        player.position = player.position + new Vector3(ZInput.GetJoyLeftStickX(), 0f, ZInput.GetJoyLeftStickY()) * (m_speed * Time.unscaledDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() { return Player.m_localPlayer && Player.InputFree(); }
}

/// <summary>
/// Buttons by name and the two sticks, set by the host each frame; a button reads as down in the
/// first frame it is held, until reset.
/// </summary>
public sealed class ZInput {
    private static readonly HashSet<string> held = new HashSet<string>(), down = new HashSet<string>();
    private static float leftX, leftY, rightX, rightY;
    public static readonly ZInput instance = new ZInput();
    public static bool m_gamepadActive;
    /// <summary>
    /// Each button's short label; a button missing here has none.
    /// </summary>
    public readonly Dictionary<string, string> m_labels = new Dictionary<string, string> {
        { "Use", "E" }, { "JoyUse", "A" }, { "JoyLBumper", "LB" }, { "JoyRBumper", "RB" }, { "JoyButtonA", "A" }, { "JoyButtonB", "B" },
        { "JoyButtonX", "X" }, { "JoyButtonY", "Y" }, { "JoyDPadLeft", "Left" }, { "JoyDPadRight", "Right" }, { "JoyDPadUp", "Up" },
        { "JoyDPadDown", "Down" }, { "JoyHotbarLeft", "" }, { "JoyHotbarRight", "" }, { "JoyHotbarUse", "" }, { "JoyRStick", "RS" }, { "JoyMenu", "Start" }
    };

    public static void Hold(IEnumerable<string> buttons, float leftStickX, float leftStickY, float rightStickX, float rightStickY) {
        var now = new HashSet<string>(buttons);
        down.Clear();
        foreach (string button in now) if (!held.Contains(button)) down.Add(button);
        held.Clear();
        held.UnionWith(now);
        leftX = leftStickX; leftY = leftStickY; rightX = rightStickX; rightY = rightStickY;
    }

    public static bool GetButtonDown(string name) { return down.Contains(name); }
    public static bool GetButton(string name) { return held.Contains(name); }
    public static void ResetButtonStatus(string name) { down.Remove(name); }
    public static float GetJoyLeftStickX() { return leftX; }
    public static float GetJoyLeftStickY() { return leftY; }
    public static float GetJoyRightStickX() { return rightX; }
    public static float GetJoyRightStickY() { return rightY; }
    public static bool IsGamepadActive() { return m_gamepadActive; }

    public string GetBoundKeyString(string name, bool emptyNoneKey) {
        string label;
        return m_labels.TryGetValue(name, out label) ? label : "";
    }
}

public static class ZCursor {
    public static bool IsRequested { get; private set; }
    public static CursorLockMode LockState { get { return Cursor.lockState; } set { Cursor.lockState = value; } }
    public static void Show() { IsRequested = true; }
    public static void Hide() { IsRequested = false; }
}

public static class Menu {
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public static class InventoryGui {
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public static class TextInput {
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public static class Console {
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public sealed class Chat : MonoBehaviour {
    public static Chat instance;
    public bool m_hasFocus;
    private void Awake() { instance = this; }
    public bool HasFocus() { return m_hasFocus; }
}
