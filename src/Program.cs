/*
 * Entry point of the launcher. It picks a client folder, checks the options, and, when run as the
 * installed executable, hands off to a hash-named copy in a per-user folder; that copy then does
 * the work. The copy runs from its own path, so its own handoff check returns null and it goes on
 * to a check or update run, or to the launcher window. One NtoUpdate instance built on the chosen
 * folder serves the fast launch, the renderer choice and the update run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// A client counts as present if the installed.json marker exists, or if the manifest exists,
    /// its signature file is exactly 64 bytes and the manifest begins with the exact header line.
    /// </summary>
    private static bool HasClient(string folder) {
        if (File.Exists(Path.Combine(folder, ".ntobr-update", "installed.json"))) return true;
        string manifest = Path.Combine(folder, "release.manifest"), signature = Path.Combine(folder, "release.manifest.sig");
        if (!File.Exists(manifest) || !File.Exists(signature) || new FileInfo(signature).Length != 64) return false;
        using (var stream = new StreamReader(manifest, Encoding.UTF8)) {
            var buffer = new char["NTO-PLAYER-MANIFEST-1\n".Length];
            return stream.Read(buffer, 0, buffer.Length) == buffer.Length && new string(buffer) == "NTO-PLAYER-MANIFEST-1\n";
        }
    }
    /// <summary>
    /// The last occurrence wins, so {"--dir","a","--dir","b"} gives "b"; a flag given as the final
    /// argument has no value and throws.
    /// </summary>
    static string Option(string[] args, string name) {
        int i = Array.LastIndexOf(args, name);
        if (i < 0) return null;
        if (i + 1 >= args.Length) throw new Exception("Parametro incompleto: " + name);
        return args[i + 1];
    }
    /// <summary>
    /// Escapes one argument for the Windows command-line parser: backslashes are doubled only
    /// before a quote or the closing quote. For example, a"b becomes "a\"b" and C:\x\ becomes
    /// "C:\x\\".
    /// </summary>
    private static string Quote(string value) {
        var result = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in value) {
            if (c == '\\') backslashes++;
            else {
                if (c == '"') result.Append('\\', backslashes * 2 + 1);
                else result.Append('\\', backslashes);
                result.Append(c);
                backslashes = 0;
            }
        }
        result.Append('\\', backslashes * 2);
        result.Append('"');
        return result.ToString();
    }
    /// <summary>
    /// Lowercase hex SHA-256 with no separators, always 64 characters, so it can be part of a file
    /// name.
    /// </summary>
    internal static string FileHash(string file) {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    private static string RunnerDirectory(string dir) {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALBETIA Games", "Bloodline Reborn Updater");
    }
    private static void SafeDirectory(string folder) {
        // The stack reverses the parent chain, so folders are checked from the drive root down;
        // any existing level that is a reparse point stops the run before anything is created
        // under it.
        var parts = new Stack<string>();
        for (var current = new DirectoryInfo(Path.GetFullPath(folder)); current != null; current = current.Parent)
            parts.Push(current.FullName);
        foreach (var part in parts) {
            if (Directory.Exists(part)) {
                if ((File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0)
                    throw new Exception("Atalho na pasta do atualizador.");
                continue;
            }
            Directory.CreateDirectory(part);
        }
    }
    private static int? StartManagedRunner(string dir, string[] args) {
        string self = Path.GetFullPath(Application.ExecutablePath);
        string installed = Path.GetFullPath(Path.Combine(dir, "BloodlineRebornLauncher.exe"));
        // Only the installed executable hands off; any other path, including the runner copy,
        // returns null and the caller goes on.
        if (!string.Equals(self, installed, StringComparison.OrdinalIgnoreCase)) return null;
        string runnerDir = RunnerDirectory(dir); SafeDirectory(runnerDir);
        string hash = FileHash(self);
        // Naming the copy by its hash means each launcher build gets its own runner file, and an
        // existing file with a different hash is replaced.
        string runner = Path.Combine(runnerDir, "runner-" + hash + ".exe");
        if (File.Exists(runner) && (File.GetAttributes(runner) & FileAttributes.ReparsePoint) != 0)
            throw new Exception("Atalho na pasta do atualizador.");
        if (!File.Exists(runner) || FileHash(runner) != hash) {
            if (File.Exists(runner)) File.Delete(runner);
            string partial = runner + ".partial";
            if (File.Exists(partial) && (File.GetAttributes(partial) & FileAttributes.ReparsePoint) != 0)
                throw new Exception("Atalho na pasta do atualizador.");
            // The copy goes to a .partial file and is flushed to disk, and the file is renamed
            // into place only after its hash matches the source. A runner file therefore never
            // holds a half-written copy.
            using (var source = File.OpenRead(self)) using (var target = File.Create(partial)) {
                source.CopyTo(target); target.Flush(true);
            }
            if (FileHash(partial) != hash) throw new Exception("Falha ao preparar o atualizador.");
            File.Move(partial, runner);
        }
        // The resolved folder is added as --dir; Option reads the last occurrence, so this value
        // overrides any --dir the user gave.
        string[] runnerArgs = args.Concat(new[] { "--dir", dir }).Select(Quote).ToArray();
        var info = new ProcessStartInfo(runner, string.Join(" ", runnerArgs)) { WorkingDirectory = dir, UseShellExecute = false };
        // The child is not waited for; the handoff line on stdout and the exit code 0 are all a
        // caller sees.
        using (var child = Process.Start(info)) {
            Console.WriteLine("UPDATE_HANDOFF_STARTED pid=" + child.Id);
            return 0;
        }
    }

    [STAThread]
    private static int Main(string[] args) {
        // All web requests are limited to TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) {
            LauncherLog.Write(e.Exception.ToString());
            MessageBox.Show("O launcher encontrou um erro. O relatorio esta em AppData/Local/ALBETIA Games/Bloodline Reborn/logs/launcher.log.", "Bloodline Reborn", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) {
            LauncherLog.Write(Convert.ToString(e.ExceptionObject));
        };
        try {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Search order: the executable's own folder, then its client subfolder, then the
            // default client folder under local app data; --dir then overrides all of these.
            if (!HasClient(dir)) {
                string portable = Path.Combine(dir, "client");
                dir = HasClient(portable) ? portable : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALBETIA Games", "Bloodline Reborn", "client");
            }
            string selected = Option(args, "--dir");
            if (selected != null) dir = Path.GetFullPath(selected);
            string renderer = Option(args, "--renderer");
            if (renderer != null && renderer != "dx" && renderer != "gl") throw new Exception("Modo grafico invalido.");
            int waitPid = 0;
            string waitValue = Option(args, "--wait-pid");
            if (waitValue != null && (!int.TryParse(waitValue, out waitPid) || waitPid < 1)) throw new Exception("Processo de reinicio invalido.");
            bool check = args.Contains("--check");
            bool updateOnly = args.Contains("--update-only");
            bool autoLaunch = args.Contains("--auto-launch");
            var updater = new NtoUpdate(dir);
            bool repair = args.Contains("--repair") || (Control.ModifierKeys & Keys.Shift) != 0;
            // The fast path launches only when no other mode is requested; if TryLaunchInstalled
            // returns false, the normal flow goes on.
            if (args.Contains("--launch-only") && !check && !updateOnly && !autoLaunch && waitPid == 0 && !repair && updater.TryLaunchInstalled(renderer)) return 0;
            renderer = renderer ?? (updater.PrefersOpenGL() ? "gl" : "dx");
            // Repair chosen by holding Shift becomes an explicit --repair, so the runner process
            // gets it through its arguments.
            string[] runnerArgs = repair && !args.Contains("--repair") ? args.Concat(new[] { "--repair" }).ToArray() : args;
            int? runnerStatus = StartManagedRunner(dir, runnerArgs);
            if (runnerStatus != null) return runnerStatus.Value;
            if (updateOnly || check) {
                updater.WaitPid = waitPid;
                updater.ExpectedRenderer = renderer;
                int status = updater.Run(check);
                if (autoLaunch && !check) updater.Launch(renderer == "gl");
                // A check always exits with 0 whatever Run returns; only an update-only run
                // returns its status.
                return check ? 0 : status;
            }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm(dir, autoLaunch, waitPid, renderer == "gl", repair));
            return 0;
        } catch (Exception error) {
            LauncherLog.Write(error.ToString());
            // In the console modes the error goes to stderr and no dialog box blocks the caller.
            if (args.Contains("--check") || args.Contains("--update-only"))
                Console.Error.WriteLine(error.Message);
            else
                MessageBox.Show("Nao foi possivel iniciar o launcher. " + error.Message + "\nConsulte launcher.log em AppData/Local/ALBETIA Games/Bloodline Reborn/logs.", "Bloodline Reborn", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
