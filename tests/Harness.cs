using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary folder (its path holds a space) with a release of a client and two data files, a client folder, local app data for the launcher, and the update-server stand-in.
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
        File.WriteAllText(Path.Combine(Release, "BloodlineReborn.exe"), "cliente");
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
