/*
 * Opens the launcher window in this process through Window, which runs Program.Main on a shared
 * STA thread, and drives the form by reading its named private fields and clicking its buttons
 * through Invoke. Conditions and reads go through Window.Until or Ui, so every control is touched
 * on the form's thread. The tests cover a failed version check followed by a retry, an install, a
 * cancel by closing the window mid-update followed by a resume, a repair, and starting the game.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class WindowTests : IDisposable
{
    private readonly Sandbox box = new Sandbox();

    public void Dispose() { box.Dispose(); }

    [Fact]
    public void CheckFailsWithoutTheServerAndSucceedsWhenCheckedAgain() {
        int port = Sandbox.FreePort();
        // Nothing listens on this port yet, so the first version check fails; Serve later reuses
        // the same port, so the address the form queries stays the same.
        box.Point(port);
        using (var window = new Window("--dir", box.Client)) {
            window.Until(w => w.Text("retry") == "Verificar novamente" && w.Field<Button>("retry").Enabled);
            Assert.StartsWith("Não foi possível consultar a versão.", window.Ui(() => window.Text("status")));
            box.Serve("1.4.0", port);
            window.Click("retry");
            window.Until(w => w.Text("retry") == "INSTALAR JOGO");
            Assert.Equal("Vamos começar?", window.Ui(() => window.Text("headline")));
            // A release was found but nothing is installed, so play stays disabled.
            Assert.False(window.Ui(() => window.Field<Button>("play").Enabled));
        }
    }

    [Fact]
    public void InstallButtonAppliesTheReleaseAndEnablesPlay() {
        box.Serve("1.4.0");
        using (var window = new Window("--dir", box.Client)) {
            window.Until(w => w.Text("retry") == "INSTALAR JOGO");
            window.Click("retry");
            window.Until(w => w.Field<Button>("play").Enabled);
            Assert.Equal("JÁ ESTÁ ATUALIZADO", window.Ui(() => window.Text("retry")));
            // The update ends with Report("Cliente atualizado", 100), which the form shows as
            // 100%.
            Assert.Equal("100%", window.Ui(() => window.Text("percentage")));
            Assert.Equal("mapa 1", File.ReadAllText(box.Installed("data/map.txt")));
        }
    }

    [Fact]
    public void ClosingDuringTheUpdateCancelsItAndTheButtonResumes() {
        box.Serve("1.4.0");
        using (var window = new Window("--dir", box.Client)) {
            window.Until(w => w.Text("retry") == "INSTALAR JOGO");
            // The window is closed as soon as the first file is in place, while the update runs.
            var update = window.Field<NtoUpdate>("update");
            Action<string, int> shown = update.Progress;
            update.Progress = (text, value) => {
                shown(text, value);
                if (File.Exists(box.Installed("data/map.txt"))) {
                    update.Progress = shown;
                    window.Ui(() => { window.Form.Close(); return 0; });
                }
            };
            window.Click("retry");
            window.Until(w => w.Text("headline") == "Atualização pausada" && w.Field<Button>("retry").Enabled);
            // Closing during an update pauses it rather than closing the window.
            Assert.False(window.Closed);
            Assert.StartsWith("Download cancelado.", window.Ui(() => window.Text("status")));
            Assert.Equal("mapa 1", File.ReadAllText(box.Installed("data/map.txt")));
            // Download deletes its .partial on cancel, and sounds.pak, the last file, is never
            // placed.
            Assert.Empty(Directory.GetFiles(box.Client, "*.partial", SearchOption.AllDirectories));
            Assert.False(File.Exists(box.Installed("data/sounds.pak")));
            // The resumed update skips files whose hash already matches and fetches the rest.
            window.Click("retry");
            window.Until(w => w.Field<Button>("play").Enabled);
            Assert.Equal(300000, new FileInfo(box.Installed("data/sounds.pak")).Length);
        }
    }

    [Fact]
    public void RepairUpdatesAtOnceAndRestoresADamagedFile() {
        box.Serve("1.4.0");
        box.Launcher("--update-only", "--dir", box.Client);
        // The version is current, but the damaged file's hash differs, so --repair fetches it
        // again.
        File.WriteAllText(box.Installed("data/map.txt"), "estragado");
        using (var window = new Window("--repair", "--dir", box.Client)) {
            window.Until(w => w.Text("headline") == "Sua jornada continua" && w.Field<Button>("play").Enabled);
            Assert.Equal("mapa 1", File.ReadAllText(box.Installed("data/map.txt")));
        }
    }

    [Fact]
    public void PlayStartsTheClientWithTheCheckboxRendererAndCloses() {
        box.Serve("1.4.0");
        box.Launcher("--update-only", "--dir", box.Client);
        using (var window = new Window("--dir", box.Client)) {
            window.Until(w => w.Field<Button>("play").Enabled);
            // Checking the gl box makes play start the client with "--renderer gl", after which
            // the form closes itself.
            window.Ui(() => window.Field<CheckBox>("gl").Checked = true);
            window.Click("play");
            Assert.Equal(new[] { "--renderer gl" }, box.ClientStarts(1));
            Harness.Until(() => window.Closed);
        }
    }
}
