// Part of the headless platform stand-in: starts the app with no screen. It installs the UI thread
// and Essentials, adds the platform's services to the app's builder (alerts, animations, desktop
// notifications), gives the window and each page a handler, and waits until the app is idle.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Reflection;
using BrireLor.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace BrireLor.Host;

public sealed class HeadlessHost
{
    static readonly List<HostDialog> Dialogs = new();
    static int _requests;
    static long _answerPost, _answerDue;

    HeadlessHost(string dataFolder) => DataFolder = dataFolder;

    /// <summary>The host last started; the services added to the app's builder answer through it.</summary>
    public static HeadlessHost? Current { get; private set; }

    public UiThread Ui => UiThread.Instance;
    public MauiApp MauiApp { get; private set; } = null!;
    public Application Application { get; private set; } = null!;
    public Window Window { get; private set; } = null!;
    IMauiContext Context { get; set; } = null!;

    /// <summary>Preferences, secure storage and the app's folders: BRIRELOR_HOST_DATA, else ~/.brirelor-host.</summary>
    public string DataFolder { get; }

    /// <summary>Files the next file or media picker returns (a picker takes one, a multiple pick all).</summary>
    public ConcurrentQueue<string> FilesToPick { get; } = new();

    /// <summary>What the host printed (desktop notifications, opened and shared files), in order.</summary>
    public ConcurrentQueue<string> Printed { get; } = new();

    /// <summary>The alert, action sheet or prompt waiting for an answer, if any.</summary>
    public HostDialog? Dialog
    {
        get { lock (Dialogs) return Dialogs.FirstOrDefault(); }
    }

