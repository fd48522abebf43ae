/*
 * Callers pass Control key edges to ControlChanged and report other keys through
 * RecordShortcutInput. A release counts as a tap only if no other key was used and Control was
 * held no longer than the press limit. Taps spaced within the interval raise a count: the second
 * tap returns Capture, and the third returns UpgradeToComposer and starts the sequence over.
 */
namespace Index.Windows.Core;

/// <summary>
/// Recognises a deliberate control-control tap while ignoring shortcuts such as Ctrl+C.
/// It is pure state-transition logic so it can be tested deterministically.
/// </summary>
public sealed class CtrlTapStateMachine(
    TimeSpan? maximumInterval = null,
    TimeSpan? maximumPressDuration = null)
{
    private readonly TimeSpan maximumInterval = maximumInterval ?? TimeSpan.FromMilliseconds(420);
    private readonly TimeSpan maximumPressDuration = maximumPressDuration ?? TimeSpan.FromMilliseconds(500);
    private DateTimeOffset? lastTap;
    private DateTimeOffset? controlDownAt;
    private int count;
    private bool controlIsDown;
    private bool usedInShortcut;

    public bool IsControlDown => controlIsDown;

    public CtrlTapAction ControlChanged(bool isDown, DateTimeOffset at)
    {
        if (isDown)
        {
            // A repeated down while Control is already down is ignored, so the press keeps its
            // first start time.
            if (controlIsDown)
                return CtrlTapAction.None;
            controlIsDown = true;
            usedInShortcut = false;
            controlDownAt = at;
            return CtrlTapAction.None;
        }

        if (!controlIsDown)
            return CtrlTapAction.None;
        controlIsDown = false;
        var duration = controlDownAt is null ? (TimeSpan?)null : at - controlDownAt.Value;
        controlDownAt = null;
        // A missing start or a negative duration, as when the clock moves back, rejects the tap
        // and clears the sequence.
        if (usedInShortcut || duration is null || duration < TimeSpan.Zero || duration > maximumPressDuration)
        {
            ResetTapSequence();
            usedInShortcut = false;
            return CtrlTapAction.None;
        }
        return RecordTap(at);
    }

    public void RecordShortcutInput()
    {
        if (!controlIsDown)
            return;
        usedInShortcut = true;
        ResetTapSequence();
    }

    public void Reset()
    {
        controlIsDown = false;
        usedInShortcut = false;
        controlDownAt = null;
        ResetTapSequence();
    }

    private CtrlTapAction RecordTap(DateTimeOffset at)
    {
        // With the default 420 ms, taps at 0, 300 and 650 ms give counts 1, 2 and 3, because each
        // gap is measured from the previous tap; a 500 ms gap restarts at 1.
        count = lastTap is not null && at - lastTap.Value <= maximumInterval ? count + 1 : 1;
        lastTap = at;
        switch (count)
        {
            case 2:
                return CtrlTapAction.Capture;
            case 3:
                ResetTapSequence();
                return CtrlTapAction.UpgradeToComposer;
            default:
                return CtrlTapAction.None;
        }
    }

    private void ResetTapSequence()
    {
        count = 0;
        lastTap = null;
    }
}
