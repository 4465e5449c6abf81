// The start: does the host's part. Like BepInEx's loader in each game process, it loads the plug-in
// (an argument may name another build of it) once for each human's machine, creates Plugin and calls
// Load; then it plays a lobby and a match from commands on standard input (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using BepInEx.Unity.IL2CPP;
using DiceKingdoms.Game;
using DiceKingdoms.Game.Statistics;
using MelsaNex.ModCore;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Custom;
using UnityEngine;
using UnityEngine.UI;
using static MelsaNex.ModCore.ModCore;

/// <summary>
/// All commands act on the lobby and match kept by ModCore; this class only keeps the plug-in's
/// path and which machine's screen show and click look at.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Set once in Main before any command is read, and loaded again for every human who joins.
    /// </summary>
    private static string _plugin;
    /// <summary>
    /// The first player to join unless changed by "as". While it is null, show and click throw
    /// NullReferenceException, which Main turns into its hint.
    /// </summary>
    private static MatchPlayer _viewer;

    private static void Main(string[] args)
    {
        // GetFullPath resolves a relative argument against the current directory, because
        // AssemblyLoadContext.LoadFromAssemblyPath accepts only absolute paths.
        _plugin = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "MelsaNex.Revive.dll"));
        string line;
        // One command per line until standard input ends.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without being echoed.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Console.WriteLine("> " + line);
            // RemoveEmptyEntries lets words be separated by several spaces. After the trim and the
            // empty check, w[0] always exists.
            try { Do(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception x) when (x is ArgumentException or FormatException or IndexOutOfRangeException or InvalidOperationException or NullReferenceException)
            {
                // Only these exception types are reported and the loop goes on; any other ends the
                // program. For example, "join" with no name gives IndexOutOfRangeException, and
                // "show" before any join fails on the null _viewer.
                Console.WriteLine("? " + (x is NullReferenceException ? "nothing to act on yet: join players, then start a match" : x.Message));
            }
        }
    }

    private static void Do(string[] w)
    {
        switch (w[0])
        {
            // "ai" anywhere among the words makes an AI. IndexOf gives -1 without "team", so the
            // team is 0. For example, "join Ann team 2" finds "team" at 2 and parses w[3] as team
            // 2.
            case "join": Join(w[1], w.Contains("ai"), Array.IndexOf(w, "team") is int t and > 0 ? int.Parse(w[t + 1]) : 0); break;
            // Only changes whose screen is read; the code still runs as each handler's own
            // machine.
            case "as": _viewer = Named(w[1]); break;
            case "rule": if (!Lobby.Rules.Set(w[1], w[2])) Console.WriteLine("? the lobby refused it"); break;
            // Any word other than "on" switches the mods off.
            case "switch": Mods.Set(_viewer, w[1] == "on"); break;
            case "lang": Texts.Choose(w[1]); break;
            case "start": Match.Start(); break;
            // Phase names match case-insensitively; an unknown one throws ArgumentException, which
            // Main reports.
            case "phase": Match.Enter(Enum.Parse<MatchPhase>(w[1], true)); break;
            case "set": Set(Named(w[1]).Game, w[2], w[3]); break;
            case "raze": Named(w[1]).Game.Raze(); break;
            case "leave": Players.Connect(Named(w[1]), false); break;
            case "back": Players.Connect(Named(w[1]), true); break;
            case "click": Click(w[1]); break;
            case "wait":
                // Math.Round rounds halves to even: "wait 1.26" gives 13 steps of 0.1, "wait 0.25"
                // gives 2, and 0 or less gives none.
                for (int i = (int)Math.Round(double.Parse(w[1]) * 10); i > 0; i--)
                    Frame.Step(0.1f);
                break;
            case "show": Show(); break;
            case "over": Match.Over(); break;
            case "end": Match.End(); break;
            default: throw new ArgumentException("no command " + w[0]);
        }
    }

    /// <summary>
    /// Takes the first player with exactly this name, case-sensitively.
    /// </summary>
    private static MatchPlayer Named(string name) =>
        Players.All.FirstOrDefault(p => p.Name == name) ?? throw new ArgumentException("no player " + name);

    private static void Join(string name, bool ai, int team)
    {
        MatchPlayer p = Players.Join(name, ai, team);
        _viewer ??= p;
        // An AI gets no copy of the plug-in, so nothing runs as its machine.
        if (ai) return;
        // A context of its own gives each machine its own copy of the plug-in's static state; the
        // stand-ins are shared, as the lobby and the match are.
        Type type = new AssemblyLoadContext(name).LoadFromAssemblyPath(_plugin).GetTypes()
            .First(t => t.IsSubclassOf(typeof(BasePlugin)));
        // First throws InvalidOperationException when the dll has no BasePlugin subclass, and Main
        // reports it. Activator needs a public parameterless constructor.
        var plugin = (BasePlugin)Activator.CreateInstance(type);
        // Load runs with p as Players.Local, so everything it registers belongs to p's machine.
        Players.As(p, plugin.Load);
    }

    private static void Set(Player player, string what, string value)
    {
        switch (what)
        {
            case "tech": player.statistics.techs.Add(value); break;
            case "building": player.island.grid.Add(Enum.Parse<BuildingTypeName>(value, true)); break;
            // Only the first ground tile changes, which is enough to change the terrain digest.
            case "ground": player.island.grid.groundLayer.contents[0] = new GroundTile { kind = int.Parse(value) }; break;
            default:
                // ResourceAmount is a struct. Boxing it lets FieldInfo.SetValue change the boxed
                // copy, which the next line unboxes and writes back. Setting the field on the
                // property's value would change only a temporary copy. GetField matches public
                // field names case-sensitively, as in "set Ann gold 5".
                object stored = player.statistics.storage.stored;
                (typeof(ResourceAmount).GetField(what) ?? throw new ArgumentException("no resource " + what)).SetValue(stored, int.Parse(value));
                player.statistics.storage.stored = (ResourceAmount)stored;
                break;
        }
    }

    private static void Click(string what)
    {
        // Looks only at the viewer's last UI scope and that scope's last window.
        UiScope ui = UiKit.Of(_viewer).LastOrDefault();
        UiWindow window = ui?.Custom.Windows.LastOrDefault();
        // Each case yields the delegate to invoke, or null when nothing matching is shown. "yes"
        // and "no" take the first or second button of the first active row.
        Action press = what switch
        {
            "revive" => ui?.Native.TopBar.Buttons.FirstOrDefault(b => b.Visible)?.OnClick,
            "close" => window is { Closable: true } ? window.Close : null,
            "yes" or "no" => window?.Body.Items.OfType<UiContainer>().FirstOrDefault(r => r.Root.gameObject.activeSelf)
                ?.Items.OfType<UiButton>().ElementAtOrDefault(what == "yes" ? 0 : 1)?.OnClick,
            _ => throw new ArgumentException("click revive, yes, no or close"),
        };
        if (press == null) Console.WriteLine($"? {_viewer.Name} sees no {what} to click");
        else Players.As(_viewer, press);
    }

    private static void Show()
    {
        Console.WriteLine($"screen of {_viewer.Name}:");
        // Lists the lobby rules of the viewer's machine only.
        foreach (LobbyRule rule in Lobby.Rules.Shown(_viewer))
            Console.WriteLine($"  lobby {rule.Group?.Name}: {rule.Name} = {rule.Shown}");
        foreach (UiScope ui in UiKit.Of(_viewer))
        {
            foreach (var b in ui.Native.TopBar.Buttons)
                Console.WriteLine($"  top bar: {b.Icon} button {(b.Visible ? "shown" : "hidden")}, tooltip \"{b.Tooltip}\"");
            foreach (UiWindow window in ui.Custom.Windows)
            {
                Console.WriteLine($"  window \"{window.Title}\"{(window.Closable ? " [x]" : "")}");
                Print(window.Body);
            }
        }
        // Islands of every player are listed, not just the viewer's; players without an island, as
        // before a match starts, are skipped.
        foreach (MatchPlayer p in Players.All.Where(p => p.Island != null))
        {
            IslandGrid grid = p.Island.grid;
            Storage s = p.Game.statistics.storage;
            // Lists every ResourceAmount field in declaration order as stored/capacity, for
            // example "food 8/20".
            string resources = string.Join(" ", typeof(ResourceAmount).GetFields()
                .Select(f => $"{f.Name} {f.GetValue(s.stored)}/{f.GetValue(s.capacity)}"));
            var techs = p.Game.statistics.techs;
            Console.WriteLine($"  island {p.Name}: {(grid.Buildings.Any(b => b.type.name == BuildingTypeName.Castle) ? "castle" : "no castle")}; " +
                $"buildings {string.Join(",", grid.Buildings.Select(b => b.type.name))}; {resources}; " +
                $"techs {(techs.Count == 0 ? "none" : string.Join(",", techs))}; terrain {Digest(grid)}; {(p.IsDefeated ? "defeated" : "in play")}");
        }
    }

    private static void Print(UiContainer body)
    {
        // Empty texts, inactive rows and any other item types print nothing.
        foreach (object item in body.Items)
            switch (item)
            {
                case UiText text when !string.IsNullOrEmpty(text.Value):
                    foreach (string line in text.Value.Split('\n'))
                        Console.WriteLine("    " + line);
                    break;
                case UiImage image:
                    Console.WriteLine("    " + Picture(image));
                    break;
                case UiContainer row when row.Root.gameObject.activeSelf:
                    Console.WriteLine("    " + string.Join(" ", row.Items.OfType<UiButton>().Select(b => $"[{b.Text}]")));
                    break;
            }
    }

    /// <summary>For a disc, also the colour under the pointer's tip, above its top, and its icons.</summary>
    private static string Picture(UiImage image)
    {
        // The first child of the image's root is the part that turns; its children are the icons.
        Transform picture = image.Root.GetChild(0);
        Quaternion q = picture.localRotation;
        // For a turn about z alone, q is (0, 0, sin θ/2, cos θ/2), so 2·atan2 gives θ in (-360,
        // 360]. Adding 720 and taking % 360 puts it in [0, 360). For example, q.z = q.w = 0.7071
        // gives 90.0.
        float angle = (2 * MathF.Atan2(q.z, q.w) * 180 / MathF.PI + 720) % 360;
        Texture2D t = image.Texture;
        string text = $"picture {t.width}x{t.height} turned {angle:0.0}";
        // A texture that is not square is not read as a disc.
        if (t.width != t.height) return text;
        // Turned counter-clockwise by angle, the disc has its point at 90 - angle degrees on top.
        double at = (90 - angle) * Math.PI / 180, r = t.width * 0.45;
        // GetPixel counts y up from the bottom. At angle 0, at is 90°, so the pixel read is 0.45
        // of the width straight above the centre; at angle 90, it is the same distance to the
        // right.
        Color under = t.GetPixel((int)(t.width / 2 + r * Math.Cos(at)), (int)(t.height / 2 + r * Math.Sin(at)));
        // Children without an Image or a sprite count as "none"; GroupBy keeps the order in which
        // names first appear.
        var icons = Enumerable.Range(0, picture.childCount)
            .Select(i => picture.GetChild(i).GetComponent<Image>()?.sprite?.name ?? "none")
            .GroupBy(n => n).Select(g => $"{g.Count()} {g.Key}");
        return text + $", under the pointer #{ColorUtility.ToHtmlStringRGB(under)}; icons: {string.Join(", ", icons)}";
    }

    /// <summary>FNV-1a over every ground and nature tile.</summary>
    private static string Digest(IslandGrid grid)
    {
        // The 32-bit FNV offset basis; uint arithmetic wraps modulo 2^32.
        uint h = 2166136261;
        for (int i = 0; i < grid.groundLayer.contents.Length; i++)
        {
            var nature = grid.natureLayer.contents[i];
            // Each tile adds three values: ground kind, whether nature is present, and nature
            // kind, which is added even when none is present.
            foreach (int v in new[] { grid.groundLayer.contents[i].kind, nature.hasValue ? 1 : 0, nature.value.kind })
                h = (h ^ (uint)v) * 16777619;
        }
        // Eight lowercase hex digits, zero-padded.
        return h.ToString("x8");
    }
}
