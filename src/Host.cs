using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using MelsaNex.ModCore;

namespace MelsaNex.Revive;

/// <summary>
/// The host's rule.  Everything here runs on the machine that owns the match:
/// a player hears about a vote by reading a player value, nobody else
/// acts on one, and there is one vote at a time.
/// </summary>
internal static class Host
{
    private const float SpinSeconds = 8f;

    private static Vote? _vote;
    private static bool _busy;
    private static int _seq;
    private static bool _startTaken;
    /// <summary>
    /// Players whose loss is waiting for a vote, taken one at a time because there is only one vote
    /// at a time.
    /// </summary>
    private static readonly Queue<ulong> Waiting = new();

    /// <summary>
    /// Stops a defeated player from being counted as a new loss at every phase.
    /// </summary>
    private static readonly HashSet<ulong> Down = new();          // holds a mark right now
    private static readonly Dictionary<ulong, int> Losses = new(); // times this match
    private static readonly Dictionary<ulong, Outcome> Comeback = new(); // spun back
    private static readonly Random Rng = new();

    private sealed class Vote
    {
        public int Seq;
        public ulong Dead;
        public List<ulong> Voters = new();
        public readonly Dictionary<ulong, bool> Ballots = new();
        public bool Open = true;
    }

    /// <summary>True on the host.</summary>
    internal static bool IsHost =>
        ModCore.ModCore.Players.Local?.IsHost == true;

    internal static void Install(ConfigFile config)
    {
        ModCore.ModCore.Match.Started += Reset;
        ModCore.ModCore.Match.Ended += Reset;
        ModCore.ModCore.Match.GameOver += Stop;
        ModCore.ModCore.Match.PhaseEntered += OnPhase;
        ModCore.ModCore.Lobby.PlayerValues.Changed += OnValues;
        ModCore.ModCore.Lobby.Changed += Recheck;
    }

    private static bool DevSolo => false;

    private static void Reset()
    {
        Waiting.Clear();
        Down.Clear();
        Losses.Clear();
        Comeback.Clear();
        _vote = null;
        _busy = false;
        // A random base each match, so a vote number left from an earlier match is unlikely to
        // equal a new one.
        _seq = Rng.Next(1, 1000000) * 100;
        _startTaken = false;
        Snapshots.Clear();
        Clock.Clear();
        // a stage left in the lobby would seat the window in the next match
        if (IsHost && ModCore.ModCore.Lobby.InLobby)
            ModCore.ModCore.Lobby.PlayerValues.Set("revive.state", new VoteState().Write());
    }

    private static void Stop()
    {
        Waiting.Clear();
        Comeback.Clear();
        if (_vote != null)
            _vote.Open = false;
        Clock.Clear();
    }

    private static bool Revivable(MatchPlayer? p) =>
        p != null && (!p.IsAI || DevSolo);

    // ----- detection -----

    private static void OnPhase(MatchPhase phase)
    {
        if (!Rules.On || !IsHost || !ModCore.ModCore.Match.Running)
            return;
        try
        {
            // Back first, at the start of the turn.
            if (phase == MatchPhase.Setup)
                PutBack();

            FindLosses();

            // Snapshots of everyone still holding a castle; the first setup
            // phase of the match also takes the start snapshot.
            bool start =
                phase == MatchPhase.Setup && !_startTaken;
            foreach (var p in ModCore.ModCore.Players.All)
                if (Revivable(p) && !p.IsDefeated && Snapshots.HasCastle(p.Island?.grid))
                    Snapshots.Take(p, start);
            if (start)
                _startTaken = true;

            // While a vote or its result is showing, new losses wait in the queue; Done picks them
            // up.
            if (!_busy)
                Next();
        }
        catch (Exception x) { Plugin.Once("phase", "revive (phase): " + x); }
    }

    private static void FindLosses()
    {
        foreach (var p in ModCore.ModCore.Players.All)
        {
            if (!Revivable(p) || !p.IsDefeated || Down.Contains(p.Id))
                continue;
            // A loss counts once the castle is gone.
            if (Snapshots.HasCastle(p.Island?.grid))
                continue;

            Down.Add(p.Id);
            // Losses accumulate over the whole match; beyond Rules.Times there is no vote.
            int n = Losses.TryGetValue(p.Id, out int had) ? had + 1 : 1;
            Losses[p.Id] = n;
            Plugin.L.LogInfo($"turn {ModCore.ModCore.Match.Turn}: {p.Name} lost the castle ({n}. time)");

            if (n > Rules.Times)
                Post("log.noMore", p);          // final: nobody votes on it
            else
                Waiting.Enqueue(p.Id);
        }
    }

