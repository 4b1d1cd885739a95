/*
 * Runs the launcher executable as a separate Mono process against a local update server that signs
 * a fresh release from the sandbox folder, and asserts on the exit code (Item1), standard output
 * (Item2) and standard error (Item3) that Sandbox.Run returns. Each test gets its own Sandbox, and
 * Dispose kills the server and deletes the folder. The tests cover version checks, installs that
 * skip files whose hash already matches, refusal of a bad signature or a corrupted file, launching
 * with the remembered renderer, hand-off to a hash-named runner copy, choice of client folder, and
 * option errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

public class ConsoleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with an empty client folder
    /// and a new free port.
    /// </summary>
    private readonly Sandbox box = new Sandbox();

    public void Dispose() { box.Dispose(); }

    [Fact]
    public void CheckPrintsTheOfferedVersion() {
        box.Serve("1.4.0");
        // The client folder does not exist yet, so there is no installed.json and CheckAvailable
        // reports an update.
        var result = box.Launcher("--check", "--dir", box.Client);
        Assert.Equal(0, result.Item1);
        Assert.Equal("UPDATE_AVAILABLE version=1.4.0", result.Item2.Trim());
    }

    [Fact]
    public void UpdateOnlyInstallsTheReleaseThenChecksCurrent() {
        box.Serve("1.4.0");
        var result = box.Launcher("--update-only", "--dir", box.Client);
        Assert.Equal(0, result.Item1);
        Assert.Equal("UPDATE_DONE version=1.4.0", result.Item2.Trim());
        foreach (string file in new[] { "BloodlineReborn.exe", "data/map.txt", "data/sounds.pak" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(box.Release, file)), File.ReadAllBytes(box.Installed(file)));
        // Release accepts only 64-byte Ed25519 signatures, so the saved copy must be the full
        // signature.
        Assert.Equal(64, new FileInfo(box.Installed("release.manifest.sig")).Length);
        Assert.StartsWith("NTO-PLAYER-MANIFEST-1\nversion 1.4.0\n", File.ReadAllText(box.Installed("release.manifest")));
        // The whole JSON text is compared, so the key order (version, then renderer) and the
        // renderer "dx" used when no --renderer is given are both fixed here.
        Assert.Equal("{\"version\":\"1.4.0\",\"renderer\":\"dx\"}", File.ReadAllText(box.Installed(".ntobr-update/installed.json")));
        Assert.Equal("UPDATE_CURRENT version=1.4.0", box.Launcher("--check", "--dir", box.Client).Item2.Trim());
    }

    [Fact]
    public void UpdateFetchesOnlyTheFilesWhoseHashDiffers() {
        box.Serve("1.4.0");
        box.Launcher("--update-only", "--dir", box.Client);
        // All installed files are backdated to one known time, so any file the second update
        // rewrites shows a different write time.
        var old = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        foreach (string file in new[] { "BloodlineReborn.exe", "data/map.txt", "data/sounds.pak" })
            File.SetLastWriteTimeUtc(box.Installed(file), old);
        File.WriteAllText(Path.Combine(box.Release, "data", "map.txt"), "mapa 2");
        // Restarting the server rehashes the folder, so only the map.txt entry gets a new hash in
        // the 1.5.0 manifest.
        box.Serve("1.5.0");
        Assert.Equal("UPDATE_AVAILABLE version=1.5.0", box.Launcher("--check", "--dir", box.Client).Item2.Trim());
        Assert.Equal(0, box.Launcher("--update-only", "--dir", box.Client).Item1);
        Assert.Equal("mapa 2", File.ReadAllText(box.Installed("data/map.txt")));
        Assert.NotEqual(old, File.GetLastWriteTimeUtc(box.Installed("data/map.txt")));
        // Run calls Download only when the hash differs, so untouched files keep the backdated
        // time.
        Assert.Equal(old, File.GetLastWriteTimeUtc(box.Installed("BloodlineReborn.exe")));
        Assert.Equal(old, File.GetLastWriteTimeUtc(box.Installed("data/sounds.pak")));
    }

    [Fact]
    public void UpdateRefusesAReleaseThatDoesNotMatchItsSignatureOrManifest() {
        box.Serve("1.4.0");
        // A manifest changed after it was signed, offered from a folder.
        string tampered = Path.Combine(box.Root, "tampered");
        Directory.CreateDirectory(tampered);
        using (var web = new WebClient()) {
            string manifest = Encoding.UTF8.GetString(web.DownloadData(box.Url + "release.manifest"));
            // Changing the version text after signing makes the copied signature fail to verify.
            File.WriteAllText(Path.Combine(tampered, "release.manifest"), manifest.Replace("1.4.0", "1.4.1"));
            web.DownloadFile(box.Url + "release.manifest.sig", Path.Combine(tampered, "release.manifest.sig"));
        }
        string served = box.Url;
        // AbsoluteUri turns the folder path into a file URI, and WebClient reads release.manifest
        // from it; the launcher process inherits this variable.
        Environment.SetEnvironmentVariable("NTOBR_UPDATE_URL", new Uri(tampered + "/").AbsoluteUri);
        var result = box.Launcher("--update-only", "--dir", box.Client);
        Assert.Equal(1, result.Item1);
        Assert.Equal("Assinatura do manifesto invalida.", result.Item3.Trim());
        // The signature is checked before any file is fetched, so nothing creates the client
        // folder.
        Assert.False(Directory.Exists(box.Client));

        // A served file that no longer matches the signed manifest.
        Environment.SetEnvironmentVariable("NTOBR_UPDATE_URL", served);
        // The server hashed the files at startup but reads them on each request, so the served
        // map.txt no longer matches its manifest hash.
        File.WriteAllText(Path.Combine(box.Release, "data", "map.txt"), "mapa trocado");
        result = box.Launcher("--update-only", "--dir", box.Client);
        Assert.Equal(1, result.Item1);
        Assert.Equal("Arquivo corrompido no download: data/map.txt", result.Item3.Trim());
        // Files are ordered by ordinal path: the executable is installed, map.txt fails, Download
        // removes its .partial, and the run stops before installed.json is written.
        Assert.False(File.Exists(box.Installed("data/map.txt")));
        Assert.False(File.Exists(box.Installed("data/map.txt.partial")));
        Assert.False(File.Exists(box.Installed(".ntobr-update/installed.json")));
    }

    [Fact]
    public void LaunchOnlyStartsTheClientWithTheRendererGivenThenWithTheOneRemembered() {
        box.Serve("1.4.0");
        box.Launcher("--update-only", "--dir", box.Client);
        // The server is stopped to show that launching needs no update check.
        box.Stop();
        Assert.Equal(0, box.Launcher("--launch-only", "--renderer", "gl", "--dir", box.Client).Item1);
        Assert.Equal(new[] { "--renderer gl" }, box.ClientStarts(1));
        // The first launch saved "gl" as the renderer, so a run without --renderer starts the
        // client with gl again.
        Assert.Equal(0, box.Launcher("--launch-only", "--dir", box.Client).Item1);
        Assert.Equal(new[] { "--renderer gl", "--renderer gl" }, box.ClientStarts(2));
    }

    [Fact]
    public void UpdateOnlyWithAutoLaunchStartsTheClientAfterTheUpdate() {
        box.Serve("1.4.0");
        var result = box.Launcher("--update-only", "--auto-launch", "--renderer", "gl", "--dir", box.Client);
        Assert.Equal(0, result.Item1);
        Assert.Equal(new[] { "--renderer gl" }, box.ClientStarts(1));
        Assert.Contains("\"renderer\":\"gl\"", File.ReadAllText(box.Installed(".ntobr-update/installed.json")));
    }

    [Fact]
    public void InstalledLauncherHandsOffToItsHashNamedCopy() {
        box.Serve("1.4.0");
        box.Launcher("--update-only", "--dir", box.Client);
        string installed = box.Installed("BloodlineRebornLauncher.exe");
        File.Copy(Path.Combine(Sandbox.Bin, "BloodlineRebornLauncher.exe"), installed);
        string hash = Program.FileHash(installed);
        // The runner lives under the sandbox data folder and is named by the launcher's hash;
        // writing "stale" there first checks that an existing runner with the wrong content gets
        // rewritten.
        string runner = Path.Combine(box.Data, "ALBETIA Games", "Bloodline Reborn Updater", "runner-" + hash + ".exe");
        Directory.CreateDirectory(Path.GetDirectoryName(runner));
        File.WriteAllText(runner, "stale");
        var result = box.Run(installed, "--check");
        Assert.Equal(0, result.Item1);
        string[] lines = result.Item2.Trim().Split('\n');
        // The first output line comes from the installed launcher and the second from the runner
        // it started, which did the check.
        Assert.Matches("^UPDATE_HANDOFF_STARTED pid=[0-9]+$", lines[0]);
        Assert.Equal("UPDATE_CURRENT version=1.4.0", lines[1]);
        Assert.Equal(hash, Program.FileHash(runner));
    }

    [Fact]
    public void ClientFolderIsTheLastDirThenTheClientSubfolder() {
        box.Serve("1.4.0");
        box.Launcher("--update-only", "--dir", box.Client);
        string empty = Path.Combine(box.Root, "empty");
        // Only the last --dir counts: the client folder as last argument finds the installation,
        // and the empty folder as last argument does not.
        Assert.Equal("UPDATE_CURRENT version=1.4.0", box.Launcher("--check", "--dir", empty, "--dir", box.Client).Item2.Trim());
        Assert.Equal("UPDATE_AVAILABLE version=1.4.0", box.Launcher("--check", "--dir", box.Client, "--dir", empty).Item2.Trim());
        string portable = Path.Combine(box.Root, "BloodlineRebornLauncher.exe");
        File.Copy(Path.Combine(Sandbox.Bin, "BloodlineRebornLauncher.exe"), portable);
        // A launcher placed in the sandbox root with no --dir finds the installation in the client
        // subfolder beside it.
        Assert.Equal("UPDATE_CURRENT version=1.4.0", box.Run(portable, "--check").Item2.Trim());
    }

    [Theory]
    [InlineData("Modo grafico invalido.", "--check", "--renderer", "vulkan")]
    [InlineData("Processo de reinicio invalido.", "--update-only", "--wait-pid", "0")]
    [InlineData("Parametro incompleto: --dir", "--check", "--dir")]
    public void BadOptionsAreRefusedOnStderrAndInTheLog(string message, params string[] args) {
        // Each refused option exits with 1, prints its message on stderr and also writes it to
        // launcher.log in the data folder.
        var result = box.Launcher(args);
        Assert.Equal(1, result.Item1);
        Assert.Equal(message, result.Item3.Trim());
        Assert.Contains(message, box.Log);
    }
}
