/*
 * Feeds CtrlTapStateMachine timed Control presses from a fixed start and checks the action each
 * release returns: a second quick tap captures, a third upgrades, and a shortcut, long hold or
 * long gap breaks the run.
 */
using Index.Windows.Core;

namespace Index.Windows.Core.Tests;

public sealed class CtrlTapStateMachineTests
{
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 9, 0, 0, TimeSpan.Zero);
    private readonly CtrlTapStateMachine machine = new();

    /// <summary>
    /// Presses Control at the given offset and releases it heldMilliseconds later, 60 by default,
    /// returning what the release produced.
    /// </summary>
    private CtrlTapAction Tap(int atMilliseconds, int heldMilliseconds = 60)
    {
        machine.ControlChanged(true, Start.AddMilliseconds(atMilliseconds));
        return machine.ControlChanged(false, Start.AddMilliseconds(atMilliseconds + heldMilliseconds));
    }

    [Fact]
    public void TwoQuickTapsCaptureAndAThirdUpgradesToTheComposer()
    {
        Assert.Equal(CtrlTapAction.None, Tap(0));
        Assert.Equal(CtrlTapAction.Capture, Tap(300));
        Assert.Equal(CtrlTapAction.UpgradeToComposer, Tap(600));
        Assert.Equal(CtrlTapAction.None, Tap(900));
    }

    [Fact]
    public void ControlUsedInAShortcutBreaksTheRun()
    {
        Tap(0);
        machine.ControlChanged(true, Start.AddMilliseconds(200));
        machine.RecordShortcutInput();
        Assert.Equal(CtrlTapAction.None, machine.ControlChanged(false, Start.AddMilliseconds(260)));
        Assert.Equal(CtrlTapAction.None, Tap(400));
        Assert.Equal(CtrlTapAction.Capture, Tap(600));
    }

    [Fact]
    public void APressHeldPastTheLimitBreaksTheRun()
    {
        Tap(0);
        Assert.Equal(CtrlTapAction.None, Tap(200, heldMilliseconds: 600));
        Assert.Equal(CtrlTapAction.None, Tap(1000));
    }

    [Fact]
    public void AGapPastTheIntervalRestartsTheCount()
    {
        Tap(0);
        // This tap comes too late to pair with the first but starts a new run, so the tap at 900
        // captures.
        Assert.Equal(CtrlTapAction.None, Tap(600));
        Assert.Equal(CtrlTapAction.Capture, Tap(900));
    }
}