    /// <summary>Restore everyone the spin brought back.</summary>
    private static void PutBack()
    {
        // A copy, because entries are removed from Comeback inside the loop.
        foreach (var (id, got) in Comeback.ToList())
        {
            Comeback.Remove(id);
            var p = ModCore.ModCore.Players.Find(id);
            if (p == null || !p.IsDefeated)
                continue;            // were restored already in this match
            bool done;
            string why;
            try { done = Snapshots.Restore(p, got, out why); }
            catch (Exception x) { done = false; why = x.Message; Plugin.L.LogError("revive: " + x); }
            if (done)
            {
                // A later loss is then counted again and raises Losses.
                Down.Remove(id);     // out again, and next time is not first
                Post("log.back", p);
            }
            else
            {
                Plugin.L.LogWarning($"revive: {p.Name} could not be put back: {why}");
                Post("log.backFailed", p);
            }
        }
    }

    // ----- the vote -----

    private static void Next()
    {
        while (Waiting.Count > 0)
        {
            var p = ModCore.ModCore.Players.Find(Waiting.Dequeue());
            if (p == null || !p.IsDefeated)
                continue;
            // the call must still have both sides in it
            if (Sides() < 2)
            {
                Plugin.L.LogInfo($"revive: the match is decided, no vote for {p.Name}");
                continue;
            }
            // Only live, connected humans other than the player who lost.
            var voters = ModCore.ModCore.Players.All
                .Where(v => !v.IsAI && !v.IsDefeated && v.IsConnected && v.Id != p.Id)
                .Select(v => v.Id)
                .ToList();
            if (voters.Count == 0 && DevSolo && ModCore.ModCore.Players.Local != null)
                voters.Add(ModCore.ModCore.Players.Local.Id);
            if (voters.Count == 0)
            {
                Post("log.noVoters", p);        // nobody left to vote
                continue;
            }
            Begin(p, voters);
            return;
        }
    }

    private static int Sides()
    {
        var live = ModCore.ModCore.Players.All.Where(p => !p.IsDefeated).ToList();
        if (!ModCore.ModCore.Match.Settings.Teams)
            return live.Count;
        // With teams, a side is a team, so several live players of one team count as one.
        return live.Select(p => p.Team).Distinct().Count();
    }

    private static void Begin(MatchPlayer p, List<ulong> voters)
    {
        _busy = true;
        _vote = new Vote { Seq = ++_seq, Dead = p.Id, Voters = voters };
        int window = Rules.Seconds;
        int seq = _vote.Seq;
        // One second past the shown countdown; the captured number makes a timer from an earlier
        // vote do nothing.
        Clock.At(window + 1, () => Timeout(seq));   // a player who froze cannot hold it up

        Publish(new VoteState
        {
            Seq = _vote.Seq,
            Stage = Stage.Vote,
            Dead = p.Id,
            Seconds = window,
            Voters = voters,
        });
        Post("log.vote", p);
        Plugin.L.LogInfo($"revive: vote {_vote.Seq} about {p.Name}, {voters.Count} voter(s), {window} s");

        // A voter's value from before this vote is theirs and counts now.
        foreach (var id in voters)
            if (Votes.BallotOf(id) is { } prior)
                Receive(id, seq, prior);
    }

    private static void OnValues(ulong steamId)
    {
        if (!Rules.On || !IsHost || _vote is not { Open: true } || !_vote.Voters.Contains(steamId))
            return;
        if (Votes.BallotOf(steamId) is { } yes)
            Receive(steamId, _vote.Seq, yes);
    }

    internal static void Receive(ulong voter, int seq, bool yes)
    {
        Vote v = _vote;
        // A voter's first ballot stands; later changes are ignored.
        if (v == null || !v.Open || v.Seq != seq || !v.Voters.Contains(voter) || v.Ballots.ContainsKey(voter))
            return;                          // wrong vote, late, or asked twice
        v.Ballots[voter] = yes;
        Decide(v);
    }

    /// <summary>The lobby changed: count the open vote again, since a voter
    /// who left without voting no longer counts.</summary>
    private static void Recheck()
    {
        if (!Rules.On || !IsHost || _vote is not { Open: true } v)
            return;
        try { Decide(v); }
        catch (Exception x) { Plugin.Once("recheck", "revive (vote after a player left): " + x); }
    }

