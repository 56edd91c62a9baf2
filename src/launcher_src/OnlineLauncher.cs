/*
 * Builds a single-window Windows Forms launcher that installs, updates, verifies and starts the
 * game through an Updater rooted in the user's local application data folder. Every long action
 * (Check, Install, Verify) first tests and sets the shared busy flag, calls RefreshState to
 * disable conflicting buttons, and clears busy in a finally block, so only one action runs at a
 * time. Install and the "update" label depend on the release fetched by Check, which runs
 * automatically once the window is shown. Play runs Verify first and then starts the runtime as a
 * child process whose exit re-enables the controls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class OnlineLauncher : Form
{
    private readonly Updater updater;
    private Label status, version;
    private Button play, install, check, verify, cancel;
    private ComboBox mode;
    private ProgressBar progress;
    /// <summary>
    /// Child game process; stays set after exit, so Running checks HasExited rather than null
    /// alone.
    /// </summary>
    private Process game;
    private bool busy;
    /// <summary>
    /// Latest release from the last successful Check; a failed Check keeps the previous value, so
    /// Install stays disabled until one succeeds.
    /// </summary>
    private ReleaseInfo release;
    /// <summary>
    /// Exists only while Install runs; the cancel handler null-checks it because the finally block
    /// disposes and clears it.
    /// </summary>
    private CancellationTokenSource ct;

    public OnlineLauncher(bool preview)
    {
        updater = new Updater(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutcastRP"));
        Text = "OUTCAST RP — Установка и обновления";
        ClientSize = new Size(850, 610);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(12, 16, 25);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 11);
        AutoScaleMode = AutoScaleMode.Dpi;
        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }

        AddLabel("OUTCAST RP", 40, 30, 760, 75, 36).Font = new Font("Segoe UI", 36, FontStyle.Bold);
        AddLabel("Твой город. Твои правила.", 44, 119, 760, 44, 24);
        AddLabel("Установи игру и получай новые версии через лаунчер.\nСохранения останутся на месте.", 46, 176, 740, 60, 13).ForeColor = Color.LightSteelBlue;
        version = AddLabel("", 46, 245, 740, 28, 11);
        mode = new ComboBox { Left = 46, Top = 282, Width = 570, ForeColor = Color.Black, BackColor = Color.White, DropDownStyle = ComboBoxStyle.DropDownList };
        mode.Items.AddRange(new object[] { "Совместимость — для большинства ПК", "Высокая графика — Vulkan" });
        mode.SelectedIndex = 0;
        Controls.Add(mode);
        install = AddButton("УСТАНОВИТЬ", 46, 334, 310, 60);
        install.BackColor = Color.FromArgb(245, 187, 48); install.ForeColor = Color.FromArgb(15, 19, 27);
        install.Click += async (s, e) => await Install();
        play = AddButton("ИГРАТЬ →", 374, 334, 240, 60); play.Click += async (s, e) => await Play();
        check = AddButton("Обновления", 46, 410, 170, 40); check.Click += async (s, e) => await Check();
        verify = AddButton("Проверить файлы", 228, 410, 190, 40); verify.Click += async (s, e) => await Verify();
        cancel = AddButton("Отмена", 430, 410, 184, 40); cancel.Enabled = false; cancel.Click += (s, e) => { if (ct != null) ct.Cancel(); };
        progress = new ProgressBar { Left = 46, Top = 472, Width = 750, Height = 12 };
        Controls.Add(progress);
        status = AddLabel("Готово", 46, 498, 750, 44, 10); status.ForeColor = Color.LightSteelBlue;
        AddButton("Новости ↗", 46, 550, 170, 38).Click += (s, e) => Open("http://updates.example:25726/updates.html");
        AddButton("Belvanor ↗", 228, 550, 170, 38).Click += (s, e) => Open("https://www.studio.example/");
        AddButton("Папка игры", 410, 550, 204, 38).Click += (s, e) => Open(updater.Root);
        RefreshState();
        // Preview mode skips the automatic Check so the screenshot needs no network.
        if (!preview) Shown += async (s, e) => await Check();
        // Blocks closing during Check, Install or Verify; a running game does not set busy, so the
        // window can still close while it plays.
        FormClosing += (s, e) => { if (busy) { e.Cancel = true; status.Text = "Дождись завершения или нажми «Отмена» для загрузки."; } };
    }

    private Label AddLabel(string text, int x, int y, int w, int h, int size)
    {
        Label l = new Label { Text = text, Left = x, Top = y, Width = w, Height = h, Font = new Font("Segoe UI", size) };
        Controls.Add(l); return l;
    }
    private Button AddButton(string text, int x, int y, int w, int h)
    {
        Button b = new Button { Text = text, Left = x, Top = y, Width = w, Height = h, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(28, 38, 55), ForeColor = Color.White, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderSize = 0; Controls.Add(b); return b;
    }
    /// <summary>
    /// True only for a started process that has not yet exited.
    /// </summary>
    private bool Running { get { return game != null && !game.HasExited; } }

    /// <summary>
    /// Recomputes every control from busy, Running, release and the installed state, and is called
    /// after each state change. The install button reads "update" only when the fetched revision is
    /// higher than the installed one, e.g. 12 over 11; an equal revision gives "reinstall".
    /// </summary>
    private void RefreshState()
    {
        bool installed = updater.Current != null, playing = Running;
        play.Enabled = installed && !busy && !playing;
        install.Enabled = release != null && !busy && !playing;
        check.Enabled = !busy && !playing;
        verify.Enabled = installed && !busy && !playing;
        mode.Enabled = !busy && !playing;
        install.Text = !installed ? "УСТАНОВИТЬ" : (release != null && release.revision > updater.Revision ? "ОБНОВИТЬ" : "ПЕРЕУСТАНОВИТЬ");
        // Reads version.txt from the installed folder on every refresh, so the shown version
        // follows the files on disk.
        version.Text = installed ? "Установлена: " + File.ReadAllText(Path.Combine(updater.Current, "version.txt")) : "Игра ещё не установлена · Windows x64";
    }

    private void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { status.Text = e.Message; }
    }

    private void Log(Exception e)
    {
        // Overwrites the previous error; any write failure, such as a missing root folder, is
        // ignored so logging never throws.
        try { File.WriteAllText(Path.Combine(updater.Root, "last-error.txt"), e.ToString()); }
        catch { }
    }

    private async Task Check()
    {
        if (busy || Running) return;
        busy = true; RefreshState();
        status.Text = "Проверяем новые версии…";
        try
        {
            release = await updater.Check();
            // Integer division by 1048576 gives whole megabytes: 157286400 bytes shows as 150, and
            // anything under 1 MB shows as 0.
            status.Text = release.revision > updater.Revision ? "Доступна версия " + release.version + " · загрузка " + (release.size / 1048576) + " МБ" : "Установлена актуальная версия. Можно играть.";
        }
        catch (Exception e)
        {
            status.Text = "Сервер недоступен. Установленную игру можно запустить офлайн.";
            Log(e);
        }
        finally { busy = false; RefreshState(); }
    }

    private async Task Install()
    {
        if (busy || Running || release == null) return;
        busy = true; ct = new CancellationTokenSource(); cancel.Enabled = true; RefreshState();
        // Progress callback for the updater; progress.Value must stay within the bar's default
        // 0–100 range or the setter throws.
        Action<int, string> report = (p, t) => { progress.Value = p; status.Text = t; };
        try
        {
            await updater.Install(release, report, ct.Token);
            // The shortcut step has its own catch so a failure there is not reported as a failed
            // install.
            try { Shortcut(); }
            catch { status.Text = "Игра установлена. Запускай её через этот лаунчер."; }
        }
        catch (Exception e)
        {
            // IsCancellationRequested tells a user cancel apart from other errors, because both
            // arrive here as exceptions.
            status.Text = ct.IsCancellationRequested ? "Загрузка отменена. Установленная версия сохранена." : "Установка не удалась. Повтори попытку; старая версия сохранена.";
            Log(e);
        }
        finally { ct.Dispose(); ct = null; cancel.Enabled = false; busy = false; RefreshState(); }
    }

    private async Task<bool> Verify()
    {
        // Returns false without a message when blocked or not installed, which also makes Play do
        // nothing.
        if (busy || Running || updater.Current == null) return false;
        busy = true; RefreshState(); status.Text = "Проверяем файлы…";
        // Verification runs on a worker thread to keep the window responsive; success is signalled
        // only by not throwing.
        try { await Task.Run(() => Updater.Verify(updater.Current)); status.Text = "Файлы в порядке."; return true; }
        catch (Exception e) { status.Text = e.Message + " Нажми «Переустановить».";  return false; }
        finally { busy = false; RefreshState(); }
    }

    private async Task Play()
    {
        // Verify sets and clears busy itself, so busy is already false again when the process is
        // started.
        if (!await Verify()) return;
        try
        {
            string dir = Path.Combine(updater.Current, "game");
            // Selection 0 passes gl_compatibility and selection 1 passes forward_plus; the pack
            // path is quoted because the install folder may contain spaces.
            game = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(dir, "OutcastRuntime.exe"), "--main-pack \"" + Path.Combine(dir, "OutcastRP.pck") + "\" --rendering-method " + (mode.SelectedIndex == 0 ? "gl_compatibility" : "forward_plus"))
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false
                },
                EnableRaisingEvents = true
            };
            // Exited is raised off the UI thread, so updates are marshalled with BeginInvoke, and
            // skipped once the window handle is gone to avoid an invalid-handle exception.
            game.Exited += (s, e) =>
            {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(() =>
                    {
                        RefreshState();
                        status.Text = "Игра закрыта.";
                    }));
            };
            game.Start();
            status.Text = "Игра запущена.";
            RefreshState();
        }
        catch (Exception e)
        {
            status.Text = e.Message;
            // Clearing game keeps Running false after a failed start.
            game = null;
            RefreshState();
        }
    }

    private void Shortcut()
    {
        string self = Path.Combine(updater.Root, "OutcastLauncher.exe");
        // Copies the running launcher into the install root unless it already runs from there,
        // compared case-insensitively, so the shortcut points at a stable path.
        if (!Application.ExecutablePath.Equals(self, StringComparison.OrdinalIgnoreCase))
            File.Copy(Application.ExecutablePath, self, true);
        // Late-bound COM through dynamic creates the desktop .lnk without a compile-time interop
        // reference.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic shortcut = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "OUTCAST RP.lnk"));
        shortcut.TargetPath = self;
        shortcut.WorkingDirectory = updater.Root;
        shortcut.Description = "OUTCAST RP — игра и обновления";
        shortcut.Save();
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // A session-local named mutex allows one launcher per user session; the using block keeps
        // it held until the message loop ends.
        bool first; using (new Mutex(true, @"Local\OutcastRPLauncher", out first))
        {
            if (!first) { MessageBox.Show("Лаунчер уже открыт."); return; }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            bool preview = args.Length > 0 && args[0] == "--preview";
            OnlineLauncher f = new OnlineLauncher(preview);
            if (preview)
            {
                // Preview renders the form once to a PNG next to the executable and exits without
                // running a message loop.
                f.Show(); Application.DoEvents();
                using (Bitmap bmp = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height)); bmp.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-online-preview.png")); }
                f.Dispose();
            }
            else Application.Run(f);
        }
    }
}
