/*
 * Round-trips a vote through Write and Read, and checks which malformed strings Read rejects.
 */
using MelsaNex.Revive;
using Xunit;

/// <summary>The rules under the jobs that a session cannot reach one by one.</summary>
public class RuleTests
{
    [Fact]
    public void VoteStateReadsOnlyAVoteAndToleratesBadFields()
    {
        VoteState s = VoteState.Read(new VoteState { Seq = 7, Stage = Stage.Spin, Dead = 2, Face = 13, Seconds = 60, Voters = { 1, 3 }, Yes = 2 }.Write());
        Assert.Equal((7, Stage.Spin, 2UL, 13, "1,3", 2), (s.Seq, s.Stage, s.Dead, s.Face, string.Join(",", s.Voters), s.Yes));
        // Six fields give null, and so does stage 4; a face of 20 is read as -1, and a bad dead id
        // or empty voters leave Voters empty.
        Assert.Null(VoteState.Read("1|1|2|-1|60|3"));
        Assert.Null(VoteState.Read("1|4|2|-1|60|3|0|0"));
        Assert.Equal(-1, VoteState.Read("1|2|2|20|60|3|0|0").Face);
        Assert.Empty(VoteState.Read("1|1|x|-1|60||0|0").Voters);
    }
}
