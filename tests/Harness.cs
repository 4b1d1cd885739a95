using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary folder (its path holds a space) with a release of the game-client stand-in and two
/// data files, a client folder, local app data for the launcher, and the update-server stand-in.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ntobr " + Guid.NewGuid().ToString("N"));
    public string Release { get { return Path.Combine(Root, "release"); } }
    public string Client { get { return Path.Combine(Root, "client"); } }
    public string Data { get { return Path.Combine(Root, "data"); } }
    public string Url;
    private Process server;

    public Sandbox() {
        Directory.CreateDirectory(Path.Combine(Release, "data"));
        File.Copy(Path.Combine(Bin, "BloodlineReborn.exe"), Path.Combine(Release, "BloodlineReborn.exe"));
        File.WriteAllText(Path.Combine(Release, "data", "map.txt"), "mapa 1");
        File.WriteAllBytes(Path.Combine(Release, "data", "sounds.pak"), new byte[300000]);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Point(FreePort());
    }

    public string Installed(string path) { return Path.Combine(Client, path); }

    public static int FreePort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Points NTOBR_UPDATE_URL, here and in the launchers started later, at a port.</summary>
    public void Point(int port) {
        Url = "http://127.0.0.1:" + port + "/";
        Environment.SetEnvironmentVariable("NTOBR_UPDATE_URL", Url);
    }

    /// <summary>Starts (or restarts) the update-server stand-in on the release as it is now.</summary>
    public void Serve(string version, int port = 0) {
        Stop();
        Point(port == 0 ? FreePort() : port);
        var info = new ProcessStartInfo("mono", Args(Path.Combine(Bin, "UpdateServer.exe"), Release, version, new Uri(Url).Port.ToString())) {
            UseShellExecute = false, RedirectStandardOutput = true };
        server = Process.Start(info);
        Assert.StartsWith("LISTENING", server.StandardOutput.ReadLine());
    }

    public void Stop() {
        if (server != null && !server.HasExited) { server.Kill(); server.WaitForExit(); }
    }

    private static string Args(params string[] args) {
        return string.Join(" ", args.Select(a => "\"" + a + "\""));
    }

    /// <summary>Runs a launcher executable under Mono to its end, the runner it hands off to included.</summary>
    public Tuple<int, string, string> Run(string exe, params string[] args) {
        var info = new ProcessStartInfo("mono", Args(new[] { exe }.Concat(args).ToArray())) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = Process.Start(info)) {
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return Tuple.Create(process.ExitCode, output, error.Result);
        }
    }

    public Tuple<int, string, string> Launcher(params string[] args) {
        return Run(Path.Combine(Bin, "BloodlineRebornLauncher.exe"), args);
    }

    public string Log {
        get { return File.ReadAllText(Path.Combine(Data, "ALBETIA Games", "Bloodline Reborn", "logs", "launcher.log")); }
    }

    /// <summary>What the game-client stand-in wrote, once it has written as many lines as asked.</summary>
    public string[] ClientStarts(int count) {
        string file = Path.Combine(Client, "client-started.log");
        Harness.Until(() => File.Exists(file) && File.ReadAllLines(file).Length >= count);
        return File.ReadAllLines(file);
    }

    public void Dispose() {
        Stop();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

internal static class Harness
{
    public static void Until(Func<bool> condition) {
        for (var clock = Stopwatch.StartNew(); !condition(); Thread.Sleep(50))
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "timed out");
    }
}

/// <summary>
/// Runs Program.Main with the given arguments, as the launcher starts, and reaches the LauncherForm
/// that it opens. Every window runs on one STA thread: Mono's Windows Forms posts the awaits of
/// every form to the thread that ran the first one.
/// </summary>
internal sealed class Window : IDisposable
{
    private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
    public LauncherForm Form;
    private readonly ManualResetEventSlim ended = new ManualResetEventSlim();

    static Window() {
        var thread = new Thread(() => { foreach (Action work in Queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public Window(params string[] args) {
        MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        Queue.Add(() => { main.Invoke(null, new object[] { args }); ended.Set(); });
        Harness.Until(() => (Form = Application.OpenForms.OfType<LauncherForm>().FirstOrDefault()) != null && Form.IsHandleCreated);
    }

    public T Field<T>(string name) {
        return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    }

    public T Ui<T>(Func<T> read) {
        return (T)Form.Invoke(read);
    }

    public void Click(string button) {
        Ui(() => { Field<Button>(button).PerformClick(); return 0; });
    }

    /// <summary>Waits until the retry button, the headline, the status or the play button show the state asked.</summary>
    public void Until(Func<Window, bool> condition) {
        Harness.Until(() => Ui(() => condition(this)));
    }

    public string Text(string label) { return Field<Control>(label).Text; }

    public bool Closed { get { return ended.IsSet; } }

    public void Dispose() {
        if (!Closed) { Ui(() => { Form.Close(); return 0; }); ended.Wait(); }
    }
}
