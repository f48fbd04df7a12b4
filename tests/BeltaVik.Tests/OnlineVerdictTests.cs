using BeltaVik.Core.Checks;
using BeltaVik.Core.Net;

namespace BeltaVik.Tests;

public class OnlineVerdictTests
{
    [Fact]
    public void Online_Good_WhenServerAnswers()
    {
        var finding = Verdicts.Online(new OnlineReport { State = OnlineState.Online }, new LocalSnapshot());
        Assert.Equal(Outcome.Good, finding.Outcome);
        Assert.Equal("OnlineGood", finding.Summary);
    }
}
