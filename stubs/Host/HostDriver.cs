// Part of the headless platform stand-in: the driver. It reads the current page as a user would
// see it and acts on it (type, pick, check, tap, scan, back, menu), waiting after each action
// until the app is idle or shows a dialog; Execute reads the same as one-line commands.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Maui.Controls.Internals;
#pragma warning disable CS0618 // ListView and ViewCell: the app still has one ListView

namespace BrireLor.Host;

public sealed class HostDriver(HeadlessHost host)
{
    /// <summary>
    /// Holds one view per item for each CollectionView, CarouselView or ListView. A view is built
    /// the first time its item is read and reused until ItemsSource or ItemTemplate is set again. A
    /// device's items view instead creates views only for items near the viewport and recycles them
    /// as it scrolls. Here every item has its own view at once, so an index reaches any item
    /// without scrolling.
    /// </summary>
    readonly ConditionalWeakTable<Element, Dictionary<object, Element>> _itemViews = new();
    int _printed, _errors;
    Page? _shown;

    public HeadlessHost Host => host;

    /// <summary>A serial scanner's other end (e.g. a socat pseudo-terminal) that Scan writes to: BRIRELOR_HOST_SCANNER.</summary>
    public string? ScannerFeed { get; set; } = Environment.GetEnvironmentVariable("BRIRELOR_HOST_SCANNER");

    /// <summary>Set by the quit command.</summary>
    public bool Stopped { get; private set; }

    /// <summary>The top modal page, else the Shell's current page, else the window's page.</summary>
    public Page? CurrentPage => host.Ui.Invoke(Current);

    public HostDialog? Dialog => host.Dialog;

    Page? Current()
    {
        var page = host.Window.Navigation.ModalStack.LastOrDefault() ?? host.Window.Page;
        return page switch { Shell shell => shell.CurrentPage, NavigationPage nav => nav.CurrentPage, _ => page };
    }

    /// <summary>The current page as text: each visible control with its x:Name, type and text; collection items with their index.</summary>
    public string Show() => host.Ui.Invoke(() =>
    {
        var page = Current() ?? throw new InvalidOperationException("Нет страницы");
        var text = new StringBuilder($"== {page.GetType().Name}{(string.IsNullOrEmpty(page.Title) ? "" : " «" + page.Title + "»")}\n");
        foreach (var item in page.ToolbarItems) text.Append($"  ToolbarItem: [{item.Text}]\n");
        foreach (var node in Nodes(page))
            text.Append(' ', 2 * node.Depth + 2).Append(node.Line).Append('\n');
        if (host.Dialog is { } dialog) text.Append(dialog).Append('\n');
        return text.ToString();
    });

