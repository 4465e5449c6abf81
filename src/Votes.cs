using System;
using System.Globalization;
using MelsaNex.ModCore;
using UnityEngine;

namespace MelsaNex.Revive;

/// <summary>
/// This viewer's side of the vote: the host's state as it arrives, and the ballots, each written as
/// its voter's own player value. Only the host counts them (Host).
/// </summary>
internal static class Votes
{
    private const string StateKey = "revive.state";
    private const string BallotKey = "revive.ballot";

    /// <summary>When the current vote and stage reached this viewer.</summary>
    private static float _since;

    internal static VoteState Current { get; private set; }

    internal static event Action Changed;

    internal static event Action BallotsChanged;

    internal static ulong LocalId => ModCore.ModCore.Players.Local?.Id ?? 0;

    internal static void Install() => ModCore.ModCore.Lobby.PlayerValues.Changed += OnValues;

    private static void OnValues(ulong id)
    {
        // Only the host's state counts; anything else in its place is not a vote. The host has
        // applied its own already.
        if (ModCore.ModCore.Players.Find(id)?.IsHost == true &&
            VoteState.Read(ModCore.ModCore.Lobby.PlayerValues.Get(id, StateKey)) is { } state &&
            state.Write() != Current?.Write())
            Apply(state);
        if (Current != null && Current.Voters.Contains(id))
            BallotsChanged?.Invoke();
    }

    internal static void Apply(VoteState state)
    {
        if (Current == null || Current.Seq != state.Seq || Current.Stage != state.Stage)
            _since = Time.unscaledTime;
        Current = state;
        Changed?.Invoke();
    }

    /// <summary>The ballot is tagged with the vote's Seq, so it never counts in another vote.</summary>
    internal static void Cast(bool yes)
    {
        if (!CanVote) return;
        ModCore.ModCore.Lobby.PlayerValues.Set(BallotKey,
            Current.Seq.ToString(CultureInfo.InvariantCulture) + (yes ? ":1" : ":0"));
        BallotsChanged?.Invoke();
    }

    internal static bool? BallotOf(ulong id)
    {
        string raw = ModCore.ModCore.Lobby.PlayerValues.Get(id, BallotKey);
        if (Current == null || raw == null) return null;
        string[] part = raw.Split(':');
        if (part.Length != 2 || part[0] != Current.Seq.ToString(CultureInfo.InvariantCulture)) return null;
        return part[1] == "1";
    }

    internal static bool? MyBallot => BallotOf(LocalId);

    internal static bool CanVote =>
        Current is { Stage: Stage.Vote } s && s.Voters.Contains(LocalId) && MyBallot == null;

    internal static (int yes, int no) Count()
    {
        int yes = 0, no = 0;
        if (Current != null)
            foreach (ulong id in Current.Voters)
                if (BallotOf(id) is { } ballot)
                {
                    if (ballot) yes++;
                    else no++;
                }
        return (yes, no);
    }

    /// <summary>Seconds since the current vote and stage reached this viewer.</summary>
    internal static float Age => Current == null ? 0 : Time.unscaledTime - _since;

    internal static int SecondsLeft =>
        Current == null ? 0 : Math.Max(0, (int)Math.Ceiling(Current.Seconds - Age));
}
