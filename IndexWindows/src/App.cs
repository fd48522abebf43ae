/*
 * Runs a tray-resident WPF app with one primary process: a second launch forwards its first
 * argument (default "show") to the primary and exits. The primary registers the protocol, builds
 * the view model and main window, starts quick capture, adds the tray menu, then listens for
 * forwarded arguments. Arguments starting with "index-app:" go to the view model as auth
 * callbacks, both at launch and on later activations. Closing the window only hides it unless Quit
 * has set isQuitting.
 */
namespace Index.Windows;

using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IndexWindows;
using Forms = System.Windows.Forms;

public partial class App : Application
{
    private SingleInstanceCoordinator? singleInstance;
    private AppViewModel? model;
    private QuickCaptureController? quickCapture;
    private MainWindow? window;
    private Forms.NotifyIcon? tray;
    private bool isQuitting;

    protected override async void OnStartup(StartupEventArgs eventArgs)
    {
        base.OnStartup(eventArgs);
        singleInstance = new SingleInstanceCoordinator();
        var argument = eventArgs.Args.FirstOrDefault() ?? "show";
        if (!singleInstance.IsPrimary)
        {
            // Forwarding failures are swallowed so the secondary process still shuts down instead
            // of carrying on as a second primary.
            try { await singleInstance.ForwardAsync(argument); }
            catch (IOException) { }
            catch (TimeoutException) { }
            Shutdown();
            return;
        }

        ProtocolRegistrar.Register();
        model = new AppViewModel(Dispatcher);
        window = new MainWindow(model);
        // A user close is cancelled and the window hidden to the tray; only after Quit sets
        // isQuitting does closing go through.
        window.Closing += (_, close) =>
        {
            if (isQuitting) { return; }
            close.Cancel = true;
            window.Hide();
        };
        quickCapture = new QuickCaptureController(model);
        // If the capture hook fails with a Win32Exception, the model reports it and the app keeps
        // running without quick capture.
        try { quickCapture.Start(); }
        catch (System.ComponentModel.Win32Exception) { model.ShowQuickCaptureFailure(); }
        CreateTrayIcon();
        // Each forwarded value is queued onto the UI dispatcher so window and model calls run on
        // the UI thread.
        singleInstance.StartListening(value => Dispatcher.BeginInvoke(async () => await HandleActivationAsync(value)));
        window.Show();
        // The window appears before initialization finishes, but a launch-time auth callback is
        // handled only after InitializeAsync completes.
        await model.InitializeAsync();
        if (argument.StartsWith("index-app:", StringComparison.OrdinalIgnoreCase))
        {
            await model.HandleAuthCallbackAsync(argument);
        }
    }

    private async Task HandleActivationAsync(string value)
    {
        ShowMainWindow();
        if (value.StartsWith("index-app:", StringComparison.OrdinalIgnoreCase) && model is not null)
        {
            await model.HandleAuthCallbackAsync(value);
        }
    }

    private void CreateTrayIcon()
    {
        if (window is null) { return; }
        var menu = new Forms.ContextMenuStrip();
        tray = new Forms.NotifyIcon
        {
            Text = "Index — Save anything",
            Visible = true,
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty),
            ContextMenuStrip = menu
        };
        tray.DoubleClick += (_, _) => ShowMainWindow();
        menu.Items.Add("Open Index", null, (_, _) => ShowMainWindow());
        menu.Items.Add("Capture active window", null, (_, _) => quickCapture?.CaptureNow());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => Quit());
    }

    private void ShowMainWindow()
    {
        if (window is null) { return; }
        window.Show();
        // Show alone does not restore a minimized window, so the state is reset before activating.
        if (window.WindowState == WindowState.Minimized) { window.WindowState = WindowState.Normal; }
        window.Activate();
    }

    internal void Quit()
    {
        isQuitting = true;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs eventArgs)
    {
        // Disposing the tray first removes the icon from the notification area before the other
        // services are torn down.
        tray?.Dispose();
        quickCapture?.Dispose();
        model?.Dispose();
        singleInstance?.Dispose();
        base.OnExit(eventArgs);
    }
}

internal sealed record CitationViewModel(Guid? ItemId, string Title);
internal sealed record RelationshipViewModel(Guid ItemId, string Title, string Detail);

internal sealed class ChatLineViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private string content;
    private string status;

    public ObservableCollection<CitationViewModel> Citations { get; } = new();

    public ChatLineViewModel(string role, string content, string status, int sequence)
    {
        Role = role;
        this.content = content;
        this.status = status;
        Sequence = sequence;
    }

    public string Role { get; }
    /// <summary>
    /// Exact, case-sensitive comparison, so only the role "user" counts.
    /// </summary>
    public bool IsUser => Role == "user";
    public int Sequence { get; }

    public string Content
    {
        get => content;
        set
        {
            // Equal values return early, so a no-op assignment raises no PropertyChanged.
            if (content == value) { return; }
            content = value;
            OnPropertyChanged();
        }
    }

    public string Status
    {
        get => status;
        set
        {
            if (status == value) { return; }
            status = value;
            OnPropertyChanged();
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
