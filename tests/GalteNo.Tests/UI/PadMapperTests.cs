using GalteNo.UI.Services;

namespace GalteNo.Tests.UI;

/// <summary>The gamepad's stick and buttons turned into Big Picture actions.</summary>
public sealed class PadMapperTests
{
    [Fact]
    public void A_stick_pushed_fully_left_or_down_moves_that_way()
    {
        Assert.Equal([BpAction.Left], new PadMapper().Map(new PadReading(PadButtons.None, short.MinValue, 0), 0));
        Assert.Equal([BpAction.Down], new PadMapper().Map(new PadReading(PadButtons.None, 0, short.MinValue), 0));
    }
}