    /// <summary>Types text into an Entry/Editor/SearchBar, or sets a DatePicker (yyyy-MM-dd), TimePicker (HH:mm), Stepper or Slider.</summary>
    public void Set(string target, string text) => Act(target, e =>
    {
        switch (e)
        {
            case InputView { IsReadOnly: true }: throw new InvalidOperationException($"{target}: только для чтения");
            case InputView input: input.Text = text; break;
            case DatePicker date: date.Date = DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture); break;
            case TimePicker time: time.Time = TimeSpan.Parse(text, CultureInfo.InvariantCulture); break;
            case Stepper stepper: stepper.Value = Number(text); break;
            case Slider slider: slider.Value = Number(text); break;
            default: throw new InvalidOperationException($"{target}: {e.GetType().Name} не поле ввода");
        }
    });

    /// <summary>Selects a Picker's item by its text, else by its index.</summary>
    public void Pick(string target, string item) => Act(target, e =>
    {
        if (e is not Picker picker) throw new InvalidOperationException($"{target}: {e.GetType().Name} не Picker");
        var index = picker.Items.IndexOf(item);
        if (index < 0) index = picker.Items.ToList().FindIndex(i => string.Equals(i, item.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0 && int.TryParse(item, out var number) && number >= 0 && number < picker.Items.Count) index = number;
        picker.SelectedIndex = index >= 0 ? index : throw new InvalidOperationException($"{target}: нет пункта «{item}»");
    });

    /// <summary>Turns a CheckBox, Switch or RadioButton on or off.</summary>
    public void Check(string target, bool on) => Act(target, e =>
    {
        switch (e)
        {
            case CheckBox box: box.IsChecked = on; break;
            case Switch toggle: toggle.IsToggled = on; break;
            case RadioButton radio: radio.IsChecked = on; break;
            default: throw new InvalidOperationException($"{target}: {e.GetType().Name} не флажок");
        }
    });

    /// <summary>
    /// Taps a Button, ImageButton, toolbar item, collection item (list#i: its tap gesture, else selects it),
    /// the nearest tap gesture around the target, else the text-less button laid over a label or inside
    /// a border; on an Entry/Editor/SearchBar it presses Enter.
    /// </summary>
    public void Tap(string target)
    {
        var toolbar = host.Ui.Invoke(() => Current()?.ToolbarItems.FirstOrDefault(t => t.Text == target));
        if (toolbar is not null)
        {
            host.Ui.Invoke(() => ((IMenuItemController)toolbar).Activate());
            Settle();
            return;
        }
        Act(target, e =>
        {
            switch (e)
            {
                // Only the click is raised here, through SendClicked. A tap on a device also
                // raises the button's Pressed and Released events first, so handlers of those
                // events never run in this host.
                case Button button: button.SendClicked(); return;
                case ImageButton button: button.SendClicked(); return;
                case Entry entry: entry.SendCompleted(); return;
                case Editor editor: editor.SendCompleted(); return;
                case SearchBar search: search.OnSearchButtonPressed(); return;
                case CheckBox box: box.IsChecked = !box.IsChecked; return;
                case Switch toggle: toggle.IsToggled = !toggle.IsToggled; return;
                case RadioButton radio: radio.IsChecked = true; return;
            }
            if (e.Parent is { } list && ItemOf(list, e) is { } item && TapGesture(e, list) is null)
            {
                switch (list)
                {
                    // In multiple selection a tap here only adds the item to SelectedItems. On a
                    // device, tapping an item that is already selected removes it again.
                    case SelectableItemsView { SelectionMode: SelectionMode.Multiple } multi: multi.SelectedItems.Add(item); return;
                    case SelectableItemsView { SelectionMode: SelectionMode.Single } single: single.SelectedItem = item; return;
                    case CarouselView carousel: carousel.CurrentItem = item; return;
                    case ListView listView: listView.SelectedItem = item; return;
                }
            }
            if (TapGesture(e) is { } tap) SendTapped.Invoke(tap.Gesture, [tap.View, null]);
            else if (Overlay(e) is { } overlay) (overlay.IsEnabled ? overlay : throw new InvalidOperationException($"{target}: недоступно")).SendClicked();
            else throw new InvalidOperationException($"{target}: нечего нажать");
        });
    }

    /// <summary>Hands a scanned code to a visible camera view (its Detect(string)) and to the serial scanner's feed, if set.</summary>
    public void Scan(string code)
    {
        var camera = host.Ui.Invoke(() => Current() is { } page
            ? Nodes(page).Select(n => n.Element).FirstOrDefault(e => e.GetType().GetMethod("Detect", [typeof(string)]) is not null) : null);
        if (camera is null && string.IsNullOrEmpty(ScannerFeed)) throw new InvalidOperationException("Нет ни камеры, ни COM-сканера");
        if (camera is not null) host.Ui.Invoke(() => camera.GetType().GetMethod("Detect", [typeof(string)])!.Invoke(camera, [code]));
        if (!string.IsNullOrEmpty(ScannerFeed))
        {
            HeadlessHost.AwaitUi();
            using var feed = new FileStream(ScannerFeed, FileMode.Open, FileAccess.Write);
            feed.Write(Encoding.UTF8.GetBytes(code + "\r\n"));
        }
        Settle();
    }

    /// <summary>The back button: the page may cancel it; else the top modal is popped, else the Shell goes back.</summary>
    public void Back()
    {
        host.Ui.Invoke(() =>
        {
            var modal = host.Window.Navigation.ModalStack.LastOrDefault();
            // With no modal page, the window's page gets the back press and its result is dropped.
            // On Android a back press the page leaves unhandled closes the app's screen, but here
            // the page simply stays.
            if (modal is null) (host.Window.Page ?? throw new InvalidOperationException("Нет страницы")).SendBackButtonPressed();
            else if (!modal.SendBackButtonPressed()) Watch(host.Window.Navigation.PopModalAsync());
        });
        Settle();
    }

    /// <summary>The visible rows of the Shell's flyout (its FlyoutContent, else its items) and the buttons of its header and footer.</summary>
    public IReadOnlyList<string> Pages() => host.Ui.Invoke(() => MenuRows().Select(r => r.Text).ToList());

    /// <summary>Taps the flyout row with this title, else goes to the route (a Shell item's route or a registered one).</summary>
    public void Open(string titleOrRoute)
    {
        host.Ui.Invoke(() =>
        {
            var title = titleOrRoute.Trim();
            var row = MenuRows().FirstOrDefault(r => r.Texts.Contains(title, StringComparer.OrdinalIgnoreCase));
            if (row.Tap is not null) { row.Tap(); return; }
            var shell = host.Window.Page as Shell ?? throw new InvalidOperationException($"Нет пункта меню «{title}»");
            var own = shell.GetVisualTreeDescendants().OfType<BaseShellItem>().Any(i => i.Route == title);
            Watch(shell.GoToAsync(own ? "//" + title : title));
        });
        Settle();
    }

    /// <summary>Clicks the last desktop notification: it opens its section, as the desktop's own click does.</summary>
    public void OpenNotification() => Open(host.LastNotificationRoute switch
    {
        "orders" => "ZakaziPage",
        "purchases" => "PurchasesPage",
        _ => throw new InvalidOperationException("Уведомлений не было")
    });

    /// <summary>Answers the pending dialog: a button's text, yes/no for an alert, the typed text for a prompt.</summary>
    public void Answer(string text)
    {
        if (!host.Answer(text))
            throw new InvalidOperationException($"Нет такого ответа: «{text}» ({host.Dialog})");
        Settle();
    }

    /// <summary>Runs one command line (see help) and returns what the screen would print.</summary>
    public string Execute(string commandLine)
    {
        var (verb, rest) = Split(commandLine);
        var output = new StringBuilder();
        try
        {
            if (host.Dialog is not null && verb is not ("quit" or "show")) Answer(commandLine);
            else switch (verb)
            {
                case "": break;
                case "help": output.Append(Help); break;
                case "pages": output.AppendJoin('\n', Pages()).Append('\n'); break;
                case "open": Open(rest); break;
                case "show": output.Append(Show()); break;
                case "set": { var (target, text) = Split(rest); Set(target, text); break; }
                case "pick": { var (target, item) = Split(rest); Pick(target, item); break; }
                case "check": { var (target, state) = Split(rest); Check(target, state is "on" or "вкл"); break; }
                case "tap": Tap(rest); break;
                case "scan": Scan(rest); break;
                case "file": host.FilesToPick.Enqueue(Path.GetFullPath(rest)); break;
                case "back": Back(); break;
                case "notification": OpenNotification(); break;
                case "quit": Stopped = true; break;
                default: output.Append($"Неизвестная команда: {verb} (help)\n"); break;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or FormatException or IOException)
        {
            output.Append("error: ").Append(ex.Message).Append('\n');
        }
        foreach (var printed in host.Printed.Skip(_printed)) { output.Append(printed).Append('\n'); _printed++; }
        foreach (var error in host.Ui.Errors.Skip(_errors)) { output.Append($"error: {error.GetType().Name}: {error.Message}\n"); _errors++; }
        var page = CurrentPage;
        if (page != _shown && page is not null && verb != "show") output.Append($"page: {page.GetType().Name} «{page.Title}»\n");
        _shown = page;
        if (host.Dialog is { } dialog && verb != "show") output.Append(dialog).Append('\n');
        return output.ToString();
    }

    const string Help = """
        help                         this text
        pages                        the menu's visible rows
        open <menu title|route>      opens a menu row or goes to a route
        show                         the current page (or top modal) with its visible controls
        set <target> <text>          types into an Entry/Editor/SearchBar; DatePicker yyyy-MM-dd, TimePicker HH:mm, Stepper/Slider value
        pick <target> <item|index>   selects a Picker's item
        check <target> on|off        a CheckBox, Switch or RadioButton
        tap <target>                 a button, toolbar item, tap gesture, item <list>#<i>; Enter in an Entry;
                                     a label or border: the tap gesture around it, else the text-less button under it
        scan <code>                  a barcode to the visible camera view and the COM scanner
        file <path>                  the file the next file/photo picker returns
        back                         the back button
        notification                 clicks the last desktop notification (opens its section)
        quit
        A target is an x:Name, else a visible text ([] for a button with no text; a picker's title, else its
        choice); <list>#<i>/<target> is a control
        inside item i; <target>@<n> is the n-th of its matches (1 the first), e.g. tap []@2, tap PriceTable#0/[]@2.
        A shown alert, action sheet or prompt takes the next line as its answer (yes/no, a button, the text).
        After each command the host waits until the page has settled; a message it showed and hid meanwhile is
        printed as «показано: …».

        """;

    static (string Head, string Tail) Split(string text)
    {
        text = text.Trim();
        if (text.StartsWith('"') && text.IndexOf('"', 1) is var end and > 0)
            return (text[1..end], Unquote(text[(end + 1)..]));
        var space = text.IndexOf(' ');
        return space < 0 ? (text, "") : (text[..space], Unquote(text[(space + 1)..]));
    }

    static string Unquote(string text) =>
        (text = text.Trim()).Length > 1 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;

    static double Number(string text) => double.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);

    void Act(string target, Action<Element> action)
    {
        host.Ui.Invoke(() =>
        {
            var e = Find(target);
            action(e is VisualElement { IsEnabled: false } ? throw new InvalidOperationException($"{target}: недоступно") : e);
        });
        Settle();
    }

    /// <summary>A navigation's failure goes where the UI thread's errors go.</summary>
    void Watch(Task task) =>
        task.ContinueWith(t => host.Ui.Errors.Enqueue(t.Exception!.InnerException!), TaskContinuationOptions.OnlyOnFaulted);

    void Settle()
    {
        // A label the page shows while it waits on its own delay and hides before the wait ends (a short
        // message such as «Продажа сохранена!») is printed, as the user saw it.
        var passing = new List<Node>();
        if (!host.WaitIdle(waiting: () => passing.AddRange(host.Ui.Invoke(() => Current() is { } page ? Nodes(page) : []))))
            throw new TimeoutException("Приложение занято дольше 20 с");
        if (passing.Count == 0) return;
        var shown = host.Ui.Invoke(() => Current() is { } page ? Nodes(page).Select(n => n.Element).ToHashSet() : []);
        foreach (var text in passing.Where(n => n.Element is Label && !n.Address.Contains('#') && !shown.Contains(n.Element)).Select(n => Display(n.Element)).Distinct())
            if (!string.IsNullOrWhiteSpace(text)) host.Print("показано: " + text);
    }

    // ---- what is on the page ----

    sealed record Node(Element Element, string Line, string Address, IReadOnlyList<string> Texts, int Depth);

    Element Find(string target)
    {
        var page = Current() ?? throw new InvalidOperationException("Нет страницы");
        var nodes = Nodes(page);
        target = target.Trim();
        // target@n: the n-th of its matches (1 is the first), unless the target itself is found.
        var nth = 1;
        if (target.LastIndexOf('@') is var at and > 0 && int.TryParse(target[(at + 1)..], out var number) && number > 0
            && !nodes.Any(n => n.Address == target || n.Texts.Contains(target, StringComparer.OrdinalIgnoreCase)))
            (target, nth) = (target[..at], number);
        var scope = target.LastIndexOf('/') is var slash and > 0 && target[..slash].Contains('#') ? target[..(slash + 1)] : "";
        var leaf = target[scope.Length..];
        var inScope = nodes.Where(n => n.Address.StartsWith(scope, StringComparison.Ordinal)).ToList();
        var matches = new[]
        {
            inScope.Where(n => n.Address == target),
            inScope.Where(n => n.Texts.Contains(leaf)),
            inScope.Where(n => n.Texts.Contains(leaf, StringComparer.OrdinalIgnoreCase)),
        }.FirstOrDefault(m => m.Any());
        return matches?.ElementAtOrDefault(nth - 1)?.Element
            ?? throw new InvalidOperationException($"Не найдено: {target}{(matches is null ? "" : $"@{nth} (совпадений: {matches.Count()})")}");
    }

    List<Node> Nodes(Page page)
    {
        var nodes = new List<Node>();
        var names = new Names();
        names.Learn(page);
        foreach (var child in Children(page)) Walk(child, 0, "", nodes, names);
        return nodes;
    }

    void Walk(Element e, int depth, string scope, List<Node> nodes, Names names)
    {
        if (e is VisualElement { IsVisible: false }) return;
        names.Learn(e);
        var name = names.Of(e);
        var type = e.GetType().Name;
        var items = Items(e);
        if (items is not null)
        {
            var key = name ?? type;
            nodes.Add(new Node(e, $"{type}{(name is null ? "" : " " + name)}: {items.Count} шт.", scope + key, Texts(name), depth));
            if (e is StructuredItemsView { Header: Element header }) Walk(header, depth + 1, scope, nodes, names);
            for (var i = 0; i < items.Count; i++)
            {
                var address = $"{scope}{key}#{i}";
                nodes.Add(new Node(items[i], $"#{i}{(TapGesture(items[i], e) is null ? "" : " (tap)")}", address, Texts(null), depth + 1));
                names.Learn(items[i]);
                foreach (var part in Display(items[i]) is null ? Children(items[i]) : [items[i]])
                    Walk(part, depth + 2, address + "/", nodes, names);
            }
            if (items.Count == 0 && e is ItemsView { EmptyView: { } empty })
            {
                if (empty is Element view) Walk(view, depth + 1, scope, nodes, names);
                else nodes.Add(new Node(e, empty.ToString() ?? "", scope + key, Texts(null), depth + 1));
            }
            if (e is StructuredItemsView { Footer: Element footer }) Walk(footer, depth + 1, scope, nodes, names);
            return;
        }
        var display = Display(e);
        if (display is not null)
        {
            var off = e is VisualElement { IsEnabled: false } ? " (disabled)" : e is InputView { IsReadOnly: true } ? " (read-only)" : "";
            nodes.Add(new Node(e, $"{type}{(name is null ? "" : " " + name)}: {display}{off}", scope + (name ?? display), Texts(name, Visible(e)), depth));
            return;
        }
        var tappable = Gesture(e) is not null;
        if (tappable || name is not null && e is Layout or Border or ContentView)
            nodes.Add(new Node(e, $"{type}{(name is null ? "" : " " + name)}{(tappable ? " (tap)" : "")}", scope + (name ?? type), Texts(name), depth++));
        foreach (var child in Children(e)) Walk(child, depth, scope, nodes, names);
    }

    static List<string> Texts(string? name, params string?[] texts) =>
        [.. new[] { name }.Concat(texts).Where(t => !string.IsNullOrEmpty(t)).Select(t => t!.Trim())];

    static IEnumerable<Element> Children(Element e) => ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>();

    /// <summary>Items of a CollectionView/CarouselView/ListView (their templated content, made once per item) or a BindableLayout.</summary>
    List<Element>? Items(Element e)
    {
        if (e is Layout layout && BindableLayout.GetItemsSource(layout) is not null) return [.. layout.Children.OfType<Element>()];
        var (source, template) = e switch
        {
            ItemsView items => (items.ItemsSource, items.ItemTemplate),
            ListView list => (list.ItemsSource, list.ItemTemplate),
            _ => (null, null),
        };
        if (e is not (ItemsView or ListView)) return null;
        // A new source or template (set again, even to the same list) gives new cards, as on a device.
        var views = _itemViews.GetValue(e, list =>
        {
            var made = new Dictionary<object, Element>();
            list.PropertyChanged += (_, a) => { if (a.PropertyName is nameof(ItemsView.ItemsSource) or nameof(ItemsView.ItemTemplate)) made.Clear(); };
            return made;
        });
        var result = new List<Element>();
        foreach (var item in (source ?? Array.Empty<object>()).OfType<object>())
        {
            if (!views.TryGetValue(item, out var view))
            {
                var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, e) : template;
                var content = chosen?.CreateContent() ?? new Label { Text = item.ToString() };
                view = views[item] = content is ViewCell cell ? cell.View : (Element)content;
                view.BindingContext = item;
                view.Parent = e;
            }
            result.Add(view);
        }
        return result;
    }

    object? ItemOf(Element list, Element view) =>
        _itemViews.TryGetValue(list, out var views) ? views.FirstOrDefault(v => v.Value == view).Key : null;

    static string? Display(Element e) => e switch
    {
        Label label => label.FormattedText?.ToString() ?? label.Text ?? "",
        Button button => $"[{button.Text}]",
        ImageButton => "[image]",
        InputView input => $"\"{input.Text}\"{(string.IsNullOrEmpty(input.Text) && input.Placeholder is { Length: > 0 } hint ? " (" + hint + ")" : "")}",
        Picker picker => $"{(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "—")}{(string.IsNullOrEmpty(picker.Title) ? "" : " (" + picker.Title + ")")} {{{string.Join(" | ", picker.Items)}}}",
        DatePicker date => date.Date?.ToString("yyyy-MM-dd") ?? "—",
        TimePicker time => time.Time?.ToString(@"hh\:mm") ?? "—",
        CheckBox box => box.IsChecked ? "on" : "off",
        Switch toggle => toggle.IsToggled ? "on" : "off",
        RadioButton radio => $"{radio.Content} {(radio.IsChecked ? "on" : "off")}",
        Stepper stepper => stepper.Value.ToString(CultureInfo.CurrentCulture),
        Slider slider => slider.Value.ToString(CultureInfo.CurrentCulture),
        ProgressBar bar => bar.Progress.ToString("P0", CultureInfo.CurrentCulture),
        ActivityIndicator { IsRunning: true } => "…",
        _ when e.GetType().GetMethod("Detect", [typeof(string)]) is not null => "(camera: scan)",
        _ => null,
    };

    /// <summary>The text a user sees on the control, to find it by.</summary>
    static string? Visible(Element e) => e switch
    {
        Label label => label.FormattedText?.ToString() ?? label.Text,
        Button button => button.Text,
        InputView input => string.IsNullOrEmpty(input.Text) ? input.Placeholder : input.Text,
        Picker picker => string.IsNullOrEmpty(picker.Title) && picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : picker.Title,
        RadioButton radio => radio.Content?.ToString(),
        _ => null,
    };

    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>The tap gesture on e, else on its nearest ancestor below stop, else down e's single-child chain.</summary>
    static (View View, TapGestureRecognizer Gesture)? TapGesture(Element e, Element? stop = null)
    {
        for (var at = e; at is not null && at != stop && at is not Page; at = at.Parent)
            if (Gesture(at) is { } up) return up;
        for (var at = e; Children(at).ToList() is [var only]; at = only)
            if (Gesture(only) is { } down) return down;
        return null;
    }

    /// <summary>The one text-less button beside a label (laid over it) or inside a border or layout.</summary>
    static Button? Overlay(Element e) =>
        (e is Label ? e.Parent : e) is (Layout or Border or ContentView) and var layer
        && layer.GetVisualTreeDescendants().OfType<Button>().Where(b => b.IsVisible).ToList() is [{ Text: null or "" } button] ? button : null;

    static (View View, TapGestureRecognizer Gesture)? Gesture(Element e) =>
        e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } gesture ? (view, gesture) : null;

    // ---- the Shell's menu ----

    List<(string Text, List<string> Texts, Action? Tap)> MenuRows()
    {
        var rows = new List<(string, List<string>, Action?)>();
        if (host.Window.Page is not Shell shell) return rows;
        void From(object? content)
        {
            if (content is not Element root) return;
            var nodes = new List<Node>();
            Walk(root, 0, "", nodes, new Names());
            for (var k = 0; k < nodes.Count; k++)
            {
                var node = nodes[k];
                Action? tap = node.Element is Button button ? button.SendClicked
                    : Gesture(node.Element) is { } g ? () => SendTapped.Invoke(g.Gesture, [g.View, null]) : null;
                if (tap is null) continue;
                var texts = (node.Element is Button ? [node] : nodes.Skip(k + 1).TakeWhile(n => n.Depth > node.Depth))
                    .Select(n => Visible(n.Element)).Where(t => !string.IsNullOrWhiteSpace(t) && t != "•").Select(t => t!.Trim()).ToList();
                rows.Add((string.Join(" ", texts), texts, tap));
            }
        }
        From(shell.FlyoutHeader);
        if (shell.FlyoutContent is not null) From(shell.FlyoutContent);
        else
            foreach (var item in shell.Items.OfType<FlyoutItem>().Where(i => i.IsVisible && Shell.GetFlyoutItemIsVisible(i)))
                rows.Add((item.Title, [item.Title], () => shell.CurrentItem = item));
        From(shell.FlyoutFooter);
        return rows;
    }

    /// <summary>x:Names: the fields of the page's (or a view's) class, and the name scopes of XAML roots and templates.</summary>
    sealed class Names
    {
        static readonly FieldInfo ScopeNames = typeof(NameScope).GetField("_names", BindingFlags.NonPublic | BindingFlags.Instance)!;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> Fields = new();
        readonly Dictionary<object, string> _names = new(ReferenceEqualityComparer.Instance);

        public void Learn(Element e)
        {
            if (NameScope.GetNameScope(e) is NameScope scope)
                foreach (var (name, value) in (Dictionary<string, object>)ScopeNames.GetValue(scope)!)
                    _names.TryAdd(value, name);
            foreach (var field in Fields.GetOrAdd(e.GetType(), OwnFields))
                if (field.GetValue(e) is Element value)
                    _names.TryAdd(value, field.Name);
        }

        public string? Of(Element e) => _names.GetValueOrDefault(e);

        static FieldInfo[] OwnFields(Type type)
        {
            var fields = new List<FieldInfo>();
            for (var t = type; t is not null && t.Assembly != typeof(Element).Assembly && t != typeof(object); t = t.BaseType)
                fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => typeof(Element).IsAssignableFrom(f.FieldType) && !f.Name.Contains('<')));
            return [.. fields];
        }
    }
}
