using System;
using System.Collections.Generic;

namespace MelsaNex.Revive;

/// <summary>The twenty faces, dealt out round the ring by the percentages.</summary>
internal static class Faces
{
    internal const int Count = 20;
    private static Outcome[]? _faces;
    private static string? _for;

    /// <summary>The twenty faces.</summary>
    internal static Outcome[] All
    {
        get
        {
            // The list is rebuilt only when one of the three percents changes.
            string key = $"{Rules.FullPercent}|{Rules.NoCulturePercent}|{Rules.FreshPercent}";
            if (_faces != null && key == _for)
                return _faces;
            _for = key;
            // Percent to face count by integer division: 25 gives 5 faces, 27 also gives 5.
            return _faces = Build(
                Rules.FullPercent / 5, Rules.NoCulturePercent / 5, Rules.FreshPercent / 5);
        }
    }

    /// <summary>set outcomes for the given counts, spread evenly over the
    /// twenty.  The largest count comes down by ones until the counts fit:
    /// asking for more faces than there are must not throw.</summary>
    private static Outcome[] Build(int full, int noCulture, int fresh)
    {
        int[] n = { Math.Max(0, full), Math.Max(0, noCulture), Math.Max(0, fresh) };
        while (n[0] + n[1] + n[2] > Count)
        {
            // On a tie fresh is cut first, then no-culture before full; only a strictly larger
            // count takes over the cut. With 10, 10 and 5, no-culture loses the five extra.
            int cut = 2;                                  // fresh first
            foreach (int i in new[] { 1, 0 })
                if (n[i] > n[cut])
                    cut = i;
            n[cut]--;
        }
        int outs = Count - n[0] - n[1] - n[2];
        var items = new List<(double at, int order, Outcome what)>();
        void Spread(int count, double offset, int order, Outcome what)
        {
            for (int k = 0; k < count; k++)
                items.Add((((k + 0.5) * Count / count + offset) % Count, order, what));
        }
        Spread(n[0], 0.0, 0, Outcome.Full);
        Spread(n[1], 10.6, 1, Outcome.NoCulture);
        Spread(n[2], 5.3, 2, Outcome.Fresh);
        Spread(outs, 0.5, 3, Outcome.Out);
        // The offsets keep kinds from landing on the same spot; where they still do, the order
        // number breaks the tie so the layout is stable.
        items.Sort((a, b) => a.at != b.at ? a.at.CompareTo(b.at) : a.order.CompareTo(b.order));
        var faces = new Outcome[Count];
        for (int i = 0; i < Count; i++)
            faces[i] = items[i].what;
        return faces;
    }

    /// <summary>the share of faces that hit, rounded the way the list rounds:
    /// five-percent steps, because twenty faces are what they are.</summary>
    internal static int Percent(Outcome kind)
    {
        int n = 0;
        foreach (var f in All)
            if (f == kind)
                n++;
        // Each face is five percent: 3 faces give 15.
        return n * 100 / Count;
    }
}