    /// <summary>
    /// WaitIdle waits for a Task.Delay awaited on the UI thread, DispatchDelayed or a dispatcher timer's first tick due
    /// within this: the app's own short delays, such as the pages' 2-second messages.
    /// </summary>
    public TimeSpan DelayHorizon { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Installs the platform, builds the app with createApp (e.g. MauiProgram.CreateMauiApp) on the UI
    /// thread, creates its window and waits until it is idle.
    /// </summary>
    public static HeadlessHost Start(Func<MauiApp> createApp)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("ru-RU");
        var host = new HeadlessHost(Environment.GetEnvironmentVariable("BRIRELOR_HOST_DATA") is { Length: > 0 } data ? data
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".brirelor-host"));
        if (Current is null)
        {
            DispatcherProvider.SetCurrent(UiThread.Instance);
            HttpWatch.Install();
            // The CommunityToolkit stand-in's toasts (the app references it).
            Type.GetType("CommunityToolkit.Maui.Alerts.Toast, CommunityToolkit.Maui")?.GetEvent("Shown")
                ?.AddEventHandler(null, (Action<string>)(text => Current?.Print("toast: " + text)));
        }
        Current = host;
        lock (Dialogs) Dialogs.Clear();
        Essentials.Install(host);
        host.Ui.Invoke(() =>
        {
            host.MauiApp = createApp();
            host.Context = new MauiContext(host.MauiApp.Services);
            host.Application = (Application)host.MauiApp.Services.GetRequiredService<IApplication>();
            Attach(host.Application, host.Context);
            var window = host.Window = (Window)((IApplication)host.Application).CreateWindow(new ActivationState(host.Context));
            window.DescendantAdded += (_, e) => { if (e.Element is Page page) Attach(page, host.Context); };
            window.ModalPushing += (_, e) => Attach(e.Modal, host.Context);
            Attach(window, host.Context);
            foreach (var page in window.GetVisualTreeDescendants().OfType<Page>()) Attach(page, host.Context);
            ((IWindow)window).Created();
            ((IWindow)window).Activated();
            window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Window.Page)) host.Hook(window.Page); };
            host.Hook(window.Page);
        });
        host.WaitIdle();
        return host;
    }

    /// <summary>
    /// The platform's services. Called for every MauiAppBuilder.Build (a Harmony prefix), so the
    /// app's start needs no knowledge of the host; the app's own IDesktopNotificationService wins.
    /// </summary>
    public static void ConfigureServices(IServiceCollection services)
    {
        services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert",
            (_, _) => async (_, a) => await Show(new HostDialog(a)) is { } button && button == a.Accept);
        services.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string?>>>("Microsoft.Maui.Controls.DisplayActionSheet",
            (_, _) => (_, a) => Show(new HostDialog(a)));
        services.AddKeyedSingleton<Func<Page, PromptArguments, Task<string?>>>("Microsoft.Maui.Controls.DisplayPrompt",
            (_, _) => (_, a) => Show(new HostDialog(a)));
        services.RemoveAll<ITicker>();
        services.RemoveAll<IAnimationManager>();
        services.AddSingleton<ITicker, NoFramesTicker>();
        services.AddSingleton<IAnimationManager>(s => new AnimationManager(s.GetRequiredService<ITicker>()));
        services.TryAddSingleton<IDesktopNotificationService, HostNotifications>();
    }

    static Task<string?> Show(HostDialog dialog)
    {
        lock (Dialogs) Dialogs.Add(dialog);
        return dialog.Answered;
    }

    /// <summary>
    /// Answers the pending dialog: an alert takes a button's text or yes/no (да/нет), a sheet a button's
    /// text, a prompt the text typed (its cancel button's text cancels). False when it takes no such answer.
    /// </summary>
    public bool Answer(string text)
    {
        var dialog = Dialog ?? throw new InvalidOperationException("Нет открытого диалога");
        if (!dialog.Accepts(text, out var value)) return false;
        Ui.Invoke(() =>
        {
            lock (Dialogs) Dialogs.Remove(dialog);
            dialog.Complete(value);
        });
        return true;
    }

    /// <summary>Prints as the platform would show it (a notification, an opened file).</summary>
    public void Print(string line) => Printed.Enqueue(line);

    /// <summary>The section ("orders", "purchases") of the last desktop notification shown.</summary>
    public string? LastNotificationRoute { get; internal set; }

    /// <summary>
    /// Waits until the UI queue is empty, no HTTP request is in flight (one the UI started, until the UI
    /// has its answer) and no UI timer is due within DelayHorizon, for a short settle time (40 ms); or
    /// until a dialog is pending.
    /// False when timeout (20 s by default) passed first. Call it off the UI thread. waiting runs once each time
    /// the app is otherwise idle but waits on its own delay (e.g. while it shows a message).
    /// </summary>
    public bool WaitIdle(TimeSpan? timeout = null, Action? waiting = null)
    {
        var clock = Stopwatch.StartNew();
        var quietSince = TimeSpan.Zero;
        var (quiet, paused) = (false, false);
        while (clock.Elapsed < (timeout ?? TimeSpan.FromSeconds(20)))
        {
            if (Dialog is not null) return true;
            var calm = Ui.IsIdle && Volatile.Read(ref _requests) == 0 && !Answering();
            if (calm && !TimerWatch.DueWithin(DelayHorizon))
            {
                if (!quiet) (quiet, quietSince) = (true, clock.Elapsed);
                else if (clock.Elapsed - quietSince > TimeSpan.FromMilliseconds(40)) return true;
            }
            else
            {
                if (calm && !paused) waiting?.Invoke();
                (quiet, paused) = (false, calm);
            }
            Thread.Sleep(2);
        }
        return false;
    }

    /// <summary>
    /// WaitIdle waits (1 s at most) until the UI has run what is queued to it after now: the answer to a request the
    /// UI started, read off the UI thread; a code the serial scanner reads.
    /// </summary>
    public static void AwaitUi() => (_answerPost, _answerDue) = (UiThread.Instance.Posted, Environment.TickCount64 + 1000);

    bool Answering() => Ui.Ran <= Volatile.Read(ref _answerPost) && Environment.TickCount64 < Volatile.Read(ref _answerDue);

    /// <summary>A Shell's Navigated waits for the new current page, which only a platform creates: the host creates it.</summary>
    void Hook(Page? page)
    {
        if (page is not Shell shell) return;
        Attach(shell, Context);
        shell.Navigating += (_, _) => UiThread.Instance.Dispatch(() => Realize(shell));
        shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Shell.CurrentItem)) Realize(shell); };
        Realize(shell);
    }

    /// <summary>Creates the current Shell content's page (from its DataTemplate), as a platform would on showing it.</summary>
    static void Realize(Shell shell)
    {
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
    }

    /// <summary>Gives the element a handler (with a MauiContext) as a platform would, so alerts reach the host.</summary>
    static void Attach(Element element, IMauiContext context)
    {
        if (element.Handler is not null) return;
        IElementHandler handler = element is IView ? new HostViewHandler() : new HostElementHandler();
        handler.SetMauiContext(context);
        element.Handler = handler;
    }

    sealed class HostElementHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement, HostElementHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }

    /// <summary>A NavigationPage asks its handler to navigate and waits to hear it is done.</summary>
    sealed class HostViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, HostViewHandler>(), new CommandMapper<IView, HostViewHandler>
    {
        [nameof(IStackNavigation.RequestNavigation)] = (_, view, request) =>
            ((IStackNavigation)view).NavigationFinished(((NavigationRequest)request!).NavigationStack),
    })
    {
        protected override object CreatePlatformView() => new();
    }

    /// <summary>No frames: animations are off, as on a desktop set to show none, so each jumps to its end at once.</summary>
    sealed class NoFramesTicker : ITicker
    {
        public bool IsRunning => false;
        public bool SystemEnabled => false;
        public int MaxFps { get; set; } = 60;
        public Action? Fire { get; set; }
        public void Start() { }
        public void Stop() { }
    }

    /// <summary>Counts HTTP requests in flight, until their response is read (HttpClient's telemetry events).</summary>
    sealed class HttpWatch : EventListener
    {
        static HttpWatch? _listener;
        static readonly AsyncLocal<bool> FromUi = new();

        public static void Install() => _listener ??= new HttpWatch();

        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "System.Net.Http") EnableEvents(source, EventLevel.Informational);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            if (e.EventName == "RequestStart")
            {
                FromUi.Value = !UiThread.Instance.IsDispatchRequired;
                Interlocked.Increment(ref _requests);
            }
            else if (e.EventName == "RequestStop")
            {
                if (FromUi.Value) AwaitUi();
                Interlocked.Decrement(ref _requests);
            }
        }
    }

    /// <summary>
    /// Finds one-shot timers due soon in the runtime's timer queues that lead back to the UI thread:
    /// a Task.Delay awaited there, DispatchDelayed, a dispatcher timer's first tick.
    /// </summary>
    static class TimerWatch
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly Assembly Core = typeof(Timer).Assembly;
        static readonly Type Queue = Core.GetType("System.Threading.TimerQueue")!, Entry = Core.GetType("System.Threading.TimerQueueTimer")!,
            OnContext = Core.GetType("System.Threading.Tasks.SynchronizationContextAwaitTaskContinuation")!;
        static readonly PropertyInfo Instances = Queue.GetProperty("Instances", Any)!, Lock = Queue.GetProperty("SharedLock", Any)!,
            Ticks = Queue.GetProperty("TickCount64", Any)!;
        static readonly FieldInfo Short = Queue.GetField("_shortTimers", Any)!, Long = Queue.GetField("_longTimers", Any)!,
            Next = Entry.GetField("_next", Any)!, Start = Entry.GetField("_startTicks", Any)!, Due = Entry.GetField("_dueTime", Any)!,
            Period = Entry.GetField("_period", Any)!, State = Entry.GetField("_state", Any)!,
            Continuation = typeof(Task).GetField("m_continuationObject", Any)!, Context = OnContext.GetField("m_syncContext", Any)!;

        public static bool DueWithin(TimeSpan horizon)
        {
            var now = (long)Ticks.GetValue(null)!;
            foreach (var queue in (Array)Instances.GetValue(null)!)
            {
                using var scope = ((Lock)Lock.GetValue(queue)!).EnterScope();
                foreach (var list in new[] { Short, Long })
                    for (var timer = list.GetValue(queue); timer is not null; timer = Next.GetValue(timer))
                        if ((uint)Period.GetValue(timer)! == uint.MaxValue
                            && (long)Start.GetValue(timer)! + (uint)Due.GetValue(timer)! - now <= horizon.TotalMilliseconds
                            && ToUi(State.GetValue(timer)))
                            return true;
            }
            return false;
        }

        static bool ToUi(object? state) => state switch
        {
            UiThread or IDispatcherTimer => true,
            Task task => Continuation.GetValue(task) is List<object?> list ? list.Any(OnUi) : OnUi(Continuation.GetValue(task)),
            _ => false,
        };

        static bool OnUi(object? continuation) =>
            continuation?.GetType() == OnContext && Context.GetValue(continuation) == UiThread.Instance;
    }

    sealed class HostNotifications : IDesktopNotificationService
    {
        public bool IsSupported => true;

        public Task ShowAsync(string title, string message, string route, CancellationToken cancellationToken = default)
        {
            Current?.Print($"notification: {title} — {message} ({route})");
            if (Current is { } host) host.LastNotificationRoute = route;
            return Task.CompletedTask;
        }
    }
}