    private static void Timeout(int seq)
    {
        Vote v = _vote;
        if (v is not { Open: true } || v.Seq != seq)
            return;
        int yes = v.Ballots.Values.Count(b => b);
        // Time running out always fails, whatever the ballots so far; passing needs a majority
        // before then.
        Fail(yes, v.Ballots.Count - yes);    // nobody else is coming
    }

    /// <summary>Counted over the voters who have voted or are still
    /// connected: more than half yes passes, half or more no fails, and
    /// nobody left at all fails.</summary>
    private static void Decide(Vote v)
    {
        if (v == null || !v.Open)
            return;
        // A voter who left without voting drops out: of 4, one gone, 3 remain and 2 yes pass.
        int voters = v.Voters.Count(id =>
            v.Ballots.ContainsKey(id) || ModCore.ModCore.Players.Find(id)?.IsConnected == true);
        int yes = v.Ballots.Values.Count(b => b);
        int no = v.Ballots.Count - yes;
        if (voters == 0)
            Fail(yes, no);
        else if (yes * 2 > voters)
            Pass(yes, no);
        else if (no * 2 >= voters)
            Fail(yes, no);
    }

    // ----- outcome -----

    private static void Pass(int yes, int no)
    {
        Vote v = _vote;
        v.Open = false;
        // Index 0 to 19 into the twenty faces.
        int face = Rng.Next(Faces.Count);
        Outcome got = Faces.All[face];

        Publish(new VoteState
        {
            Seq = v.Seq,
            Stage = Stage.Spin,
            Dead = v.Dead,
            Face = face,
            Voters = v.Voters,
            Yes = yes,
            No = no,
        });
        Post("log.passed", ModCore.ModCore.Players.Find(v.Dead), yes, v.Voters.Count);
        Plugin.L.LogInfo($"revive: vote {v.Seq} passed ({yes} yes, {no} no); face {face}: {got}");

        // Only a return is kept; it is carried out at the start of the next setup phase.
        if (got != Outcome.Out)
            Comeback[v.Dead] = got;
        // The result line and the next vote wait for the wheel to finish.
        Clock.At(SpinSeconds, () =>
        {
            Post(got == Outcome.Out ? "log.result.out"
                : got == Outcome.Full ? "log.result.full"
                : got == Outcome.NoCulture ? "log.result.noculture"
                : "log.result.fresh", ModCore.ModCore.Players.Find(v.Dead));
            Done();
        });
    }

    private static void Fail(int yes, int no)
    {
        Vote v = _vote;
        v.Open = false;
        Publish(new VoteState
        {
            Seq = v.Seq,
            Stage = Stage.Fail,
            Dead = v.Dead,
            Voters = v.Voters,
            Yes = yes,
            No = no,
        });
        Post("log.failed", ModCore.ModCore.Players.Find(v.Dead), yes, no);
        Plugin.L.LogInfo($"revive: vote {v.Seq} failed ({yes} yes, {no} no)");
        // A short pause before the next queued vote.
        Clock.At(3f, Done);
    }

    private static void Done()
    {
        _busy = false;
        _vote = null;
        // a hit on the next player is waiting its turn
        if (ModCore.ModCore.Match.Running && Rules.On)
            Next();
    }

    private static void Publish(VoteState s)
    {
        // Outside a lobby there is no shared value, so only the host's own stage is updated.
        if (ModCore.ModCore.Lobby.InLobby)
            ModCore.ModCore.Lobby.PlayerValues.Set("revive.state", s.Write());
        Votes.Apply(s);       // the host on the stage, whether or not a lobby
    }

    /// <summary>
    /// One line of the lobby's talk, built from a catalogue key: the line's
    /// first argument is a marker where the player is inserted, and the
    /// numbers follow it.
    /// </summary>
    private static void Post(string key, MatchPlayer? p, params object[] numbers)
    {
        try
        {
            var args = new object[numbers.Length + 1];
            // The marker stands where the player goes: a line "{0} is back" splits into "" and "
            // is back", and the player is set between; without a player, "?" is.
            args[0] = "\u0001";
            Array.Copy(numbers, 0, args, 1, numbers.Length);
            var pieces = Tx.T(key, args).Split('\u0001');
            var line = new GameText();
            for (int i = 0; i < pieces.Length; i++)
            {
                if (i > 0)
                {
                    if (p != null)
                        line.Player(p);
                    else
                        line.Text("?");
                }
                line.Text(pieces[i]);
            }
            ModCore.ModCore.Messages.Post(line);
        }
        catch (Exception x) { Plugin.Once("post", "revive (log line): " + x.Message); }
    }
}
