using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelsaNex.Revive;

/// <summary>
/// One vote, written as one string: the host is the only authority (it counts the ballots and draws
/// the outcome), the buttons of the other viewers only send a ballot.
/// Format: seq|stage|dead|face|seconds|voters|yes|no, voters are comma separated ids.
/// </summary>
internal sealed class VoteState
{
    public int Seq;
    public Stage Stage;
    public ulong Dead;
    public int Face = -1;
    public int Seconds;
    public List<ulong> Voters = new List<ulong>();
    public int Yes, No;

    /// <summary>
    /// Invariant culture, so every viewer writes and reads the same digits whatever their locale.
    /// </summary>
    public string Write() => string.Join("|",
        Seq.ToString(CultureInfo.InvariantCulture),
        ((int)Stage).ToString(CultureInfo.InvariantCulture),
        Dead.ToString(CultureInfo.InvariantCulture),
        Face.ToString(CultureInfo.InvariantCulture),
        Seconds.ToString(CultureInfo.InvariantCulture),
        string.Join(",", Voters),
        Yes.ToString(CultureInfo.InvariantCulture),
        No.ToString(CultureInfo.InvariantCulture));

    /// <summary>Null when the text is not a vote.</summary>
    public static VoteState Read(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        string[] part = raw.Split('|');
        // Fewer than 8 fields is not a vote; extra fields are ignored.
        if (part.Length < 8) return null;
        VoteState s = new VoteState();
        if (!int.TryParse(part[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Seq)) return null;
        // Only stages 0 to 3 are accepted.
        if (!int.TryParse(part[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int stage) ||
            stage < 0 || stage > 3) return null;
        s.Stage = (Stage)stage;
        // From here on a field that fails to parse does not reject the vote; TryParse leaves it 0.
        ulong.TryParse(part[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Dead);
        int.TryParse(part[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Face);
        int.TryParse(part[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Seconds);
        // An empty voters field gives an empty list.
        foreach (string id in part[5].Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (ulong.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong v)) s.Voters.Add(v);
        int.TryParse(part[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Yes);
        int.TryParse(part[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out s.No);
        if (s.Face >= Faces.Count) s.Face = -1; // a face number from a future version: show the plain spin
        return s;
    }
}