/// <summary>An alert, action sheet or prompt the app shows, waiting for the driver's answer.</summary>
public sealed class HostDialog
{
    readonly TaskCompletionSource<string?> _answer = new();
    readonly Func<string, string?>? _prompt;

    internal HostDialog(AlertArguments a) : this("alert", a.Title, a.Message, [a.Accept, a.Cancel]) { }

    internal HostDialog(ActionSheetArguments a) : this("sheet", a.Title, null, [.. a.Buttons, a.Destruction, a.Cancel]) { }

    internal HostDialog(PromptArguments a) : this("prompt", a.Title, a.Message, [a.Accept, a.Cancel]) =>
        _prompt = text => text == a.Cancel ? null : text;

    HostDialog(string kind, string? title, string? message, IEnumerable<string?> buttons)
    {
        Kind = kind;
        Title = title;
        Message = message;
        Buttons = buttons.Where(b => !string.IsNullOrEmpty(b)).Select(b => b!).ToList();
    }

    /// <summary>alert, sheet or prompt.</summary>
    public string Kind { get; }
    public string? Title { get; }
    public string? Message { get; }
    public IReadOnlyList<string> Buttons { get; }
    internal Task<string?> Answered => _answer.Task;

    internal bool Accepts(string text, out string? value)
    {
        text = text.Trim();
        if (_prompt is not null)
        {
            value = _prompt(text);
            return true;
        }
        value = Buttons.FirstOrDefault(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase));
        if (value is null && Kind == "alert")
            value = text is "yes" or "да" ? Buttons[0] : text is "no" or "нет" ? Buttons[^1] : null;
        return value is not null;
    }

    internal void Complete(string? value) => _answer.TrySetResult(value);

    public override string ToString() =>
        $"[{Kind}] {Title}{(string.IsNullOrEmpty(Message) ? "" : " — " + Message)} [{string.Join(" | ", Buttons)}]";
}
