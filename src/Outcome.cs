namespace MelsaNex.Revive;

/// <summary>What a face of the wheel gives; the names also pick the result texts.</summary>
internal enum Outcome
{
    Full,
    NoCulture,
    Fresh,
    Out,
}
