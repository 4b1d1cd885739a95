/*
 * Keeps one client folder at the release that the update server offers. The server holds
 * release.manifest, its Ed25519 signature release.manifest.sig and the files under files/; the
 * manifest is trusted only after its signature matches the public key below. Every file is
 * checked by hash, so an update of an installed client is also its repair. The installed version
 * and the renderer last used are kept in .ntobr-update/installed.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

internal class NtoUpdate
{
    // NTOBR_UPDATE_URL overrides this address; the runner copy inherits it from its parent.
    private const string DefaultUrl = "https://updates.example.com/bloodline-reborn/";
    private const string PublicKey = "VOM9RTACFx7i2U/Hv9vgG4/PGKn5GlnjLPQ/FlfQBvg=";
    private const string Header = "NTO-PLAYER-MANIFEST-1";
    /// <summary>
    /// Shared by every instance; it is checked between files and between the blocks of a download.
    /// </summary>
    public static volatile bool Cancelled;
    public Action<string, int> Progress;
    public int WaitPid;
    public string ExpectedRenderer;
    public string ClientVersion;
    private readonly string root;

    public NtoUpdate(string root) {
        this.root = root;
    }

    private string Marker { get { return Path.Combine(root, ".ntobr-update", "installed.json"); } }
    private string Client { get { return Path.Combine(root, "BloodlineReborn.exe"); } }

    private static string Address(string path) {
        string url = Environment.GetEnvironmentVariable("NTOBR_UPDATE_URL");
        if (string.IsNullOrEmpty(url)) url = DefaultUrl;
        return (url.EndsWith("/") ? url : url + "/") + path;
    }

    private void Report(string text, int value) {
        if (Progress != null) Progress(text, value);
    }

    private Dictionary<string, object> Installed() {
        if (!File.Exists(Marker)) return new Dictionary<string, object>();
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Marker));
    }

    private void SaveInstalled(Dictionary<string, object> values) {
        Directory.CreateDirectory(Path.GetDirectoryName(Marker));
        File.WriteAllText(Marker, new JavaScriptSerializer().Serialize(values));
    }

    /// <summary>
    /// Fetches the manifest and its signature, refuses both unless the signature matches, sets
    /// ClientVersion and returns one {hash, size, path} entry per file.
    /// </summary>
    private List<string[]> Release(out byte[] manifest, out byte[] signature) {
        using (var web = new WebClient()) {
            manifest = web.DownloadData(Address("release.manifest"));
            signature = web.DownloadData(Address("release.manifest.sig"));
        }
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(PublicKey), 0));
        verifier.BlockUpdate(manifest, 0, manifest.Length);
        if (signature.Length != 64 || !verifier.VerifySignature(signature))
            throw new Exception("Assinatura do manifesto invalida.");
        string[] lines = Encoding.UTF8.GetString(manifest).Split('\n');
        if (lines.Length < 2 || lines[0] != Header || !lines[1].StartsWith("version "))
            throw new Exception("Manifesto invalido.");
        ClientVersion = lines[1].Substring("version ".Length);
        var files = new List<string[]>();
        foreach (string line in lines.Skip(2).Where(l => l.Length > 0)) {
            string[] entry = line.Split(new[] { ' ' }, 3);
            long size;
            if (entry.Length != 3 || entry[0].Length != 64 || !long.TryParse(entry[1], out size))
                throw new Exception("Manifesto invalido.");
            files.Add(entry);
        }
        return files;
    }

    public bool CheckAvailable() {
        byte[] manifest, signature;
        Release(out manifest, out signature);
        object version;
        return !Installed().TryGetValue("version", out version) || (string)version != ClientVersion;
    }

    /// <summary>
    /// check: prints whether the release differs from the installed client. Otherwise waits for
    /// WaitPid, brings every file of the release into the client folder and records it.
    /// </summary>
    public int Run(bool check) {
        if (check) {
            Console.WriteLine((CheckAvailable() ? "UPDATE_AVAILABLE" : "UPDATE_CURRENT") + " version=" + ClientVersion);
            return 0;
        }
        if (WaitPid > 0) {
            Report("Aguardando o jogo fechar...", 0);
            try { using (var process = Process.GetProcessById(WaitPid)) process.WaitForExit(); }
            catch (ArgumentException) { }
        }
        Report("Procurando atualizacoes...", 0);
        byte[] manifest, signature;
        List<string[]> files = Release(out manifest, out signature);
        long total = Math.Max(1, files.Sum(f => long.Parse(f[1]))), done = 0;
        for (int i = 0; i < files.Count; i++) {
            if (Cancelled) throw new OperationCanceledException();
            string target = Path.Combine(root, files[i][2].Replace('/', Path.DirectorySeparatorChar));
            string text = "Baixando atualizacoes (" + (i + 1) + "/" + files.Count + ")";
            if (!File.Exists(target) || Program.FileHash(target) != files[i][0])
                Download(files[i], target, text, done, total);
            done += long.Parse(files[i][1]);
            Report(text, (int)(done * 100 / total));
        }
        File.WriteAllBytes(Path.Combine(root, "release.manifest"), manifest);
        File.WriteAllBytes(Path.Combine(root, "release.manifest.sig"), signature);
        var installed = Installed();
        installed["version"] = ClientVersion;
        installed["renderer"] = ExpectedRenderer;
        SaveInstalled(installed);
        Report("Cliente atualizado", 100);
        Console.WriteLine("UPDATE_DONE version=" + ClientVersion);
        return 0;
    }

    /// <summary>
    /// Downloads one file to target.partial and moves it into place only when its size and hash
    /// match the manifest; a cancelled or refused download leaves no .partial behind.
    /// </summary>
    private void Download(string[] entry, string target, string text, long done, long total) {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string partial = target + ".partial";
        try {
            string path = string.Join("/", entry[2].Split('/').Select(Uri.EscapeDataString));
            using (var response = WebRequest.Create(Address("files/" + path)).GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = File.Create(partial)) {
                var buffer = new byte[65536];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    if (Cancelled) throw new OperationCanceledException();
                    output.Write(buffer, 0, read);
                    Report(text, (int)((done + output.Length) * 100 / total));
                }
            }
            if (new FileInfo(partial).Length != long.Parse(entry[1]) || Program.FileHash(partial) != entry[0])
                throw new Exception("Arquivo corrompido no download: " + entry[2]);
            if (File.Exists(target)) File.Delete(target);
            File.Move(partial, target);
        } catch {
            if (File.Exists(partial)) File.Delete(partial);
            throw;
        }
    }

    public bool HasUsableInstallation() {
        return File.Exists(Marker) && File.Exists(Client);
    }

    public bool PrefersOpenGL() {
        object renderer;
        return Installed().TryGetValue("renderer", out renderer) && (string)renderer == "gl";
    }

    /// <summary>
    /// Starts the installed client with renderer, or with the one last used when renderer is
    /// null; false when there is no usable installation.
    /// </summary>
    public bool TryLaunchInstalled(string renderer) {
        if (!HasUsableInstallation()) return false;
        Launch(renderer == null ? PrefersOpenGL() : renderer == "gl");
        return true;
    }

    public void Launch(bool openGl) {
        string renderer = openGl ? "gl" : "dx";
        var info = new ProcessStartInfo(Client, "--renderer " + renderer) { WorkingDirectory = root, UseShellExecute = false };
        using (Process.Start(info)) { }
        var installed = Installed();
        installed["renderer"] = renderer;
        SaveInstalled(installed);
    }
}
