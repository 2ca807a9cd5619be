// Stand-ins for the game's pieces, items, players, wards, HUD and key names (plain, not the
// game's code).
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>The game's prefabs by name.</summary>
public class ZNetScene
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
}

public class ItemDrop : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    public string m_name;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class WearNTear : MonoBehaviour
{
    public bool m_supports = true;
    /// <summary>The size the colliders were last set up for.</summary>
    public Vector3 m_colliderSize;

    private void Awake() { SetupColliders(); }

    private void SetupColliders() { m_colliderSize = transform.localScale; }
}

/// <summary>Someone else's ward: inside its radius, this player may not build or change things.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_all = new List<PrivateArea>();
    public float m_radius = 10f;

    private void Awake() { s_all.Add(this); }
    private void OnDestroy() { s_all.Remove(this); }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !s_all.Any(a => Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

public class Character : MonoBehaviour
{
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        MessageHud.instance?.ShowMessage(type, msg);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public string m_name = "";
    public float m_health = 100f;
    public string GetPlayerName() => m_name;
    public bool IsDead() => m_health <= 0f;
}

public class MessageHud
{
    public enum MessageType { Center = 2 }
    public static MessageHud instance;
    /// <summary>Every message shown, in order.</summary>
    public readonly List<string> m_shown = new List<string>();
    public void ShowMessage(MessageType type, string text) { m_shown.Add(text); }
}

public class Localization
{
    public static Localization instance;
    /// <summary>The keys bound to the game's actions.</summary>
    public readonly Dictionary<string, string> m_keys = new Dictionary<string, string> { ["Use"] = "E", ["AltPlace"] = "Shift" };

    public string Localize(string text) =>
        Regex.Replace(text, @"\$KEY_(\w+)", m => m_keys.TryGetValue(m.Groups[1].Value, out string k) ? k : m.Value);
}
