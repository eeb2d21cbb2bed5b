// Stand-in for the game's world data and network classes (the game's own assembly), which can't
// be had here: one local peer, no connection.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// A networked object's data: ints and floats keyed by an int, a string key being its stable
/// hash.
/// </summary>
public sealed class ZDO {
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    private readonly int prefab;
    public long m_owner;
    public ZDO(int prefab, long owner) { this.prefab = prefab; m_owner = owner; }

    /// <summary>
    /// 32-bit FNV-1a of the string's characters: the same on every peer and run.
    /// </summary>
    public static int Hash(string text) {
        unchecked {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }

    public int GetPrefab() { return prefab; }
    public int GetInt(string name) { int value; return ints.TryGetValue(Hash(name), out value) ? value : 0; }
    public float GetFloat(string name, float defaultValue) { return GetFloat(Hash(name), defaultValue); }
    public float GetFloat(int hash, float defaultValue) { float value; return floats.TryGetValue(hash, out value) ? value : defaultValue; }
    public void Set(string name, int value) { ints[Hash(name)] = value; }
    public void Set(string name, float value) { Set(Hash(name), value); }
    public void Set(int hash, float value) { floats[hash] = value; }
}

public static class ZDOVars {
    public static readonly int s_fuel = ZDO.Hash("fuel");
}

public sealed class ZNetView : MonoBehaviour {
    private ZDO zdo;

    private void Awake() { zdo = new ZDO(ZDO.Hash(gameObject.name), ZNet.LocalPeer); }
    public bool IsValid() { return zdo != null; }
    public ZDO GetZDO() { return zdo; }
    public bool IsOwner() { return zdo.m_owner == ZNet.LocalPeer; }
    public void ClaimOwnership() { zdo.m_owner = ZNet.LocalPeer; }
}

public sealed class ZNetScene : MonoBehaviour {
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }
    public GameObject GetPrefab(int hash) { return m_prefabs.Find(prefab => prefab && ZDO.Hash(prefab.name) == hash); }
}

public sealed class ZNet : MonoBehaviour {
    public const long LocalPeer = 1;
    public static ZNet instance;
    private double time;

    private void Awake() { instance = this; }
    private void Update() { time += Time.unscaledDeltaTime; }
    public double GetTimeSeconds() { return time; }
}

/// <summary>
/// Replaces each $token with its entry in the table; unknown tokens stay as they are.
/// </summary>
public sealed class Localization {
    private static Localization current;
    private static readonly Regex Token = new Regex(@"\$\w+");
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public static Localization instance { get { return current ?? (current = new Localization()); } }

    public string Localize(string text) {
        string word;
        return Token.Replace(text, match => m_translations.TryGetValue(match.Value.Substring(1), out word) ? word : match.Value);
    }
}
