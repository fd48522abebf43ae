using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Index.Windows;

/// <summary>
/// Shows what a capture is doing in one small topmost window near the bottom-right corner that
/// never takes focus, and opens the composer that adds context to the last capture.
/// </summary>
internal sealed class QuickCaptureOverlayController
{
    private const double Margin = 24;
    private readonly DispatcherTimer hideTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    private Window? overlay;
    private TextBlock? overlayText;
    private QuickCaptureComposerWindow? composer;
    private Func<string, Task<CaptureSaveState>>? save;
    private Func<Task>? dismiss;

    public QuickCaptureOverlayController()
    {
        hideTimer.Tick += (_, _) =>
        {
            hideTimer.Stop();
            overlay?.Hide();
        };
    }

    public void ShowSaving() => Show("Saving to Index…", hideLater: false);
    public void ShowQueued() => Show("Queued — Index will sync it when it can", hideLater: true);
    public void ShowConfirmation(string message) => Show(message, hideLater: true);
    public void ShowFailure(string message) => Show(message, hideLater: true);

    /// <summary>
    /// One composer window is kept and its handlers are wired once; each call only replaces what
    /// Save and Cancel do.
    /// </summary>
    public void ShowComposer(Func<string, Task<CaptureSaveState>> save, Func<Task> dismiss)
    {
        this.save = save;
        this.dismiss = dismiss;
        if (composer is null)
        {
            composer = new QuickCaptureComposerWindow();
            composer.SaveRequested += ComposerSaveRequested;
            composer.CancelRequested += ComposerCancelRequested;
            // Closed from its title bar, the window can't be shown again, so the next call builds another.
            composer.Closed += (_, _) => composer = null;
        }
        composer.ResetAndFocus();
    }

    private async void ComposerSaveRequested(object? sender, string annotation)
    {
        if (sender is not QuickCaptureComposerWindow window || save is null) return;
        window.SetBusy(true);
        CaptureSaveState state;
        try { state = await save(annotation); }
        finally
        {
            window.SetBusy(false);
            window.Hide();
        }
        if (state == CaptureSaveState.UploadedAndRefreshed) ShowConfirmation("Added to Index");
        else if (state == CaptureSaveState.SavedLocally) ShowQueued();
        else ShowFailure("Couldn’t add context to this capture");
    }

    private async void ComposerCancelRequested(object? sender, EventArgs eventArgs)
    {
        (sender as Window)?.Hide();
        if (dismiss is not null) await dismiss();
    }

    private void Show(string message, bool hideLater)
    {
        if (overlay is null || overlayText is null)
        {
            overlayText = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, FontSize = 14 };
            overlay = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false,
                Width = 320,
                SizeToContent = SizeToContent.Height,
                Content = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x22, 0x22, 0x22)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 10, 14, 10),
                    Child = overlayText,
                },
            };
            overlay.SizeChanged += (_, _) => Place();
        }
        overlayText.Text = message;
        overlay.Show();
        Place();
        hideTimer.Stop();
        if (hideLater) hideTimer.Start();
    }

    private void Place()
    {
        if (overlay is null) return;
        var workArea = SystemParameters.WorkArea;
        overlay.Left = workArea.Right - overlay.Width - Margin;
        overlay.Top = workArea.Bottom - overlay.ActualHeight - Margin;
    }
}
