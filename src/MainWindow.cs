/*
 * Builds the whole launcher window in code: a layered backdrop, a sidebar of four tabs, and a
 * content area whose page is rebuilt by a factory every time a tab is shown. Show restyles the
 * sidebar, drops the UpdateChanged subscribers of the old page and calls the new page's factory;
 * pages then subscribe to updater and server events while they are on screen. The Play, Servers
 * and Host pages all join servers through JoinAddress, which queries an address before connecting
 * and then hands the connection to Game.Play. ShowGame swaps the window content for a game view,
 * and ShowLauncher puts the kept launcher grid back and rebuilds the current tab. Startup runs
 * once the window has opened: it starts the updater, then handles a snapshot run, a smoke test or
 * a server address given on the command line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Geometry = Avalonia.Media.Geometry;
using Path = Avalonia.Controls.Shapes.Path;

namespace Draredex.Launcher;

/// <summary>Draredex: the whole launcher. A dark backdrop, a sidebar with the four views, and the page of the view that is open.</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Set by the constructor to the most recently built window, so other code can reach it without
    /// a reference; only this class can assign it.
    /// </summary>
    public static MainWindow? Current { get; private set; }

    /// <summary>
    /// The launcher's root grid. It is kept in a field so ShowLauncher can put it back after
    /// ShowGame has replaced the window content.
    /// </summary>
    readonly Grid _launcher = new();
    /// <summary>
    /// Host for the open page; Show replaces its Content whole on every tab switch.
    /// </summary>
    readonly ContentControl _page = new();
    /// <summary>
    /// Sidebar parts by tab key, so Show can restyle every tab's box, icon and label in one pass.
    /// </summary>
    readonly Dictionary<string, (Border box, Path figure, TextBlock label)> _tabs = new();
    /// <summary>
    /// Page factories by tab key. Show calls one on every switch, so a page is always built fresh
    /// and never cached; a key missing here makes the lookup in Show throw.
    /// </summary>
    readonly Dictionary<string, Func<Control>> _pages = new();
    /// <summary>
    /// Key of the open tab. The hover handlers read it to leave the selected tab's highlight alone,
    /// and ShowLauncher reopens it.
    /// </summary>
    string _tab = "play";
    /// <summary>
    /// The letter in the sidebar's round badge; UpdateWho rewrites it whenever the name changes.
    /// </summary>
    readonly TextBlock _initial = new() { FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Look.B(Look.Text), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Set by HostPage to a click on its Start button, so it stays null until the Host page has
    /// been built at least once.
    /// </summary>
    Action? _hostStart;
    /// <summary>
    /// Holds the sync handlers of the page now on display. Show resets it to null so handlers of a
    /// discarded page stop running, and the constructor relays Updater.Changed into it on the UI
    /// thread.
    /// </summary>
    event Action? UpdateChanged;

    public MainWindow()
    {
        // Assigned first, so Current already points here while the rest of the constructor builds
        // the window.
        Current = this;
        Title = "Draredex";
        Width = 1240; Height = 760; MinWidth = 980; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Look.B(Look.Void);
        FontFamily = Look.Font;
        Foreground = Look.B(Look.Text);
        // If the icon asset can't be opened, the empty catch leaves the window without an icon and
        // lets the constructor continue.
        try { Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Draredex/Assets/icon.png"))); }
        catch { }

        // Registered before the Show("play") call at the end of the constructor, which looks these
        // up.
        _pages["play"] = PlayPage; _pages["servers"] = ServersPage; _pages["host"] = HostPage; _pages["settings"] = SettingsPage;

        // The backdrop picture with a side shade and a bottom fade, behind everything.
        var backdrop = new Image { Source = Look.Img("backdrop.jpg"), Stretch = Stretch.UniformToFill };
        // A left-to-right gradient whose alpha falls from nearly opaque at the left, behind the
        // sidebar and text, to mostly see-through at the right edge.
        var shade = new Border { Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#F2070A14"), 0), new GradientStop(Color.Parse("#C0070A14"), 0.45), new GradientStop(Color.Parse("#55070A14"), 1),
            },
        }};
        // A top-to-bottom gradient that is fully transparent down to 55% of the height and darkens
        // toward the bottom edge.
        var fade = new Border { Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse("#00070A14"), 0.55), new GradientStop(Color.Parse("#E6070A14"), 1) },
        }};

        // The sidebar: the mark, the four views, and you.
        var bar = new DockPanel { Width = 92, Background = Look.B(Color.Parse("#CC070A14")), LastChildFill = false };
        // Docked to the top before the tabs, which also dock to the top in the order they are
        // added, so the mark sits above them.
        var top = new Image { Source = Look.Img("mark.png"), Width = 46, Height = 46, Margin = new Thickness(0, 22, 0, 26) };
        DockPanel.SetDock(top, Dock.Top);
        bar.Children.Add(top);
        // The order of this array is the order of the tabs from top to bottom. Each key also needs
        // an entry in Look.Icon for its figure and in _pages for its page.
        foreach (var (key, text) in new (string, string)[] { ("play", "Play"), ("servers", "Servers"), ("host", "Host"), ("settings", "Settings") })
        {
            // The icon shape is parsed from Look.Icon; Show sets its stroke and fill for the
            // selected and unselected states.
            var figure = new Path
            {
                Data = Geometry.Parse(Look.Icon[key]), Width = 24, Height = 24, Stretch = Stretch.Uniform,
                StrokeThickness = 1.6, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
            };
            var label = new TextBlock { Text = text, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
            var col = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(figure); col.Children.Add(label);
            var box = new Border { Width = 72, Height = 68, CornerRadius = new CornerRadius(14), Child = col, Margin = new Thickness(10, 3), Cursor = new Cursor(StandardCursorType.Hand), Background = Brushes.Transparent };
            // A press anywhere in the box switches tabs. The key is captured per iteration, so
            // each box opens its own page.
            box.PointerPressed += (_, _) => Show(key);
            // Hover tints unselected tabs only. Without the _tab check, the pointer leaving the
            // selected tab would wipe out its selected background.
            box.PointerEntered += (_, _) => { if (_tab != key) box.Background = Look.B(Color.Parse("#14FFFFFF")); };
            box.PointerExited += (_, _) => { if (_tab != key) box.Background = Brushes.Transparent; };
            _tabs[key] = (box, figure, label);
            DockPanel.SetDock(box, Dock.Top);
            bar.Children.Add(box);
        }
        // You: your own initial in a plasma ring; it opens the settings.
        var who = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(22), Child = _initial, Margin = new Thickness(0, 0, 0, 22), Background = Look.B(Look.PlasmaDeep), Cursor = new Cursor(StandardCursorType.Hand) };
        // The badge shows only the letter, so the tip explains that it opens the settings.
        ToolTip.SetTip(who, "You (Settings)");
        who.PointerPressed += (_, _) => Show("settings");
        // Docked to the bottom; the bar's LastChildFill is off, so this badge stays at the bottom
        // edge while the tabs stack from the top.
        DockPanel.SetDock(who, Dock.Bottom);
        bar.Children.Add(who);
        // A one-pixel divider aligned right. It shares one grid cell with the bar, so it draws
        // over the bar's right edge.
        var sep = new Border { Width = 1, Background = Look.B(Look.Edge), HorizontalAlignment = HorizontalAlignment.Right };

        // The Auto column sizes to the 92-wide sidebar, and the page takes the remaining width.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var right = new Grid();
        right.Children.Add(bar);
        right.Children.Add(sep);
        // right has no column set, so it lands in column 0, the sidebar column.
        body.Children.Add(right);
        Grid.SetColumn(_page, 1);
        body.Children.Add(_page);

        // Children of one grid cell draw in the order they are added: the picture, the side shade,
        // the bottom fade, then the sidebar and page on top.
        _launcher.Children.Add(backdrop);
        _launcher.Children.Add(shade);
        _launcher.Children.Add(fade);
        _launcher.Children.Add(body);
        Content = _launcher;

        // Fills the badge letter before the window is first shown.
        UpdateWho();
        Show("play");
        // Updater.Changed may fire off the UI thread, so it is posted to the dispatcher. The
        // posted lambda reads UpdateChanged when it runs, so it reaches the handlers of whichever
        // page is showing at that moment.
        Updater.Changed += () => Dispatcher.UIThread.Post(() => UpdateChanged?.Invoke());
        // Startup waits for Opened, so the window has real bounds for snapshots and is already
        // visible when a join starts.
        Opened += (_, _) => Startup();
    }

    void UpdateWho()
    {
        // A name of only spaces trims to empty and gets the fallback below.
        string name = Settings.Current.Name.Trim();
        // Takes the first character of the trimmed name and upper-cases it invariantly, so " ada"
        // shows "A"; an empty name shows "?".
        _initial.Text = name.Length > 0 ? name[..1].ToUpperInvariant() : "?";
    }

    // ---- views ------------------------------------------------------------

    public void Show(string tab)
    {
        // Stored before the page factory runs, so the hover handlers and ShowLauncher see the new
        // tab.
        _tab = tab;
        foreach (var (key, t) in _tabs)
        {
            bool on = key == tab;
            // The selected tab gets a translucent plasma tint. Every other tab goes transparent,
            // which also clears a hover tint left on it.
            t.box.Background = on ? Look.B(Color.Parse("#337A4BFF")) : Brushes.Transparent;
            t.figure.Stroke = Look.B(on ? Look.Text : Look.Muted);
            // Only the play icon gets a fill, and only while selected; the other icons stay
            // stroke-only in both states.
            t.figure.Fill = key == "play" && on ? Look.B(Look.Text) : null;
            t.label.Foreground = Look.B(on ? Look.Text : Look.Muted);
            t.label.FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal;
        }
        // Subscribers are dropped before the new page is built, because the factory may add its
        // own sync handler. Without this, handlers of old pages would keep updating controls that
        // are no longer shown.
        UpdateChanged = null;
        // The factory builds a new control tree each time, so the page reflects current settings
        // and data.
        _page.Content = _pages[tab]();
    }

    // ---- controls ---------------------------------------------------------
    // One button treatment everywhere: a plasma pill with white type; secondary is a quiet glass one.

    public static Button Primary(string label, double h = 44, double size = 16)
    {
        // The corner radius is a quarter of the height: 44 gives 11 and 42 gives 10.5. Callers
        // such as the PLAY button may override it afterwards.
        var b = new Button
        {
            Content = label, Height = h, Padding = new Thickness(28, 0), FontSize = size, FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White, Background = Look.B(Look.Plasma), BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(h / 4),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The glow appears only on enabled buttons, so a disabled one does not light up; leaving
        // always restores the normal plasma colour.
        b.PointerEntered += (_, _) => { if (b.IsEnabled) b.Background = Look.B(Look.PlasmaGlow); };
        b.PointerExited += (_, _) => b.Background = Look.B(Look.Plasma);
        return b;
    }

    public static Button Secondary(string label, double h = 40)
    {
        // A fixed radius of 10 and font size 14; only the height varies between callers.
        var b = new Button
        {
            Content = label, Height = h, Padding = new Thickness(16, 0), FontSize = 14, Foreground = Look.B(Look.Text),
            Background = Look.B(Color.Parse("#1AFFFFFF")), BorderBrush = Look.B(Look.Edge), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Hover raises the alpha of the white overlay and leaving restores it; this button has no
        // enabled check.
        b.PointerEntered += (_, _) => b.Background = Look.B(Color.Parse("#2EFFFFFF"));
        b.PointerExited += (_, _) => b.Background = Look.B(Color.Parse("#1AFFFFFF"));
        return b;
    }

    /// <summary>An outlined text field on dark glass.</summary>
    public static TextBox Field(string watermark, string text = "", double w = double.NaN) => new()
    {
        Watermark = watermark, Text = text, Height = 42, Width = w, FontSize = 14,
        Padding = new Thickness(14, 0), VerticalContentAlignment = VerticalAlignment.Center,
        Background = Look.B(Color.Parse("#99070A14")), Foreground = Look.B(Look.Text),
        BorderBrush = Look.B(Look.Edge), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
        CaretBrush = Look.B(Look.Text),
    };

    /// <summary>
    /// Page heading: default size 34, semi-bold, slightly tight letter spacing, wrapping.
    /// </summary>
    static TextBlock H(string s, double size = 34) => new() { Text = s, FontSize = size, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, LetterSpacing = -0.6 };

    /// <summary>
    /// Muted wrapping body text whose line height is 1.5 times the font size, so 15 gives 22.5 and
    /// 13 gives 19.5.
    /// </summary>
    static TextBlock P(string s, double size = 15) => new() { Text = s, FontSize = size, Foreground = Look.B(Look.Muted), TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.5 };

    /// <summary>
    /// A small upper-cased accent line shown above a page heading.
    /// </summary>
    static TextBlock Kicker(string s) => new() { Text = s.ToUpperInvariant(), FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = Look.B(Look.PlasmaGlow), LetterSpacing = 2 };

    /// <summary>
    /// An upper-cased caption above a field, with a 6-pixel gap below it.
    /// </summary>
    static TextBlock Label(string s) => new() { Text = s.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeight.SemiBold, Foreground = Look.B(Look.Faint), LetterSpacing = 1.4, Margin = new Thickness(0, 0, 0, 6) };

    /// <summary>A card: smoked glass, a hairline, gently rounded.</summary>
    public static Border Glass(Control child, double pad = 20) => new()
    {
        Background = Look.B(Look.Glass), CornerRadius = new CornerRadius(16), Padding = new Thickness(pad),
        BorderBrush = Look.B(Look.Edge), BorderThickness = new Thickness(1), Child = child,
    };

    /// <summary>
    /// Pages scroll vertically only. With horizontal scrolling disabled, content is laid out to the
    /// viewport width, so text wraps instead of running off to the side.
    /// </summary>
    static Control Page(Control content)
    {
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new Border { Padding = new Thickness(48, 40, 48, 40), Child = content },
        };
    }

    /// <summary>Which view game rounds start in: a small two-way switch used by Play and Settings.</summary>
    static Control ViewSwitch(Action? changed = null)
    {
        // The two buttons sit in a horizontal row inside a rounded, left-aligned frame.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var frame = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(4), Child = row, HorizontalAlignment = HorizontalAlignment.Left,
            Background = Look.B(Color.Parse("#99070A14")), BorderBrush = Look.B(Look.Edge), BorderThickness = new Thickness(1),
        };
        // Keeps each button with its key so sync can restyle both after any click.
        var btns = new List<(string key, Button b)>();
        // sync reads the stored Settings.Current.View, not the button that was pressed, so both
        // buttons always match the saved choice; a stored value equal to neither key leaves both
        // unselected.
        void sync()
        {
            foreach (var (k, b) in btns)
            {
                bool on = Settings.Current.View == k;
                b.Background = on ? Look.B(Look.Plasma) : Brushes.Transparent;
                b.Foreground = Look.B(on ? Colors.White : Look.Muted);
                b.FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal;
            }
        }
        foreach (var (k, t) in new (string, string)[] { ("2d", "2D"), ("3d", "3D") })
        {
            var b = new Button { Content = t, Width = 58, Height = 38, FontSize = 14, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
            ToolTip.SetTip(b, k == "2d" ? "The classic top-down view" : "The station around you in 3D (F8 switches in the round)");
            // The choice is saved at once, then the buttons are restyled and the optional callback
            // runs. Play and Settings both pass no callback.
            b.Click += (_, _) => { Settings.Current.View = k; Settings.Current.Save(); sync(); changed?.Invoke(); };
            btns.Add((k, b));
            row.Children.Add(b);
        }
        // Styles the buttons from the saved view before the switch is first shown.
        sync();
        return frame;
    }

    // ---- pages ------------------------------------------------------------

    Control PlayPage()
    {
        // The left margin of the Play page's grid.
        const double pad = 56;
        // The right column is fixed at 360 for the server and version cards; the left column takes
        // the rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,360"), Margin = new Thickness(pad, 48, 40, 40), ColumnSpacing = 40 };

        // Left: the title, and below it the launch controls.
        var left = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        // Aligned to the bottom of the star row, so the title block sits just above the launch
        // controls.
        var hero = new StackPanel { Spacing = 14, VerticalAlignment = VerticalAlignment.Bottom };
        hero.Children.Add(Kicker("A continuation of Space Station 13"));
        hero.Children.Add(new Image { Source = Look.Img("wordmark-light.png"), Height = 76, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left });
        hero.Children.Add(P("One station, in 2D or 3D. Play a round on your own, join a crew on a server, or host your own. F8 switches between 2D and 3D in the round.", 16.5));
        ((TextBlock)hero.Children[^1]).MaxWidth = 560;
        ((TextBlock)hero.Children[^1]).HorizontalAlignment = HorizontalAlignment.Left;
        // The hero block goes in row 0, the star row, which takes all height the launch controls
        // don't need.
        left.Children.Add(hero);

        // Left, bottom: the launch controls.
        var launch = new StackPanel { Spacing = 18, Margin = new Thickness(0, 34, 0, 0) };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };

        var where = new ComboBox { MinWidth = 280, Height = 46, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(12), BorderBrush = Look.B(Look.Edge), Background = Look.B(Color.Parse("#99070A14")), Foreground = Look.B(Look.Text), Padding = new Thickness(14, 0) };
        // places runs parallel to where.Items by index. Index 0 is the empty string standing for
        // single-player, and each later entry is the address of the item at the same index, so
        // every addition must go to both lists together.
        var places = new List<string> { "" };
        where.Items.Add("Single-player");
        // Saved servers in their stored order. An item shows "Name · Address", or only the address
        // when the name is empty.
        foreach (var s in Settings.Current.Servers)
        {
            places.Add(s.Address);
            where.Items.Add((s.Name.Length > 0 ? s.Name + "  ·  " : "") + s.Address);
        }
        // A last-used address that isn't a saved server gets its own entry so it can be picked
        // again. Empty Last means single-player and adds nothing. IndexOf then finds Last, and a
        // -1 result falls back to 0, single-player.
        if (Settings.Current.Last.Length > 0 && !places.Contains(Settings.Current.Last))
        {
            places.Add(Settings.Current.Last);
            where.Items.Add(Settings.Current.Last);
        }
        where.SelectedIndex = Math.Max(0, places.IndexOf(Settings.Current.Last));

        // Caption and picker for where to play.
        var whereBox = new StackPanel();
        whereBox.Children.Add(Label("Where"));
        whereBox.Children.Add(where);

        // Caption and the shared 2D/3D switch.
        var viewBox = new StackPanel();
        viewBox.Children.Add(Label("View"));
        viewBox.Children.Add(ViewSwitch());

        // The station to play (single-player only).
        var stationPick = new ComboBox { MinWidth = 210, Height = 46, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(12), BorderBrush = Look.B(Look.Edge), Background = Look.B(Color.Parse("#99070A14")), Foreground = Look.B(Look.Text), Padding = new Thickness(14, 0) };
        // A list of (file, display) pairs; the picker's indices line up with this list.
        var stations = Game.Stations();
        foreach (var (_, display) in stations) stationPick.Items.Add(display);
        // Preselects the saved station. No match gives -1, which Math.Max turns into the first
        // station.
        stationPick.SelectedIndex = Math.Max(0, stations.FindIndex(x => x.file == Settings.Current.Station));
        // The guard skips -1, which the ComboBox reports while nothing is selected; each real
        // change stores that station's file name and saves.
        stationPick.SelectionChanged += (_, _) => { if (stationPick.SelectedIndex >= 0) { Settings.Current.Station = stations[stationPick.SelectedIndex].file; Settings.Current.Save(); } };
        var stationBox = new StackPanel();
        stationBox.Children.Add(Label("Station"));
        stationBox.Children.Add(stationPick);

        where.SelectionChanged += (_, _) => stationBox.IsVisible = where.SelectedIndex <= 0;
        // The station picker applies only to single-player at index 0. -1 counts too, matching the
        // click handler, which treats -1 as single-player.
        stationBox.IsVisible = where.SelectedIndex <= 0;

        row.Children.Add(whereBox);
        row.Children.Add(stationBox);
        row.Children.Add(viewBox);
        launch.Children.Add(row);

        // PLAY overrides Primary's width, radius, weight and border after construction; height 64
        // and font 22 come from the arguments.
        var play = Primary("PLAY", 64, 22);
        play.Width = 300;
        play.CornerRadius = new CornerRadius(16);
        play.FontWeight = FontWeight.Bold;
        play.HorizontalAlignment = HorizontalAlignment.Left;
        play.BorderBrush = Look.B(Look.PlasmaGlow);
        play.BorderThickness = new Thickness(1);
        // Receives the progress and error messages that JoinAddress writes while joining.
        var status = new TextBlock { FontSize = 13, Foreground = Look.B(Look.Muted), TextWrapping = TextWrapping.Wrap, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
        launch.Children.Add(play);
        launch.Children.Add(status);
        Grid.SetRow(launch, 1);
        left.Children.Add(launch);
        grid.Children.Add(left);

        // The choice is read when the button is clicked; -1 maps to index 0, single-player. Last
        // is saved before launching so the same place is preselected next time.
        play.Click += async (_, _) =>
        {
            string place = places[Math.Max(0, where.SelectedIndex)];
            Settings.Current.Last = place;
            Settings.Current.Save();
            if (place.Length == 0) await Game.Play();                 // single-player
            else await JoinAddress(place, status);                    // a server
        };

        // Right: the servers online now, and the launcher itself.
        var news = new StackPanel { Spacing = 16, VerticalAlignment = VerticalAlignment.Bottom };

        // The card that holds the server list's header and rows.
        var liveBox = new StackPanel { Spacing = 10 };
        var liveHead = new DockPanel();
        var browse = new TextBlock { Text = "All servers →", FontSize = 12.5, Foreground = Look.B(Look.PlasmaGlow), Cursor = new Cursor(StandardCursorType.Hand) };
        // Opens the Servers tab, as its sidebar tab does.
        browse.PointerPressed += (_, _) => Show("servers");
        DockPanel.SetDock(browse, Dock.Right);
        liveHead.Children.Add(browse);
        liveHead.Children.Add(new TextBlock { Text = "Servers", FontSize = 16, FontWeight = FontWeight.SemiBold });
        liveBox.Children.Add(liveHead);
        var liveList = new StackPanel { Spacing = 8 };
        liveList.Children.Add(P("Looking for servers…", 13));
        liveBox.Children.Add(liveList);
        news.Children.Add(Glass(liveBox, 18));

        // Refresh runs on a pool thread and the rows are rebuilt on the UI thread. The card shows
        // "Looking for servers…" until the refresh finishes; if another tab has been opened by
        // then, the rows go into controls that are no longer shown.
        _ = Task.Run(async () => { var list = await Servers.Refresh(); await Dispatcher.UIThread.InvokeAsync(() =>
        {
            liveList.Children.Clear();
            // At most four answering servers, most players first; with seven online servers, the
            // four with the most players are shown.
            var live = list.Where(x => x.Online).OrderByDescending(x => x.Players).Take(4).ToList();
            // When no server answers, the placeholder is replaced by a hint to host one.
            if (live.Count == 0) { liveList.Children.Add(P("No servers are open right now. Host your own from Host.", 13)); return; }
            // Each row shares the launch status line, so joining from a row reports progress under
            // PLAY.
            foreach (var e in live) liveList.Children.Add(MiniServer(e, status));
        }); });

        var appBox = new StackPanel { Spacing = 6 };
        // Version line for the launcher itself.
        appBox.Children.Add(new TextBlock { Text = "Draredex " + Updater.LauncherVersion, FontSize = 14, FontWeight = FontWeight.SemiBold });
        var updText = new TextBlock { FontSize = 12.5, Foreground = Look.B(Look.Muted), TextWrapping = TextWrapping.Wrap };
        var restart = Secondary("Restart to update", 34);
        restart.HorizontalAlignment = HorizontalAlignment.Left;
        restart.Click += (_, _) => Updater.Restart();
        // Reads the updater's state on every call. An empty status shows the default line, and the
        // restart button appears only once an update is ready.
        void sync()
        {
            updText.Text = Updater.Status.Length > 0 ? Updater.Status : "This computer's own copy of the game.";
            restart.IsVisible = Updater.RestartReady;
        }
        appBox.Children.Add(updText);
        appBox.Children.Add(restart);
        sync();
        // Stays subscribed only while this page is shown; Show clears UpdateChanged on the next
        // switch.
        UpdateChanged += sync;
        news.Children.Add(Glass(appBox, 18));

        Grid.SetColumn(news, 1);
        grid.Children.Add(news);

        return grid;
    }

    /// <summary>One server in a list: a calm row with a faint hover, not a card-in-a-card.</summary>
    Control MiniServer(ServerEntry e, TextBlock status)
    {
        // Name on the left, player count in an Auto column on the right; the whole row shows a
        // hand cursor.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        g.Cursor = new Cursor(StandardCursorType.Hand);
        var left = new StackPanel { Spacing = 2 };
        left.Children.Add(new TextBlock { Text = e.Name, FontSize = 13.5, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // The subtitle is the map followed by the ping, or the address when the ping is negative;
        // map "Box" with ping 42 reads "Box · 42 ms".
        left.Children.Add(new TextBlock { Text = (e.Map.Length > 0 ? e.Map + "  ·  " : "") + (e.PingMs >= 0 ? e.PingMs + " ms" : e.Address), FontSize = 11.5, Foreground = Look.B(Look.Faint) });
        g.Children.Add(left);
        // The badge reads "players/max", or only the players when the maximum is 0 or less; 12
        // players of 40 reads "12/40".
        var count = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3), VerticalAlignment = VerticalAlignment.Center,
            Background = Look.B(Color.Parse("#263DDC97")),
            Child = new TextBlock { Text = e.Max > 0 ? $"{e.Players}/{e.Max}" : e.Players.ToString(), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Look.B(Look.Ok) },
        };
        Grid.SetColumn(count, 1);
        g.Children.Add(count);
        var row = new Border
        {
            Child = g, Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(10),
            Background = Look.B(Color.Parse("#0DFFFFFF")),
        };
        row.PointerEntered += (_, _) => row.Background = Look.B(Color.Parse("#1FFFFFFF"));
        row.PointerExited += (_, _) => row.Background = Look.B(Color.Parse("#0DFFFFFF"));
        // A press remembers the address as Last before joining, so the Play page preselects it
        // next time.
        row.PointerPressed += async (_, _) =>
        {
            Settings.Current.Last = e.Address;
            Settings.Current.Save();
            await JoinAddress(e.Address, status);
        };
        ToolTip.SetTip(row, "Join " + e.Name);
        return row;
    }

    public async Task JoinAddress(string address, TextBlock? status = null)
    {
        // Every message is also logged with the address, including the empty message that clears
        // the status line.
        void say(string s) { if (status != null) status.Text = s; Log.Info($"join {address}: {s}"); }
        // Shown at once, because the query and connect that follow are awaited.
        say("Connecting to " + address + "…");
        // The server is checked for an answer before the game connection is opened, so
        // "unreachable" and "not a Draredex server" get different messages.
        var info = await Servers.Query(address);
        // Any query that finds the server offline ends the join here, before a game connection is
        // attempted.
        if (!info.Online) { say("Couldn't reach " + address + "."); return; }
        // The address answered the query, so a null connection is reported below as a server of
        // the wrong kind rather than as unreachable.
        var ws = await Servers.ConnectAddress(address);
        if (ws == null) { say(address + " isn't a Draredex server."); return; }
        // Clears the status line before the game takes over the window.
        say("");
        // Passes the connection and the name from the query to the game.
        await Game.Play(ws, info.Name);
    }

    Control ServersPage()
    {
        // Caps the column at 1040 wide and keeps it left-aligned on wide windows.
        var stack = new StackPanel { Spacing = 22, MaxWidth = 1040, HorizontalAlignment = HorizontalAlignment.Left };
        var intro = new StackPanel { Spacing = 8 };
        intro.Children.Add(Kicker("Play with a crew"));
        intro.Children.Add(H("Servers"));
        intro.Children.Add(P("Servers open to everyone, and the ones you've saved. Join any other by its address."));
        stack.Children.Add(intro);

        // Join by address.
        var addBox = new StackPanel { Spacing = 8 };
        addBox.Children.Add(Label("Join by address"));
        // Starts hidden; the handler below shows it only while it has text.
        var msg = new TextBlock { FontSize = 13, Foreground = Look.B(Look.Muted), IsVisible = false };
        // Any text makes the message visible and an empty text hides it, so JoinAddress clearing
        // the status also hides the line.
        msg.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) msg.IsVisible = !string.IsNullOrEmpty(msg.Text); };
        var addr = Field("Server address, e.g. play.example.org:1212 or 192.168.1.20");
        var join = Primary("Join", 42, 15);
        var save = Secondary("Save", 42);
        // The address field takes the star column and both buttons size to their content.
        var addRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 10 };
        addRow.Children.Add(addr);
        Grid.SetColumn(join, 1); addRow.Children.Add(join);
        Grid.SetColumn(save, 2); addRow.Children.Add(save);
        addBox.Children.Add(addRow);
        addBox.Children.Add(msg);
        stack.Children.Add(Glass(addBox, 18));

        // The list, with a search box.
        var list = new StackPanel { Spacing = 8 };
        // A narrow 34-high search field that sits in the list's header.
        var search = Field("Search", "", 240); search.Height = 34; search.Margin = new Thickness(0, 0, 10, 0);

        // Join and Enter both ignore blank input and pass the trimmed address; progress appears in
        // msg.
        join.Click += async (_, _) => { if ((addr.Text ?? "").Trim().Length > 0) await JoinAddress(addr.Text!.Trim(), msg); };
        addr.KeyDown += async (_, e) => { if (e.Key == Avalonia.Input.Key.Enter && (addr.Text ?? "").Trim().Length > 0) await JoinAddress(addr.Text!.Trim(), msg); };
        // Save queries the address first. It stores the server's name if it answers and an empty
        // name otherwise, reports which case happened, then reloads the list without waiting for
        // the reload.
        save.Click += async (_, _) =>
        {
            string a = (addr.Text ?? "").Trim();
            if (a.Length == 0) return;
            var e = await Servers.Query(a);
            Servers.Save(a, e.Online ? e.Name : "");
            msg.Text = e.Online ? "Saved " + e.Name + "." : "Saved " + a + " (it isn't answering right now).";
            _ = Reload();
        };

        var refresh = Secondary("Refresh", 34);
        var head = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(refresh, Dock.Right);
        head.Children.Add(refresh);
        DockPanel.SetDock(search, Dock.Right);
        head.Children.Add(search);
        head.Children.Add(new TextBlock { Text = "Server list", FontSize = 17, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(head);
        stack.Children.Add(list);

        // The last result of Servers.Refresh. draw filters it without a network call, and Reload
        // replaces it.
        var all = new List<ServerEntry>();

        // Case-insensitive substring match on name or address; an empty query keeps every entry.
        // Online servers come first, because true sorts above false in descending order, then
        // servers with more players.
        void draw()
        {
            list.Children.Clear();
            string q = (search.Text ?? "").Trim();
            var shown = all.Where(e => q.Length == 0 || e.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || e.Address.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.Online).ThenByDescending(e => e.Players).ToList();
            // The empty message tells apart "nothing found at all" from "nothing matches the
            // search".
            if (shown.Count == 0)
            {
                list.Children.Add(Glass(P(all.Count == 0 ? "No servers are open right now. Host your own from Host, or join one by its address." : "No server matches.", 14), 18));
                return;
            }
            // Each row gets a callback that reloads the list, so its Save or Forget button
            // refreshes the view.
            foreach (var e in shown) list.Children.Add(ServerRow(e, msg, () => _ = Reload()));
        }

        // Shows a placeholder, awaits a fresh list, then redraws with the current search text.
        async Task Reload()
        {
            list.Children.Clear();
            list.Children.Add(Glass(P("Looking for servers…", 14), 18));
            all = await Servers.Refresh();
            draw();
        }
        // Typing re-filters the list already loaded; only Refresh and the first load query the
        // network.
        search.TextChanged += (_, _) => draw();
        refresh.Click += (_, _) => _ = Reload();
        // The first load starts as the page is built; its task is not awaited.
        _ = Reload();

        return Page(stack);
    }

    Control ServerRow(ServerEntry e, TextBlock msg, Action reload)
    {
        // Five columns: status dot, name and details, player count, Save or Forget, and Join.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"), ColumnSpacing = 16 };
        var dot = new Ellipse { Width = 10, Height = 10, Fill = Look.B(e.Online ? Look.Ok : Look.Faint), VerticalAlignment = VerticalAlignment.Center };
        g.Children.Add(dot);
        var info = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = e.Name, FontSize = 16, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // Details joined with a dot: the address, then the map if the server is online or "not
        // answering" if not, then the listed and saved marks; "host:1212 · Box · saved" is one
        // result.
        var sub = new List<string> { e.Address };
        if (e.Online) { if (e.Map.Length > 0) sub.Add(e.Map); } else sub.Add("not answering");
        if (e.Listed) sub.Add("open to everyone");
        if (e.Saved) sub.Add("saved");
        info.Children.Add(new TextBlock { Text = string.Join("  ·  ", sub), FontSize = 12.5, Foreground = Look.B(Look.Faint), TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(info, 1); g.Children.Add(info);
        var count = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        // A dash for an offline server; otherwise "players/max", or only the players when no
        // maximum is known.
        count.Children.Add(new TextBlock { Text = e.Online ? (e.Max > 0 ? $"{e.Players}/{e.Max}" : $"{e.Players}") : "–", FontSize = 15, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Right });
        // The ping appears only for an online server with a known ping; otherwise the caption is
        // "players".
        count.Children.Add(new TextBlock { Text = e.Online && e.PingMs >= 0 ? e.PingMs + " ms" : "players", FontSize = 11.5, Foreground = Look.B(Look.Faint), HorizontalAlignment = HorizontalAlignment.Right });
        Grid.SetColumn(count, 2); g.Children.Add(count);
        // The label follows the saved state; a click toggles it and reloads the list so the row is
        // rebuilt with the new state.
        var forget = Secondary(e.Saved ? "Forget" : "Save", 36);
        forget.Click += (_, _) => { if (e.Saved) Servers.Forget(e.Address); else Servers.Save(e.Address, e.Name); reload(); };
        Grid.SetColumn(forget, 3); g.Children.Add(forget);
        var join = Primary("Join", 36, 14);
        // Join is disabled and dimmed for servers that don't answer.
        join.IsEnabled = e.Online;
        join.Opacity = e.Online ? 1 : 0.4;
        join.Click += async (_, _) =>
        {
            Settings.Current.Last = e.Address;
            Settings.Current.Save();
            await JoinAddress(e.Address, msg);
        };
        Grid.SetColumn(join, 4); g.Children.Add(join);
        return Glass(g, 16);
    }

    // ---- Host -------------------------------------------------------------

    Control HostPage()
    {
        // Runs first, because the fields below read the hostname, port and map from the config,
        // and the checkbox reads the config file directly.
        DedicatedServer.EnsureConfig();
        var stack = new StackPanel { Spacing = 22, MaxWidth = 1040, HorizontalAlignment = HorizontalAlignment.Left };
        var intro = new StackPanel { Spacing = 8 };
        intro.Children.Add(Kicker("Your own station"));
        intro.Children.Add(H("Host a server"));
        intro.Children.Add(P("Run Draredex's dedicated server on this computer. Friends join with this computer's address; open it to everyone to let anyone find it."));
        stack.Children.Add(intro);

        var info = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 18 };

        // Settings.
        var name = Field("Server name", DedicatedServer.Hostname());
        var port = Field("Port", DedicatedServer.Port().ToString(), 110);
        // The checkbox starts checked when the config file's text contains that exact setting
        // string.
        var listIt = new CheckBox { Content = "Open to everyone (listed on station-hub.example)", FontSize = 14, Foreground = Look.B(Look.Text), IsChecked = File.ReadAllText(DedicatedServer.ConfigPath).Contains("advertise = true") };
        var controls = new StackPanel { Spacing = 12 };
        var nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
        nameRow.Children.Add(name);
        Grid.SetColumn(port, 1); nameRow.Children.Add(port);
        // Which station to serve: rotation, or any one station.
        var hostStations = Game.Stations();
        var mapPick = new ComboBox { Height = 42, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(10), BorderBrush = Look.B(Look.Edge), Background = Look.B(Color.Parse("#99070A14")), Foreground = Look.B(Look.Text), Padding = new Thickness(14, 0) };
        mapPick.Items.Add("Rotation (a different station each round)");
        foreach (var (_, display) in hostStations) mapPick.Items.Add(display);
        // A missing map defaults to MetaStation; the name is lower-cased before it is compared.
        string curMap = (DedicatedServer.Map() ?? "MetaStation").ToLowerInvariant();
        // Index 0 is rotation, and station i of hostStations sits at index i + 1. A map name that
        // matches no file gives -1, which becomes 0 and selects index 1, the first station.
        mapPick.SelectedIndex = curMap == "rotation" ? 0 : Math.Max(0, hostStations.FindIndex(x => x.file == curMap)) + 1;

        controls.Children.Add(Label("Name and port"));
        controls.Children.Add(nameRow);
        controls.Children.Add(Label("Station"));
        controls.Children.Add(mapPick);
        controls.Children.Add(listIt);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 8, 0, 0) };
        var start = Primary("Start server", 44, 15);
        var stop = Secondary("Stop", 44);
        var join = Secondary("Join", 44);
        buttons.Children.Add(start); buttons.Children.Add(stop); buttons.Children.Add(join);
        controls.Children.Add(buttons);
        var editRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        var edit = new TextBlock { Text = "Edit server_config.toml", FontSize = 13, Foreground = Look.B(Look.PlasmaGlow), Cursor = new Cursor(StandardCursorType.Hand) };
        var folder = new TextBlock { Text = "Open its folder", FontSize = 13, Foreground = Look.B(Look.PlasmaGlow), Cursor = new Cursor(StandardCursorType.Hand) };
        editRow.Children.Add(edit); editRow.Children.Add(folder);
        controls.Children.Add(editRow);

        // Status.
        var state = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold };
        var addrs = new SelectableTextBlock { FontFamily = Look.Mono, FontSize = 13.5, Foreground = Look.B(Look.Text), TextWrapping = TextWrapping.Wrap, LineHeight = 22 };
        var status = new StackPanel { Spacing = 8 };
        status.Children.Add(Label("Status"));
        status.Children.Add(state);
        status.Children.Add(addrs);
        Grid.SetColumn(status, 1);

        // The server's own output.
        var output = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, FontFamily = Look.Mono, FontSize = 11.5, Height = 200, TextWrapping = TextWrapping.NoWrap,
            Background = Look.B(Color.Parse("#E6050710")), Foreground = Look.B(Color.Parse("#B9C2D6")), BorderBrush = Look.B(Look.Edge), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14),
        };

        // Writes the form into the config before a start. Double quotes in the name become
        // apostrophes so the value stays one quoted string. The port is written only for 1 to
        // 65535, otherwise the stored port stays. The map uses the same index shift as the picker.
        void record()
        {
            DedicatedServer.Set("game", "hostname", "\"" + (name.Text ?? "").Replace("\"", "'").Trim() + "\"");
            if (int.TryParse(port.Text, out int n) && n > 0 && n < 65536) DedicatedServer.Set("net", "port", n.ToString());
            DedicatedServer.Set("hub", "advertise", listIt.IsChecked == true ? "true" : "false");
            DedicatedServer.Set("game", "map", "\"" + (mapPick.SelectedIndex <= 0 ? "rotation" : hostStations[mapPick.SelectedIndex - 1].file) + "\"");
        }
        // Re-reads the running state and the server's output on every call. The form is locked
        // while the server runs, the caret moves to the end so the latest output is in view, and
        // the output box is hidden while it is empty.
        void sync()
        {
            bool running = DedicatedServer.Running;
            state.Text = running ? "Running. Players join at:" : "Stopped.";
            state.Foreground = Look.B(running ? Look.Ok : Look.Muted);
            addrs.Text = running ? string.Join("\n", DedicatedServer.Addresses()) : "Start the server to see the addresses players join by.";
            addrs.FontFamily = running ? Look.Mono : Look.Font;
            start.IsEnabled = !running; start.Opacity = running ? 0.4 : 1;
            stop.IsEnabled = running;
            join.IsEnabled = running;
            name.IsEnabled = !running; port.IsEnabled = !running; listIt.IsEnabled = !running; mapPick.IsEnabled = !running;
            output.Text = DedicatedServer.Output();
            output.CaretIndex = output.Text?.Length ?? 0;
            output.IsVisible = output.Text!.Length > 0;
        }

        // record runs before Start, so the server reads the form's current values from the config.
        start.Click += (_, _) =>
        {
            record();
            string? error = DedicatedServer.Start();
            if (error != null) state.Text = error;
            sync();
        };
        stop.Click += (_, _) => { DedicatedServer.Stop(); sync(); };
        // Joins the local server on the port from the config, reporting progress in the state
        // line.
        join.Click += async (_, _) => await JoinAddress("localhost:" + DedicatedServer.Port(), state);
        edit.PointerPressed += (_, _) => Paths.Open(DedicatedServer.ConfigPath);
        folder.PointerPressed += (_, _) => Paths.Open(Paths.Server);

        // Changed may fire off the UI thread, so sync is posted to the dispatcher. The handler is
        // removed when the page leaves the visual tree, which happens when Show replaces it.
        Action changed = () => Dispatcher.UIThread.Post(sync);
        DedicatedServer.Changed += changed;
        stack.DetachedFromVisualTree += (_, _) => DedicatedServer.Changed -= changed;
        sync();

        // The smoke test starts the server from here.
        _hostStart = () => start.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        // Settings card on the left and status card on the right, with the output box below them.
        info.Children.Add(Glass(controls, 20));
        var statusCard = Glass(status, 20);
        Grid.SetColumn(statusCard, 1);
        info.Children.Add(statusCard);
        stack.Children.Add(info);
        stack.Children.Add(output);
        return Page(stack);
    }

    // ---- Settings ---------------------------------------------------------

    Control SettingsPage()
    {
        // A narrower column than the other pages, capped at 760.
        var stack = new StackPanel { Spacing = 22, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        var intro = new StackPanel { Spacing = 8 };
        intro.Children.Add(Kicker("Settings"));
        intro.Children.Add(H("You and the game"));
        stack.Children.Add(intro);

        var nameBox = Field("Your name in the game", Settings.Current.Name);
        // Every keystroke trims the name, saves it and refreshes the sidebar letter.
        nameBox.TextChanged += (_, _) =>
        {
            Settings.Current.Name = (nameBox.Text ?? "").Trim();
            Settings.Current.Save();
            UpdateWho();
        };
        var who = new StackPanel { Spacing = 8 };
        who.Children.Add(Label("Name"));
        who.Children.Add(nameBox);
        var view = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        view.Children.Add(Label("Opens in"));
        // The same switch as on the Play page; both read and write Settings.Current.View.
        view.Children.Add(ViewSwitch());
        who.Children.Add(view);
        who.Children.Add(P("2D and 3D are the same game: press F8 in a round to switch.", 13));
        stack.Children.Add(Glass(who, 20));

        var appBox = new StackPanel { Spacing = 8 };
        appBox.Children.Add(Label("This copy of Draredex"));
        var lines = new TextBlock { FontSize = 14, Foreground = Look.B(Look.Text), TextWrapping = TextWrapping.Wrap, LineHeight = 22 };
        appBox.Children.Add(lines);
        appBox.Children.Add(P("Draredex plays its own copy of the game, on this computer. When a new version is out, it downloads it and asks you to restart.", 13));
        var folder = Secondary("Open Draredex's folder", 40);
        folder.HorizontalAlignment = HorizontalAlignment.Left;
        folder.Click += (_, _) => Paths.Open(Paths.Data);
        appBox.Children.Add(folder);
        stack.Children.Add(Glass(appBox, 20));

        // Version and updater status; an empty status reads "Up to date.".
        void sync()
        {
            lines.Text = "Draredex " + Updater.LauncherVersion + "\n" + (Updater.Status.Length > 0 ? Updater.Status : "Up to date.");
        }
        sync();
        // Cleared by Show when another tab opens, like the Play page's handler.
        UpdateChanged += sync;

        var site = new TextBlock { Text = "station-hub.example", FontSize = 13, Foreground = Look.B(Look.PlasmaGlow), Cursor = new Cursor(StandardCursorType.Hand) };
        // Opens the site through Paths.Open, the same call used for files and folders.
        site.PointerPressed += (_, _) => Paths.Open("https://station-hub.example/");
        stack.Children.Add(site);

        return Page(stack);
    }

    // ---- playing ----------------------------------------------------------

    /// <summary>Put the rendered view in the window and keyboard focus in it.</summary>
    public void ShowGame(Control view)
    {
        // A dark border sits behind the game view, and the whole window content is replaced; the
        // launcher grid stays in _launcher.
        var holder = new Border { Background = Look.B(Look.Void), Child = view };
        Content = holder;
        // Moves keyboard focus into the view so key presses reach the game.
        view.Focus();
    }

    public void ShowLauncher()
    {
        // Puts the grid back and rebuilds the last tab through Show, so its data is current again.
        Content = _launcher;
        Show(_tab);
    }

    /// <summary>On startup: start the updater, then handle a snapshot run, a smoke test, or a server address on the command line.</summary>
    async void Startup()
    {
        // The updater starts before any mode is handled, snapshots included.
        Updater.Start();
        // A snapshot run writes every view to a folder, then quits.
        if (Environment.GetEnvironmentVariable("DRAREDEX_SNAPSHOT") is { Length: > 0 } shotDir)
        {
            // Created if missing, so the PNG saves below have somewhere to go.
            Directory.CreateDirectory(shotDir);
            foreach (string v in new[] { "play", "servers", "host", "settings" })
            {
                Show(v);
                // The Play and Servers pages wait longer, giving their server lists time to load
                // before the capture.
                await Task.Delay(v is "servers" or "play" ? 4000 : 1200);
                // The bitmap is twice the window size at 192 DPI, twice the usual 96, so 1240 by
                // 760 becomes 2480 by 1520.
                var bmp = new RenderTargetBitmap(new PixelSize((int)Bounds.Width * 2, (int)Bounds.Height * 2), new Vector(192, 192));
                try { bmp.Render(this); bmp.Save(System.IO.Path.Combine(shotDir, v + ".png")); }
                finally { bmp.Dispose(); }
            }
            // Exits after all four captures, so the smoke and argument modes never run in a
            // snapshot run.
            Environment.Exit(0);
        }
        // Arguments starting with "-" are treated as options and skipped.
        var args = Environment.GetCommandLineArgs().Skip(1).Where(a => !a.StartsWith("-")).ToList();
        if (Environment.GetEnvironmentVariable("DRAREDEX_SMOKE_HOST") == "1")
        {
            // Real-window smoke test: start the hosted server from the Host page, wait for it, join it.
            Show("host");
            // Show("host") has just built the Host page, which sets _hostStart, so the Start
            // button is clicked as if by hand.
            _hostStart?.Invoke();
            // Waits up to eight minutes for the server, then joins it with no status line. If the
            // server never becomes ready, the run logs a warning and exits with code 1.
            if (await DedicatedServer.WaitReady(TimeSpan.FromMinutes(8))) await JoinAddress("localhost:" + DedicatedServer.Port());
            else { Log.Warn("SMOKE HOST FAILED: the server did not start"); Environment.Exit(1); }
        }
        else if (Environment.GetEnvironmentVariable("DRAREDEX_SMOKE_OFFLINE") == "1")
        {
            // Starts a single-player round, as PLAY does with nothing selected.
            await Game.Play();       // single-player, no server
        }
        else if (args.Count > 0)
        {
            // Only the first address is used; any further addresses are ignored.
            await JoinAddress(args[0]);   // the first argument that isn't an option is a server address
        }
    }
}
