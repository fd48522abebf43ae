/*
 * Small window that collects a text annotation and reports it through SaveRequested, or signals
 * CancelRequested. The actual save is left to the subscriber. ResetAndFocus clears and shows the
 * window, and SetBusy locks its input while the owner saves.
 */
using System.Windows;
using System.Windows.Input;

namespace Index.Windows;

/// <summary>
/// Compact keyboard-navigable context composer.
/// </summary>
public partial class QuickCaptureComposerWindow : Window
{
    public QuickCaptureComposerWindow()
    {
        InitializeComponent();
        // PreviewKeyDown runs before the text box sees the key, so Escape and Ctrl+Enter work
        // while the user is typing.
        PreviewKeyDown += HandleKeyDown;
    }

    public event EventHandler<string>? SaveRequested;
    public event EventHandler? CancelRequested;

    public void ResetAndFocus()
    {
        ContextText.Text = string.Empty;
        Show();
        Activate();
        ContextText.Focus();
        // Both logical and keyboard focus are set, so typing goes straight into the box.
        Keyboard.Focus(ContextText);
    }

    public void SetBusy(bool busy)
    {
        ContextText.IsEnabled = !busy;
        SaveButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        SaveButton.Content = busy ? "Saving…" : "Save";
    }

    private void SaveClicked(object sender, RoutedEventArgs eventArgs) => RequestSave();

    private void CancelClicked(object sender, RoutedEventArgs eventArgs) => CancelRequested?.Invoke(this, EventArgs.Empty);

    private void HandleKeyDown(object sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key == Key.Escape)
        {
            eventArgs.Handled = true;
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (eventArgs.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            eventArgs.Handled = true;
            RequestSave();
        }
    }

    private void RequestSave()
    {
        var annotation = ContextText.Text.Trim();
        // Text that is empty or only whitespace after trimming raises no event.
        if (!string.IsNullOrWhiteSpace(annotation)) SaveRequested?.Invoke(this, annotation);
    }
}
