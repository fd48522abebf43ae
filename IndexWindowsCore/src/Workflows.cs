/*
 * Shared vocabulary for captures: the control-tap actions, plus the string codes stored for a
 * capture's mechanism and source kind, such as the triple_control mechanism that an annotation
 * edit writes.
 */
namespace Index.Windows.Core;

public enum CtrlTapAction
{
    None,
    Capture,
    UpgradeToComposer,
}

public static class CaptureMechanisms
{
    public const string DoubleControl = "double_control";
    public const string TripleControl = "triple_control";
    public const string GlobalShortcut = "global_shortcut";
    public const string Manual = "manual";
}

public static class SourceKinds
{
    public const string Url = "url";
    public const string SelectedText = "selected_text";
    public const string ScreenContext = "screen_context";
    public const string Note = "note";
}
