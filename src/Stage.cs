namespace MelsaNex.Revive;

/// <summary>Where a vote stands; written as its number, 0 to 3, in VoteState.</summary>
internal enum Stage
{
    Idle,
    Vote,
    Spin,
    Fail,
}
