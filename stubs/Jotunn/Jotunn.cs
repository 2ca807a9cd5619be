// Stand-in for Jotunn, the modding library (plain, not Jotunn's code): cloned prefabs, custom
// pieces in the hammer's table, its events and the attributes the plug-in names.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Utils
{
    /// <summary>
    /// Each enum has only the one value used here, while Jotunn's enums offer more compatibility
    /// levels and version strictnesses.
    /// </summary>
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub, so no mod or version check happens when a
        /// player connects, unlike Jotunn, which enforces them.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }

    public static class PieceTables { public const string Hammer = "Hammer"; }
    public static class PieceCategories { public const string Misc = "Misc"; }
    public static class CraftingStations { public const string Workbench = "Workbench"; }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public bool Recover;
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }

        /// <summary>
        /// The fixReference argument is ignored here, whereas Jotunn uses it to resolve the
        /// prefab's mock references to the game's real objects.
        /// </summary>
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            Piece = prefab.GetComponent<Piece>();
            Config = config;
            Piece.m_name = config.Name;
            Piece.m_icon = config.Icon;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; private set; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>A copy of a game prefab under a new name, itself a prefab: it does not wake.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = ZNetScene.instance?.GetPrefab(baseName);
            if (original == null) return null;
            GameObject copy = original.Clone(false);
            copy.name = name;
            return copy;
        }

        /// <summary>Raised by the host once the game's prefabs are loaded.</summary>
        public static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        internal static void Reset() { Instance = new PrefabManager(); OnVanillaPrefabsAvailable = null; }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; private set; } = new PieceManager();
        public static event Action OnPiecesRegistered;
        private readonly Dictionary<string, Dictionary<string, List<CustomPiece>>> _tables =
            new Dictionary<string, Dictionary<string, List<CustomPiece>>>();

        public void AddPiece(CustomPiece piece)
        {
            if (!_tables.TryGetValue(piece.Config.PieceTable, out var table))
                _tables[piece.Config.PieceTable] = table = new Dictionary<string, List<CustomPiece>>();
            if (!table.TryGetValue(piece.Config.Category, out var list)) table[piece.Config.Category] = list = new List<CustomPiece>();
            list.Add(piece);
        }

        /// <summary>A table's pieces by category.</summary>
        public IReadOnlyDictionary<string, List<CustomPiece>> GetPieceTable(string name) =>
            _tables.TryGetValue(name, out var t) ? t : new Dictionary<string, List<CustomPiece>>();

        /// <summary>Raised by the host once the game's ObjectDB exists: each piece's requirements
        /// resolve to its resources (items the game lacks are left out), then the event.</summary>
        public static void RegisterPieces()
        {
            foreach (CustomPiece p in Instance._tables.Values.SelectMany(t => t.Values).SelectMany(l => l))
                p.Piece.m_resources = p.Config.Requirements
                    .Select(r => new { r, drop = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>() })
                    .Where(x => x.drop != null)
                    .Select(x => new Piece.Requirement { m_resItem = x.drop, m_amount = x.r.Amount, m_recover = x.r.Recover })
                    .ToArray();
            OnPiecesRegistered?.Invoke();
        }

        internal static void Reset() { Instance = new PieceManager(); OnPiecesRegistered = null; }
    }

    public static class SynchronizationManager
    {
#pragma warning disable CS0067 // raised by the server's settings reaching this game, which no game here does
        public static event EventHandler OnConfigurationSynchronized;
#pragma warning restore CS0067
    }
}
