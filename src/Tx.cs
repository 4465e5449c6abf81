using MelsaNex.ModCore;

namespace MelsaNex.Revive;

/// <summary>The lobby texts (Language dropdown) for the window and the results.</summary>
internal static class Tx
{
    internal static TextSet Set;

    internal static void Load() => Set = ModCore.ModCore.Texts.Load("texts.json");

    /// <summary>
    /// With no set or no entry, the key itself is shown instead of an empty text.
    /// </summary>
    internal static string T(string key) => Set?.Get(key) ?? key;

    internal static string T(string key, params object[] values) => Set?.Get(key, values) ?? key;
}
