/*
 * Shared fixture for every test class. The module initializer sets environment variables before
 * any test runs, and Avalonia runs headless through BuildAvaloniaApp. Tests run one at a time
 * because they share Settings.Current, files and Hub pages. The helpers find, type into and click
 * controls by placeholder or label.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Draredex.Launcher;

[assembly: AvaloniaTestApplication(typeof(Draredex.Tests.Setup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Draredex.Tests;

/// <summary>
/// Points the launcher at a scratch data folder and at Hub, a loopback HTTP server standing in for
/// the server list, the download site and the servers the tests ask, before any of its classes load.
/// </summary>
public static class Setup
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [ModuleInitializer]
    internal static void Init()
    {
        // Each run gets a fresh temp folder as XDG_DATA_HOME, so settings and server config start
        // empty.
        var data = Directory.CreateTempSubdirectory("draredex-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("DRAREDEX_SITE", Hub.Root);
        Environment.SetEnvironmentVariable("DRAREDEX_SERVER_LIST", Hub.Root + "list");
        Environment.SetEnvironmentVariable("DRAREDEX_NO_UPDATE", "1");
    }

    public static int FreePort()
    {
        // Binding port 0 makes the OS choose an unused port, which is read back and released for
        // the caller.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// First throws when nothing matches, so a missing control fails the test at once.
    /// </summary>
    public static T Find<T>(Control root, Func<T, bool> which) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(which);

    public static bool Shows(Control root, string text) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text);

    /// <summary>Sets a field's text and lets its TextChanged handlers run.</summary>
    public static void Type(TextBox box, string text)
    {
        box.Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Raises the routed Click event directly, so handlers run without any pointer input.
    /// </summary>
    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static Button Button(Control root, string label) => Find<Button>(root, b => b.Content as string == label);

    /// <summary>
    /// Polls every 50 ms; done is checked before the deadline, so it throws TimeoutException only
    /// once done is still false after the given seconds.
    /// </summary>
    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(50))
            if (DateTime.UtcNow > end) throw new TimeoutException();
    }
}

/// <summary>Answers GET path with Pages[path] (query ignored), anything else with 404, on 127.0.0.1 and 127.0.0.2.</summary>
public static class Hub
{
    /// <summary>
    /// Static field initializers run before the static constructor, so the listener below binds
    /// this port.
    /// </summary>
    public static readonly int Port = Setup.FreePort();
    public static readonly string Root = $"http://127.0.0.1:{Port}/";
    public static readonly Dictionary<string, byte[]> Pages = new();

    static Hub()
    {
        var l = new HttpListener();
        l.Prefixes.Add(Root);
        // The second prefix serves the same pages on another loopback address, which the
        // ConnectAddress test uses.
        l.Prefixes.Add($"http://127.0.0.2:{Port}/");
        l.Start();
        // The background loop takes one request at a time and answers and closes it before taking
        // the next.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await l.GetContextAsync();
                byte[]? body;
                // Tests write Pages from their own threads while this loop reads it, hence the
                // lock.
                lock (Pages) Pages.TryGetValue(c.Request.Url!.AbsolutePath, out body);
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) await c.Response.OutputStream.WriteAsync(body);
                c.Response.Close();
            }
        });
    }

    public static string Address(string path) => $"127.0.0.1:{Port}/{path}";

    public static void Serve(string path, string text) => Serve(path, Encoding.UTF8.GetBytes(text));

    public static void Serve(string path, byte[] body) { lock (Pages) Pages[path] = body; }
}
