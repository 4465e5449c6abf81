// Stand-in for the game's own types (DiceKingdoms.Game, .Game.Statistics, .Network): islands with
// their buildings and terrain, each player's statistics, and the match's snapshot store that the
// game fills at every phase, with only what src/ and the example call.
using System;
using System.Collections.Generic;
using System.Linq;
using DiceKingdoms.Game;
using DiceKingdoms.Game.Statistics;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DiceKingdoms.Game
{
    public enum BuildingTypeName { Castle, Cottage, Farm, Sawmill, Quarry, Barracks, Market }

    public sealed class BuildingType
    {
        public BuildingTypeName name;
    }

    public sealed class BuildingTypes
    {
        private readonly Dictionary<BuildingTypeName, BuildingType> _all =
            Enum.GetValues<BuildingTypeName>().ToDictionary(n => n, n => new BuildingType { name = n });

        public BuildingType castle => Of(BuildingTypeName.Castle);

        public BuildingType cottage => Of(BuildingTypeName.Cottage);

        public BuildingType Of(BuildingTypeName name) => _all[name];
    }

    public sealed class Building
    {
        public BuildingType type;
    }

    public struct GroundTile
    {
        public int kind;
    }

    public struct NatureTile
    {
        public int kind;
    }

    public sealed class GridLayer<T> where T : unmanaged
    {
        public Il2CppArrayBase<T> contents = new Il2CppArrayBase<T>(IslandGrid.Tiles);
    }

    public sealed class IslandGrid
    {
        internal const int Tiles = 36;

        public readonly BuildingTypes buildingTypes = new BuildingTypes();
        public readonly Il2CppSystem.Collections.Generic.List<Building> Buildings = new Il2CppSystem.Collections.Generic.List<Building>();
        public readonly GridLayer<GroundTile> groundLayer = new GridLayer<GroundTile>();
        public readonly GridLayer<Il2CppSystem.Nullable<NatureTile>> natureLayer = new GridLayer<Il2CppSystem.Nullable<NatureTile>>();

        /// <summary>What a snapshot keeps of a grid: its buildings; the terrain is not in it.</summary>
        public sealed class SyncData
        {
            public readonly List<BuildingTypeName> buildings = new List<BuildingTypeName>();
        }

        /// <summary>A new island: the starting buildings on ground and nature of its own.</summary>
        internal IslandGrid(int seed)
        {
            foreach (BuildingTypeName n in new[] { BuildingTypeName.Castle, BuildingTypeName.Cottage, BuildingTypeName.Farm })
                Add(n);
            for (int i = 0; i < Tiles; i++)
            {
                groundLayer.contents[i] = new GroundTile { kind = (i * 7 + seed * 3) % 5 + 1 };
                natureLayer.contents[i] = new Il2CppSystem.Nullable<NatureTile>
                    { hasValue = (i + seed) % 4 == 0, value = new NatureTile { kind = (i + seed) % 3 + 1 } };
            }
        }

        public void Add(BuildingTypeName name) => Buildings.Add(new Building { type = buildingTypes.Of(name) });

        internal SyncData Save()
        {
            var data = new SyncData();
            data.buildings.AddRange(Buildings.Select(b => b.type.name));
            return data;
        }

        internal void Load(SyncData data)
        {
            Buildings.Clear();
            data.buildings.ForEach(Add);
        }

        internal void Wipe()
        {
            Buildings.Clear();
            for (int i = 0; i < Tiles; i++)
            {
                groundLayer.contents[i] = default;
                natureLayer.contents[i] = default;
            }
        }
    }

    public sealed class Island
    {
        public IslandGrid grid;
        public readonly IslandSkins Skins = new IslandSkins();
    }

    public sealed class IslandSkins
    {
        public BuildingVisual GetBuildingVisualPrefab(BuildingType type) => new BuildingVisual(type);
    }

    public sealed class BuildingVisual
    {
        private readonly BuildingType _type;

        internal BuildingVisual(BuildingType type) => _type = type;

        /// <summary>The building's picture in the player's colour.</summary>
        public Sprite Icon(Color tint) => new Sprite($"{_type.name}#{ColorUtility.ToHtmlStringRGB(tint)}");
    }

    public sealed class Player : Il2CppObjectBase
    {
        public Color Color;
        public Island island;
        public SyncData statistics;
        public bool defeated;

        /// <summary>The castle falls: the island is wiped and its player defeated.</summary>
        public void Raze()
        {
            island.grid.Wipe();
            statistics = new SyncData();
            defeated = true;
        }
    }
}

namespace DiceKingdoms.Game.Statistics
{
    public struct ResourceAmount
    {
        public int food, wood, stone, gold, hammer, culture, military;
    }

    public sealed class Storage
    {
        public ResourceAmount capacity, stored;
    }

    public sealed class SyncData
    {
        public Storage storage = new Storage();
        public Il2CppSystem.Collections.Generic.List<string> techs = new Il2CppSystem.Collections.Generic.List<string>();

        internal SyncData Copy()
        {
            var copy = new SyncData { storage = new Storage { capacity = storage.capacity, stored = storage.stored } };
            copy.techs.AddRange(techs);
            return copy;
        }
    }
}

namespace DiceKingdoms.Network
{
    public sealed class SnapshotStore
    {
        public readonly record struct Key(int player, int turn, int phase);

        public readonly Il2CppSystem.Collections.Generic.Dictionary<Key, SyncData> statisticsStore = new Il2CppSystem.Collections.Generic.Dictionary<Key, SyncData>();
        public readonly Il2CppSystem.Collections.Generic.Dictionary<Key, IslandGrid.SyncData> gridStore = new Il2CppSystem.Collections.Generic.Dictionary<Key, IslandGrid.SyncData>();
        public int maxTurn, maxPhase;
    }

    public sealed class GameState
    {
        /// <summary>The running match's state.</summary>
        public static GameState Instance { get; private set; }

        public readonly Il2CppSystem.Collections.Generic.List<Player> Players = new Il2CppSystem.Collections.Generic.List<Player>();
        public readonly SnapshotStore snapshots = new SnapshotStore();

        internal static void Begin(IEnumerable<Player> players)
        {
            Instance = new GameState();
            foreach (Player p in players)
            {
                p.island = new Island { grid = new IslandGrid(Instance.Players.Count) };
                p.statistics = new SyncData();
                p.statistics.storage.capacity = new ResourceAmount { food = 20, wood = 20, stone = 20, gold = 10, hammer = 10, culture = 30, military = 10 };
                p.statistics.storage.stored = new ResourceAmount { food = 8, wood = 6, stone = 4, gold = 2, hammer = 3, military = 2 };
                p.defeated = false;
                Instance.Players.Add(p);
            }
        }

        /// <summary>Every player's statistics and grid under its number in Players.</summary>
        internal void Store(int turn, int phase)
        {
            for (int i = 0; i < Players.Count; i++)
            {
                var key = new SnapshotStore.Key(i, turn, phase);
                snapshots.statisticsStore[key] = Players[i].statistics.Copy();
                snapshots.gridStore[key] = Players[i].island.grid.Save();
            }
            snapshots.maxTurn = Math.Max(snapshots.maxTurn, turn);
            snapshots.maxPhase = Math.Max(snapshots.maxPhase, phase);
        }

        /// <summary>Loads a stored grid and stored statistics back onto the player.</summary>
        public void LoadSnapshot(Player player, SnapshotStore.Key key)
        {
            player.island.grid.Load(snapshots.gridStore[key]);
            player.statistics = snapshots.statisticsStore[key].Copy();
        }
    }
}
