using System;
using System.Collections.Generic;
using MelsaNex.ModCore;
using DiceKingdoms.Game;
using DiceKingdoms.Game.Statistics;
using DiceKingdoms.Network;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace MelsaNex.Revive;

/// <summary>
/// Where a character can come back to. Works on the host and on the client, the same way and without
/// changing the game:
/// - the match's own snapshots (DiceKingdoms.Network.SnapshotStore, kept for the whole match: all the
///   resources, all the techs, build plans included). Loading a snapshot also needs the terrain, so the
///   terrain of every player is kept while the match runs (Latest, refreshed next to take snapshots);
/// - a fresh beginning: the island of a new match on the map (the route type from the lobby and the
///   terrain fed from Latest, so the island looks like it did then) + the start defaults.
/// </summary>
internal static partial class Snapshots
{
    // per player, kept while the match runs: the last read terrain and the one read right after the
    // island was built (the base of the fresh beginning). Wiped at the end/start of a match by Clear.
    private static readonly Dictionary<ulong, Terrain> Latest = new Dictionary<ulong, Terrain>();
    private static readonly Dictionary<ulong, Terrain> Start = new Dictionary<ulong, Terrain>();

    /// <summary>Forgets everything, before a (new) match starts or ends.</summary>
    internal static void Clear()
    {
        Latest.Clear();
        Start.Clear();
    }

    /// <summary>Reads the island's ground and nature to the match's Latest (and, on the first read, to the Start).</summary>
    internal static void Take(MatchPlayer p, bool alsoStart)
    {
        IslandGrid grid = p?.Island?.grid;
        if (grid == null) return;
        try
        {
            // One Terrain per player is reused, and its arrays are passed back into ReadArray on
            // each read.
            if (!Latest.TryGetValue(p.Id, out Terrain last))
                Latest[p.Id] = last = new Terrain();
            Read(grid, last);
            // Start is kept from the first successful read of the match and never overwritten.
            if (alsoStart && !Start.ContainsKey(p.Id))
            {
                Terrain start = new Terrain();
                if (Read(grid, start)) Start[p.Id] = start;
            }
        }
        catch (Exception error) { Plugin.Once("terrain", "revive (terrain copy): " + error.Message); }
    }

    /// <summary>
    /// Bytes before the first element of an Il2Cpp array: object header, bounds and length, 32 on a
    /// 64-bit process.
    /// </summary>
    private static readonly int Header = 4 * IntPtr.Size;

    private sealed class Terrain
    {
        public byte[] Ground, Nature;
    }

    /// <summary>Reads the grid's ground and nature layers (the array bytes). False if the arrays are nowhere.</summary>
    private static bool Read(IslandGrid grid, Terrain t)
    {
        Il2CppArrayBase<GroundTile> ground = grid.groundLayer?.contents;
        Il2CppArrayBase<Il2CppSystem.Nullable<NatureTile>> nature = grid.natureLayer?.contents;
        if (ground == null || nature == null) return false;
        t.Ground = ReadArray(ground.Pointer, t.Ground);
        t.Nature = ReadArray(nature.Pointer, t.Nature);
        return true;
    }

    private static int IndexOf(GameState gs, Player player)
    {
        Il2CppSystem.Collections.Generic.List<Player> all = gs?.Players;
        if (all == null || player == null) return -1;
        for (int i = 0; i < all.Count; i++)
            if (all[i] != null && all[i].Pointer == player.Pointer) return i;
        return -1;
    }

    /// <summary>True when the snapshot has resource storage (not the empty one from before the first turn).</summary>
    private static bool HasCapacity(SyncData s)
    {
        ResourceAmount c = s.storage.capacity;
        return c.food + c.wood + c.stone + c.gold + c.hammer + c.culture + c.military > 0;
    }

    /// <summary>The match's own snapshot for the player: first one with a capacity (last = from the end).</summary>
    private static bool Find(SnapshotStore store, int player, bool last, out SnapshotStore.Key key)
    {
        key = default;
        Il2CppSystem.Collections.Generic.Dictionary<SnapshotStore.Key, SyncData> stats = store.statisticsStore;
        Il2CppSystem.Collections.Generic.Dictionary<SnapshotStore.Key, IslandGrid.SyncData> grids = store.gridStore;
        if (stats == null || grids == null) return false;
        int maxTurn = store.maxTurn, maxPhase = store.maxPhase;
        // Forward: turn 0, then every phase of it, and so on. With last, the scan starts at
        // maxTurn and maxPhase and goes backwards.
        for (int i = 0; i <= maxTurn; i++)
        {
            int turn = last ? maxTurn - i : i;
            for (int j = 0; j <= maxPhase; j++)
            {
                int phase = last ? maxPhase - j : j;
                SnapshotStore.Key k = new SnapshotStore.Key(player, turn, phase);
                // A key counts only if both the statistics and the grid are stored under it.
                if (stats.ContainsKey(k) && grids.ContainsKey(k) && HasCapacity(stats[k]))
                {
                    key = k;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Is there still a castle on the island (it is lost, no castle: fresh start).</summary>
    internal static bool HasCastle(IslandGrid grid)
    {
        if (grid == null) return false;
        foreach (Building b in grid.Buildings)
            if (b.type != null && b.type.name == BuildingTypeName.Castle) return true;
        return false;
    }
}
