/*
 * Entry point: Load sets up the text catalogue, logger, rules, vote handling, host logic and
 * window, then registers a switch whose two callbacks set On and refresh the window. Once logs an
 * error only the first time its key is seen.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using MelsaNex.ModCore;
using MelsaNex.UiKit;
using UnityEngine;

namespace MelsaNex.Revive;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("MelsaNex.ModCore", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("MelsaNex.UiKit", BepInDependency.DependencyFlags.HardDependency)]
[BepInProcess("Dice-Kingdoms.exe")]
public sealed class Plugin : BepInEx.Unity.IL2CPP.BasePlugin
{
    public const string Guid = "org.melsanex.dicekingdoms.revive";
    public const string Name = "DiceKingdoms Revive";
    public const string Version = "1.0.1";

    internal static ManualLogSource L = null!;
    internal static bool On;
    private static readonly HashSet<string> Logged = new();

    public override void Load()
    {
        Tx.Load();
        L = Log;
        Rules.Install();
        Votes.Install();
        Host.Install(Config);
        ReviveWindow.Install(UiKit.UiKit.CreateScope(Guid));

        ModCore.ModCore.Mods.Switch(Config, true, false,
            "Turns the Revive rule of this mod on or off.")
            .WhenOn(() => { On = true; ReviveWindow.Refresh(); },
                    () => { On = false; ReviveWindow.Refresh(); });
    }

    internal static void Once(string key, string message)
    {
        // The key is recorded even while L is still null, so a message sent before Load assigns L
        // is dropped and that key stays silent afterwards.
        if (Logged.Add(key))
            L?.LogError(message);
    }
}
