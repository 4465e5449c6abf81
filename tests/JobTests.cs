/*
 * Each test joins the shared Lobby, AllFull and BobBack fragments into one command script, runs it
 * in a fresh example process through Session.Run, and checks the returned transcript with plain
 * substring assertions. Transcripts are cut at echoed commands such as "> show" or "> wait 1", or
 * at "screen of Ann", so that a check covers only what was printed between two steps. Commands act
 * on the state the earlier ones left, so the order within a script matters.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>One test a job of the plug-in, each driven through the example as a user types it.</summary>
public class JobTests
{
    /// <summary>Ann hosts; Bob, Cat and Eve are humans on machines of their own, Dan is an AI.</summary>
    internal const string Lobby = "join Ann\njoin Bob\njoin Cat\njoin Dan ai\njoin Eve\nrule revive.on true\n";
    /// <summary>
    /// The two other shares go to zero first, so full can be 100 without the total ever passing
    /// 100.
    /// </summary>
    internal const string AllFull = "rule revive.noCulture 0\nrule revive.fresh 0\nrule revive.full 100\n";
    /// <summary>Bob's castle falls, Ann, Cat and Eve vote yes, the wheel turns and the next setup comes.</summary>
    internal const string BobBack = "raze Bob\nphase build\nwait 0.1\nclick yes\nas Cat\nclick yes\nas Eve\nclick yes\nas Ann\nwait 9\nphase setup\nshow\n";

    /// <summary>
    /// Regex.Escape makes brackets, dots and parentheses in the part literal; matches are counted
    /// without overlap.
    /// </summary>
    internal static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    /// <summary>
    /// ".*" stops at the line end, and Last takes the newest state printed; with no island line for
    /// the name, Last throws.
    /// </summary>
    internal static string Island(string text, string name) => Regex.Matches(text, $"island {name}: .*").Last().Value;

    [Fact]
    public void LoadShowsTheRulesGroupAndTheTopBarButton()
    {
        string o = Session.Run("join Ann\nwait 0.1\nrule revive.on true\nshow\n");
        // Six Revive lobby lines, and a top-bar button that exists but stays hidden before any
        // match.
        Assert.Equal(6, Count(o, "lobby Revive: "));
        Assert.Contains("top bar: culture button hidden, tooltip \"Revive: the vote and the wheel\"", o);
    }

    [Fact]
    public void ModSwitchOffStopsVotesAndHidesTheWindow()
    {
        string o = Session.Run(Lobby + "wait 0.1\nstart\nphase setup\nraze Bob\nphase roll\nswitch off\nshow\nraze Cat\nphase build\nswitch on\nshow\n");
        // Index 0 is the text before the first show, so shows[1] is Ann's screen while the mod is
        // off and shows[2] is her screen after it is back on.
        string[] shows = o.Split("screen of Ann");
        Assert.DoesNotContain("window", shows[1]);
        Assert.Contains("button hidden", shows[1]);
        Assert.Contains("button shown", shows[2]);
        // Cat falls while the mod is off, so that loss is never reported.
        Assert.DoesNotContain("Cat lost", o);
    }

    [Fact]
    public void LobbyRulesShowWithTheToggleAndKeepTheSumAtMost100()
    {
        // Before the toggle only one Revive line shows; with it on, full 60, noCulture 30 and
        // fresh 30 (120 in all) end as 60, 20 and 20, which sum to 100.
        string o = Session.Run("join Ann\nshow\nrule revive.on true\nrule revive.full 60\nrule revive.noCulture 30\nrule revive.fresh 30\nshow\n");
        string[] shows = o.Split("screen of Ann");
        Assert.Equal(1, Count(shows[1], "lobby Revive: "));
        Assert.Contains("Back fully (%) = 60", shows[2]);
        Assert.Contains("Without culture (%) = 20", shows[2]);
        Assert.Contains("Fresh start (%) = 20", shows[2]);
    }

    [Fact]
    public void LossIsCountedOncePerFallAndNeverForAnAI()
    {
        // Bob's loss stays at one count through the roll and build phases, and his second fall
        // after the comeback says he has no revivals left; Dan, the AI, is never counted.
        string o = Session.Run(Lobby + AllFull + "start\nphase setup\nraze Dan\n" + BobBack + "raze Bob\nphase roll\nphase build\n");
        Assert.Equal(1, Count(o, "Bob lost the castle (1. time)"));
        Assert.Equal(1, Count(o, "Bob lost the castle (2. time)"));
        Assert.Contains("[talk] Bob lost the castle and has no revivals left.", o);
        Assert.DoesNotContain("Dan lost", o);
    }

    [Fact]
    public void TerrainOfTheLastPhaseComesBackWithAFullComeback()
    {
        string o = Session.Run(Lobby + AllFull + "start\nphase setup\nset Bob ground 9\nset Bob culture 12\nset Bob tech masonry\nphase roll\nshow\n" + BobBack);
        // Before is Bob's island as shown after the roll, ahead of the first raze; his last island
        // line after a full comeback must equal it.
        string before = Island(o.Split("> raze")[0], "Bob");
        Assert.Contains("[talk] Bob is back in the match.", o);
        Assert.Equal(before, Island(o, "Bob"));
        Assert.Contains("culture 12/30 military 2/10; techs masonry", before);
    }

    [Fact]
    public void VoteStartsForOneLossAtATimeWithTheLiveHumansAsVoters()
    {
        // With Bob and Cat down, only one vote opens; Cat is razed and Dan is an AI, which leaves
        // Ann and Eve as the 2 voters.
        string o = Session.Run(Lobby + "start\nphase setup\nraze Bob\nraze Cat\nphase roll\nas Eve\nwait 0.1\nshow\n");
        Assert.Equal(1, Count(o, "revive: vote "));
        Assert.Contains("about Bob, 2 voter(s)", o);
        Assert.Contains("Shall <color=#3366D9>Bob</color> get a spin", o.Split("screen of Eve")[1]);

        // Cat is alone on team 2, so his fall decides the match and no vote is held.
        string teams = Session.Run("join Ann team 1\njoin Bob team 1\njoin Cat team 2\nrule revive.on true\nstart\nphase setup\nraze Cat\nphase roll\n");
        Assert.Contains("the match is decided, no vote for Cat", teams);

        // Bob, Cat and Eve have left and Dan is an AI, so no one is left to vote on Ann.
        string none = Session.Run(Lobby + "leave Bob\nleave Cat\nleave Eve\nstart\nphase setup\nraze Ann\nphase roll\n");
        Assert.Contains("[talk] Ann lost the castle, but nobody is left to vote.", none);
    }

    [Fact]
    public void BallotsAreCountedByTheHostAsTheRulesSay()
    {
        // Ann, Cat and Eve vote on Bob.
        const string Vote = Lobby + "start\nphase setup\nraze Bob\nphase roll\nwait 0.1\n";
        // Ann's second click finds no "no" button, so a ballot cannot be changed; Cat's yes makes
        // 2 of 3, and the vote passes without Eve's ballot.
        string first = Session.Run(Vote + "click yes\nclick no\nas Cat\nclick yes\nwait 0.1\n");
        Assert.Contains("Ann sees no no to click", first);
        Assert.Contains("vote for Bob passed (2 of 3 yes)", first);

        // Eve leaves and Ann votes no, and the vote fails at 0 yes, 1 no while Cat has not voted.
        string left = Session.Run(Vote + "leave Eve\nclick no\nwait 0.1\n");
        Assert.Contains("vote for Bob failed (0 yes, 1 no)", left);

        string nobody = Session.Run(Lobby + "start\nphase setup\nraze Ann\nphase roll\nleave Bob\nleave Cat\nleave Eve\n");
        Assert.Contains("vote for Ann failed (0 yes, 0 no)", nobody);

        // The vote has not failed after 60.5 s of waiting, but it fails within the next second,
        // with Ann's single yes.
        string late = Session.Run(Vote + "click yes\nwait 60.5\nshow\nwait 1\n");
        Assert.DoesNotContain("failed", late.Split("> show")[0]);
        Assert.Contains("vote for Bob failed (1 yes, 0 no)", late);
    }

    [Fact]
    public void PassSpinsTheWheelToTheDrawnFaceAndThenTheNextVote()
    {
        // Full, noCulture and fresh each get 30. Bob and Eve vote yes (Eve as a separate voter),
        // and shows after 7.5 s and 8.5 s bracket the moment the wheel is announced.
        string o = Session.Run(Lobby + "rule revive.full 30\nrule revive.noCulture 30\nrule revive.fresh 30\nstart\nphase setup\nraze Cat\n" +
                               "raze Bob\nphase build\nwait 0.1\nclick yes\nas Eve\nclick yes\nas Ann\nwait 7.5\nshow\nwait 1\nshow\n");
        Match face = Regex.Match(o, @"face (\d+): (\w+)");
        // The face name the example printed is mapped to its label, and the label's legend colour
        // is read from the transcript.
        string label = new[] { "back fully", "without culture", "fresh start", "stays out" }[
            new[] { "Full", "NoCulture", "Fresh", "Out" }.ToList().IndexOf(face.Groups[2].Value)];
        string colour = Regex.Match(o, $"<color=#(\\w+)>■</color> {label}").Groups[1].Value;
        string[] parts = o.Split("> wait 1");
        Assert.DoesNotContain("[talk] The wheel:", parts[0]);
        Assert.Contains("[talk] The wheel:", parts[1]);
        // The picture's angle is face times 18 plus 9; face 3 gives 63.0, and the pointer must
        // show the drawn label's colour.
        Assert.Contains($"picture 384x384 turned {int.Parse(face.Groups[1].Value) * 18 + 9}.0, under the pointer #{colour}", parts[1]);
        Assert.Contains("about Cat", parts[1]);
    }

    [Fact]
    public void FailShowsAndPostsTheTallyThenTheNextVoteAfterThreeSeconds()
    {
        // Eve says yes and Ann says no, a 1–1 tie on Bob that fails at once.
        string o = Session.Run(Lobby + "start\nphase setup\nraze Bob\nraze Cat\nphase roll\nwait 0.1\nas Eve\nclick yes\nas Ann\nclick no\nwait 0.1\nshow\nwait 2.5\nshow\nwait 1\n");
        string[] parts = o.Split("> show");
        Assert.Contains("[talk] The vote for Bob failed (1 yes, 1 no).", parts[0]);
        Assert.Contains("The vote failed (1 yes, 1 no): <color=#3366D9>Bob</color> stays out.", parts[1]);
        // The failure screen is still up 2.6 s after the result, and the vote on Cat opens within
        // the next second.
        Assert.DoesNotContain("about Cat", o.Split("> wait 1")[0]);
        Assert.Contains("about Cat", o.Split("> wait 1")[1]);
    }

    [Fact]
    public void ComebackFollowsTheOutcome()
    {
        // The show after the setup phase prints Bob's untouched island, before the sets change his
        // ground, culture, tech and buildings.
        const string Turn = "start\nphase setup\nshow\nset Bob ground 9\nset Bob culture 12\nset Bob tech masonry\nset Bob building market\nphase roll\n";
        string fresh = Session.Run(Lobby + "rule revive.noCulture 0\nrule revive.full 0\nrule revive.fresh 100\n" + Turn + BobBack);
        // A fresh start keeps the terrain part of the line printed before the sets, but puts
        // buildings, stock and techs back to the starting values listed.
        Assert.Equal(Island(fresh.Split("> set")[0], "Bob").Split("terrain")[1], Island(fresh, "Bob").Split("terrain")[1]);
        Assert.Contains("buildings Castle,Cottage,Farm; food 20/20 wood 20/20 stone 20/20 gold 0/10 hammer 10/10 culture 15/30 military 10/10; techs none", fresh);

        string noCulture = Session.Run(Lobby + "rule revive.fresh 0\nrule revive.full 0\nrule revive.noCulture 100\n" + Turn + BobBack);
        // Without culture, the market, masonry and the stock from the roll phase stay, and only
        // culture drops to 0.
        Assert.Contains("buildings Castle,Cottage,Farm,Market; food 8/20 wood 6/20 stone 4/20 gold 2/10 hammer 3/10 culture 0/30 military 2/10; techs masonry", Island(noCulture, "Bob"));

        // With every share at zero the wheel can only land on staying out, and Bob's island stays
        // defeated.
        string stays = Session.Run(Lobby + "rule revive.fresh 0\nrule revive.full 0\nrule revive.noCulture 0\n" + Turn + BobBack);
        Assert.Contains("[talk] The wheel: Bob stays out.", stays);
        Assert.EndsWith("defeated", Island(stays, "Bob"));

        // No setup phase runs before the fall, so the comeback finds no snapshot: a warning goes
        // to the log and a message to the chat.
        string failed = Session.Run(Lobby + AllFull + "start\n" + BobBack);
        Assert.Contains("[Warning: DiceKingdoms Revive] revive: Bob could not be put back: no snapshot of the island", failed);
        Assert.Contains("[talk] Bob could not be brought back.", failed);
    }

    [Fact]
    public void WindowShowsEachViewerItsPartOfTheVote()
    {
        // Eve leaves first, so Ann and Cat are the 2 voters; the shows follow Ann before the
        // start, Ann in the vote, Ann after voting, Bob, Eve, and Eve after closing and reopening
        // the window.
        string o = Session.Run(Lobby + "leave Eve\nwait 0.1\nshow\nstart\nphase setup\nraze Bob\nphase roll\nwait 0.1\nshow\nclick yes\nwait 2.5\nshow\n" +
                               "as Bob\nshow\nas Eve\nshow\nclick close\nshow\nclick revive\nshow\n");
        string[] s = o.Split("> show");
        Assert.Contains("button hidden", s[1]);
        Assert.Contains("Shall <color=#3366D9>Bob</color> get a spin of the wheel of revival?\n    [Yes] [No]\n    60 s left\n    Yes 0, no 0, of 2 voters", s[2]);
        Assert.Contains("back fully 15 %", s[2]);
        Assert.Contains("stays out 50 %", s[2]);
        Assert.Contains("icons: ", s[2]);
        // After the 2.5 s wait the counter has gone from 60 to 58.
        Assert.Contains("You voted yes.\n    58 s left\n    Yes 1, no 0, of 2 voters", s[3]);
        Assert.Contains("You lost your castle.", s[4]);
        Assert.Contains("The others are voting on your return.", s[4]);
        Assert.DoesNotContain("[Yes]", s[4]);
        Assert.Contains("The other players are voting.", s[5]);
        Assert.DoesNotContain("window", s[6]);
        Assert.Contains("window \"Revive\"", s[7]);
    }

    [Fact]
    public void LanguageChangeRebuildsTheTooltipAndTheOpenWindow()
    {
        // The plug-in is copied to a temporary folder next to a texts.json that adds "de" entries,
        // each an English text with "DE " in front, so a switch of language shows in every string.
        string dir = Directory.CreateTempSubdirectory().FullName;
        string built = System.AppContext.BaseDirectory;
        File.Copy(Path.Combine(built, "MelsaNex.Revive.dll"), Path.Combine(dir, "MelsaNex.Revive.dll"));
        JsonObject texts = JsonNode.Parse(File.ReadAllText(Path.Combine(built, "texts.json"))).AsObject();
        var de = new JsonObject();
        foreach (var entry in texts["en"].AsObject())
            de[entry.Key] = "DE " + entry.Value;
        texts["de"] = de;
        File.WriteAllText(Path.Combine(dir, "texts.json"), texts.ToJsonString());
        string o = Session.Run(Lobby + "wait 0.1\nstart\nphase setup\nraze Bob\nphase roll\nlang de\nshow\n", Path.Combine(dir, "MelsaNex.Revive.dll"));
        Assert.Contains("tooltip \"DE Revive: the vote and the wheel\"", o);
        Assert.Contains("window \"DE Revive\"", o);
        Assert.Contains("DE Shall", o);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void MatchLifecycleResetsStopsAndCloses()
    {
        // The match ends in the middle of the vote on Cat, the wait runs past the 60 s limit, and
        // a new match follows.
        string o = Session.Run(Lobby + AllFull + "start\nphase setup\n" + BobBack + "raze Bob\nraze Cat\nphase roll\nwait 0.1\nover\nclick yes\nas Eve\nclick yes\nas Ann\nwait 62\nend\nshow\n" +
                               "start\nwait 0.1\nshow\nphase setup\nraze Bob\nphase roll\n");
        string[] parts = o.Split("> over");
        // After over, no result is posted until the next start, Cat's vote never opens, the window
        // is gone by the first show, and the button is hidden before the new setup.
        Assert.DoesNotContain("[talk] The vote", parts[1].Split("> start")[0]);
        Assert.DoesNotContain("about Cat", parts[1]);
        Assert.DoesNotContain("window", parts[1].Split("> show")[1]);
        Assert.Contains("button hidden", parts[1].Split("> show")[2]);
        // Bob's count starts again at 1 in the new match, and the talk offers a vote instead of
        // saying he has no revivals left.
        Assert.Contains("Bob lost the castle (1. time)", parts[1]);
        Assert.Contains("[talk] Bob lost the castle: the others vote", parts[1]);
    }
}
