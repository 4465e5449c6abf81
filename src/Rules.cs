/*
 * Declares the revive lobby rules and reads their values, falling back to the lobby defaults while
 * a rule is missing. On needs both the plugin and the toggle. The other five rules are shown only
 * while the toggle's Live value is on, and all six share one lobby group. KeepSum caps the three
 * chance percentages at 100 together, cutting back the rule just edited, or on a general lobby
 * change fresh, then without culture, then full.
 */
using MelsaNex.ModCore;

namespace MelsaNex.Revive;

internal static class Rules
{
    private static LobbyRule<bool> _on;
    private static LobbyRule<int> _times, _full, _noCulture, _fresh, _seconds;

    /// <summary>
    /// True only with the plugin on, the toggle created and its value true.
    /// </summary>
    internal static bool On => Plugin.On && _on != null && _on.Value;

    /// <summary>
    /// The fallback values match the defaults passed when the rules are created.
    /// </summary>
    internal static int Times => _times?.Value ?? 1;

    internal static int FullPercent => _full?.Value ?? 15;

    internal static int NoCulturePercent => _noCulture?.Value ?? 15;

    internal static int FreshPercent => _fresh?.Value ?? 20;

    internal static int Seconds => _seconds?.Value ?? 60;

    internal static void Install()
    {
        _on = ModCore.ModCore.Lobby.Rules.Toggle("revive.on", "Revive", false,
            "When a human player loses the castle, the other living human players vote whether " +
            "that player gets one spin of the wheel of revival (a majority is needed).");
        // Visibility follows the toggle's Live value.
        System.Func<bool> visible = () => _on != null && _on.Live;
        _times = ModCore.ModCore.Lobby.Rules.Number("revive.times", "Revivals per player", 1, 1, 5, 1,
            "How many times one player can lose the castle and get a vote in one match.", visible);
        _full = ModCore.ModCore.Lobby.Rules.Number("revive.full", "Back fully (%)", 15, 0, 100, 5,
            "Chance that the island, resources and technologies come back exactly as before the castle " +
            "fell, culture included. The three chances together are at most 100 %; the rest of the wheel: the player stays out.", visible);
        _noCulture = ModCore.ModCore.Lobby.Rules.Number("revive.noCulture", "Without culture (%)", 15, 0, 100, 5,
            "Chance of coming back the same way, but without the stored culture.", visible);
        _fresh = ModCore.ModCore.Lobby.Rules.Number("revive.fresh", "Fresh start (%)", 20, 0, 100, 5,
            "Chance of the island as at the start of the match with the starting buildings; food, wood, " +
            "stone and military full, 10 hammers, 15 culture, no gold; technologies are lost.", visible);
        _seconds = ModCore.ModCore.Lobby.Rules.Number("revive.seconds", "Voting time (s)", 60, 20, 120, 10,
            "How long the other players have to vote.", visible);
        // the three chances always sum to at most 100 (the host's edit is adjusted, clients are adjusted by the host)
        // Each rule hands itself over, so its own edit is the one cut back.
        foreach (LobbyRule<int> r in new[] { _full, _noCulture, _fresh })
            r.Changed += _ => KeepSum(r);
        // A general lobby change has no single edited rule, so null selects the fixed order.
        ModCore.ModCore.Lobby.Changed += () => KeepSum(null);
        LobbyGroup group = ModCore.ModCore.Lobby.Groups.Get("revive", "Revive", 500);
        _on.InGroup(group);
        _times.InGroup(group);
        _full.InGroup(group);
        _noCulture.InGroup(group);
        _fresh.InGroup(group);
        _seconds.InGroup(group);
    }

    private static bool _fixing;

    /// <summary>
    /// Runs only where _full is Editable. _fixing blocks re-entry, because TrySet raises Changed
    /// again. Example: full 15 and without culture 15, with fresh raised to 80, gives over = 10, so
    /// fresh is set to 70.
    /// </summary>
    private static void KeepSum(LobbyRule<int> changed)
    {
        if (_fixing || _full == null || _noCulture == null || _fresh == null || !_full.Editable) return;
        int over = _full.Live + _noCulture.Live + _fresh.Live - 100;
        if (over <= 0) return;
        _fixing = true;
        try
        {
            // take the overflow back from the one that just changed, otherwise from fresh, without culture, then full
            foreach (LobbyRule<int> r in changed != null ? new[] { changed } : new[] { _fresh, _noCulture, _full })
            {
                int take = System.Math.Min(over, r.Live);
                // A failed TrySet leaves the overflow unchanged, so the next rule in the fallback
                // order is tried.
                if (take > 0 && r.TrySet(r.Live - take)) over -= take;
                if (over <= 0) break;
            }
        }
        catch (System.Exception error) { Plugin.Once("sum", "revive (chances): " + error.Message); }
        finally { _fixing = false; }
    }
}
