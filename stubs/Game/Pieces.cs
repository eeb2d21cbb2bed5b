// Stand-in for the game's pieces, fires, wards and HUD (the game's own assembly), which can't be
// had here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable {
    string GetHoverText();
}

public sealed class Hud : MonoBehaviour {
    public string m_hoverText = "";

    private void Update() { UpdateCrosshair(Player.m_localPlayer, 0f); }

    /// <summary>
    /// Shows the hover text of what the player looks at.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage) {
        GameObject hover = player ? player.GetHoverObject() : null;
        Hoverable hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        string text = hoverable != null ? hoverable.GetHoverText() : "";
        m_hoverText = text;
    }
}

public sealed class Piece : MonoBehaviour {
    public string m_name = "";
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
}

public sealed class Ship : MonoBehaviour { }

public sealed class ItemDrop : MonoBehaviour { }

/// <summary>
/// Burns one fuel every m_secPerFuel seconds on the owner, unless its fuel is infinite.
/// </summary>
public sealed class Fireplace : MonoBehaviour, Hoverable {
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public float m_startFuel = 3f, m_maxFuel = 10f, m_secPerFuel = 60f;
    private ZNetView m_nview;

    private void Awake() {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }

    private void Update() { UpdateFireplace(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFireplace() {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_fuel, Mathf.Max(zdo.GetFloat(ZDOVars.s_fuel, 0f) - Time.unscaledDeltaTime / m_secPerFuel, 0f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBurning() { return m_infiniteFuel || m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f; }

    public string GetHoverText() {
        string name = Localization.instance.Localize(GetComponent<Piece>().m_name);
        if (m_infiniteFuel || !m_fuelItem) return name;
        return name + " ( " + m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f).ToString("0.0") + "/" + m_maxFuel + " )\n[E] Add fuel";
    }
}

/// <summary>
/// A ward: it keeps out players it does not permit within its radius.
/// </summary>
public sealed class PrivateArea : MonoBehaviour {
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_permitted;

    private void OnEnable() { s_allAreas.Add(this); }
    private void OnDisable() { s_allAreas.Remove(this); }

    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) {
        return !s_allAreas.Exists(area => !area.m_permitted && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius);
    }
}

public sealed class HotkeyBar : MonoBehaviour {
    public int m_selected, m_slots = 8;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() {
        if (ZInput.GetButtonDown("JoyHotbarLeft")) m_selected = (m_selected + m_slots - 1) % m_slots;
        if (ZInput.GetButtonDown("JoyHotbarRight")) m_selected = (m_selected + 1) % m_slots;
    }
}

public sealed class GameCamera : MonoBehaviour {
    private void LateUpdate() { UpdateMouseCapture(); }

    /// <summary>
    /// Locks and hides the cursor for play, unless it is requested or a menu is visible.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture() {
        if (ZCursor.IsRequested || Menu.IsVisible() || InventoryGui.IsVisible()) return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}
