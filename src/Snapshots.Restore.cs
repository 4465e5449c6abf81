using System;
using System.Runtime.InteropServices;
using DiceKingdoms.Game;
using DiceKingdoms.Game.Statistics;
using DiceKingdoms.Network;
using Il2CppInterop.Runtime;
using MelsaNex.ModCore;

namespace MelsaNex.Revive;

/// <summary>The way back: the game loads the player's own snapshot and the kept terrain is laid under it.</summary>
internal static partial class Snapshots
{
    /// <summary>The element bytes of an Il2Cpp array, into the given buffer when it has the right size.</summary>
    private static byte[] ReadArray(IntPtr array, byte[] into)
    {
        int size = (int)IL2CPP.il2cpp_array_get_byte_length(array);
        byte[] bytes = into != null && into.Length == size ? into : new byte[size];
        Marshal.Copy(array + Header, bytes, 0, size);
        return bytes;
    }

    /// <summary>Kept bytes back over an array's elements; false when the sizes differ.</summary>
    private static bool WriteArray(IntPtr array, byte[] from)
    {
        if (from == null || from.Length != IL2CPP.il2cpp_array_get_byte_length(array)) return false;
        Marshal.Copy(from, 0, array + Header, from.Length);
        return true;
    }

    /// <summary>Puts the player back as the outcome says (the rule texts in Rules); why tells a failure.</summary>
    internal static bool Restore(MatchPlayer p, Outcome got, out string why)
    {
        why = null;
        GameState gs = GameState.Instance;
        Player player = p?.Game;
        int index = IndexOf(gs, player);
        if (index < 0)
        {
            why = "not a player of this match";
            return false;
        }
        // Fresh goes back to the start of the match, the others to the last snapshot before the fall.
        bool fresh = got == Outcome.Fresh;
        if (!Find(gs.snapshots, index, !fresh, out SnapshotStore.Key key))
        {
            why = "no snapshot of the island";
            return false;
        }
        if (!(fresh ? Start : Latest).TryGetValue(p.Id, out Terrain terrain))
        {
            why = "no terrain kept";
            return false;
        }
        gs.LoadSnapshot(player, key);
        IslandGrid grid = player.island.grid;
        if (!WriteArray(grid.groundLayer.contents.Pointer, terrain.Ground) ||
            !WriteArray(grid.natureLayer.contents.Pointer, terrain.Nature))
        {
            why = "the kept terrain does not fit the island";
            return false;
        }
        SyncData stats = player.statistics;
        if (got == Outcome.NoCulture)
            stats.storage.stored.culture = 0;
        if (fresh)
        {
            ResourceAmount full = stats.storage.capacity;
            stats.storage.stored = new ResourceAmount
            {
                food = full.food, wood = full.wood, stone = full.stone, military = full.military,
                hammer = 10, culture = 15, gold = 0,
            };
            stats.techs.Clear();
        }
        player.defeated = false;
        return true;
    }
}
