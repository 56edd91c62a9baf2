/*
 * Exercises the launcher's Updater and its OnlineLauncher window against real ReleaseMirror
 * processes on a loopback port. The static constructor picks that port once and publishes it in
 * OUTCAST_MIRROR, while each test instance points XDG_DATA_HOME at a fresh temporary folder.
 * WithMirror serves one revision for the duration of a test body, and Install drives Check and
 * Install directly. Window tests read private controls by reflection and poll the status label
 * with Until. Tests run serially because they share environment variables, the port and the
 * working folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test gets its own game folder (with a space, as under "Program Files") and starts the release mirror stand-in it needs.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// One port per test run; every mirror binds to it, so two mirrors must never run at once.
    /// </summary>
    private static readonly string Port, Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A fresh GUID keeps instances apart, and the space in the name tests paths like those under
    /// "Program Files".
    /// </summary>
    private readonly string data = Path.Combine(Path.GetTempPath(), "outcast data " + Guid.NewGuid().ToString("N")), root;

    static LauncherTests()
    {
        // Binding to port 0 lets the system choose a free port, which is read back and released so
        // the mirror processes can bind it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start(); Port = ((IPEndPoint)free.LocalEndpoint).Port.ToString(); free.Stop();
        // Set before any instance exists, so every test and every mirror agree on one address.
        Environment.SetEnvironmentVariable("OUTCAST_MIRROR", "http://127.0.0.1:" + Port + "/");
    }

    public LauncherTests()
    {
        // Set per test, so the windows and Updater instances of one test never see another test's
        // files.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // Tests hand root to Updater and later inspect it for release-*, download-* and staging-*
        // entries.
        root = Directory.CreateDirectory(Path.Combine(data, "OutcastRP")).FullName;
    }

    public void Dispose() { Directory.Delete(data, true); }

    private static void WithMirror(int revision, Action body)
    {
        // The version argument is derived from the revision: revision 2 gives "1.2.0", which is
        // the text the status assertions expect.
        using (Process mirror = Process.Start(new ProcessStartInfo("mono", "ReleaseMirror.exe " + revision + " 1." + revision + ".0 " + Port) { WorkingDirectory = Bin, UseShellExecute = false, RedirectStandardOutput = true }))
        {
            // Reading one line waits for the mirror's "Serving…" message, which is printed only
            // after its listener has started, so no request arrives early.
            mirror.StandardOutput.ReadLine();
            // The finally block kills the mirror even when an assertion fails, freeing the port
            // for the next WithMirror.
            try { body(); }
            finally { mirror.Kill(); mirror.WaitForExit(); }
        }
    }

    /// <summary>
    /// Running on the thread pool keeps awaits from capturing the window's synchronization context.
    /// GetResult rethrows the original exception rather than an AggregateException, which is what
    /// lets Assert.Throws&lt;IOException&gt; match.
    /// </summary>
    private static void Run(Func<Task> job) { Task.Run(job).GetAwaiter().GetResult(); }

    private static ReleaseInfo Install(Updater updater)
    {
        ReleaseInfo release = null;
        // Progress is ignored and there is no cancellation; the release is returned so a caller
        // can alter it.
        Run(async () => { release = await updater.Check(); await updater.Install(release, (p, t) => { }, CancellationToken.None); });
        return release;
    }

    private static Form Window(bool preview)
    {
        // Installed so that continuations from the window's async handlers are posted back to this
        // thread and run when Until pumps messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The window type is found by name in Updater's assembly; its constructor takes the
        // preview flag.
        Form f = (Form)Activator.CreateInstance(typeof(Updater).Assembly.GetType("OnlineLauncher"), new object[] { preview });
        f.Show();
        return f;
    }

    /// <summary>
    /// Reads a private instance field by name, so renaming a control field breaks these tests.
    /// </summary>
    private static T Field<T>(Form f, string name) { return (T)f.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f); }

    private static void Click(Form f, string button) { Field<Button>(f, button).PerformClick(); }

    private static void Until(Form f, string status)
    {
        // Up to 1500 rounds of 20 ms, about 30 seconds, pumping messages each round; the assertion
        // afterwards reports the actual text on a timeout.
        for (int i = 0; i < 1500 && Field<Label>(f, "status").Text != status; i++) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.Equal(status, Field<Label>(f, "status").Text);
    }

    [Fact]
    public void StartShowsWhetherTheGameIsInstalled()
    {
        using (Form f = Window(true))
        {
            Assert.Equal("Игра ещё не установлена · Windows x64", Field<Label>(f, "version").Text);
            Assert.False(Field<Button>(f, "play").Enabled);
        }
        // Revision 1 installs version 1.1.0, which the second window must report.
        WithMirror(1, () => Install(new Updater(root)));
        using (Form f = Window(true))
        {
            Assert.Equal("Установлена: 1.1.0", Field<Label>(f, "version").Text);
            Assert.True(Field<Button>(f, "play").Enabled);
        }
    }

    [Fact]
    public void PreviewDrawsTheWindowBesideTheProgram()
    {
        string png = Path.Combine(Bin, "launcher-online-preview.png");
        // Deleting first keeps a picture from an earlier run from passing the check.
        File.Delete(png);
        using (Process launcher = Process.Start(new ProcessStartInfo("mono", "OutcastLauncher.exe --preview") { WorkingDirectory = Bin, UseShellExecute = false }))
            Assert.True(launcher.WaitForExit(60000));
        Assert.True(new FileInfo(png).Length > 0);
    }

    [Fact]
    public void CheckShowsTheOfferedVersionOrTheOfflineMessage()
    {
        Form f = null;
        // The window is created while revision 2 is served, so its first check offers 1.2.0.
        WithMirror(2, () => { f = Window(false); Until(f, "Доступна версия 1.2.0 · загрузка 0 МБ"); });
        using (f)
        {
            // The mirror is gone by now, so this check fails and must leave last-error.txt behind.
            Click(f, "check");
            Until(f, "Сервер недоступен. Установленную игру можно запустить офлайн.");
            Assert.True(File.Exists(Path.Combine(root, "last-error.txt")));
        }
    }

    [Fact]
    public void CheckRefusesAChangedPayloadAndADescriptionOutsideTheRules()
    {
        string payload = "{\"revision\":1,\"version\":\"1.0\",\"size\":10,\"sha256\":\"" + new string('a', 64) + "\",\"parts\":[\"pc-1-1.bin\"]}";
        JavaScriptSerializer json = new JavaScriptSerializer();
        SignedRelease changed = json.Deserialize<SignedRelease>(Encoding.UTF8.GetString(ReleaseMirror.Envelope(payload)));
        // The payload is swapped after signing, so the signature no longer matches the bytes.
        changed.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("1.0", "9.9")));
        Assert.Equal("Подпись обновления недействительна.", Assert.Throws<IOException>(() => Updater.Parse(Encoding.UTF8.GetBytes(json.Serialize(changed)))).Message);
        // Validly signed, but a size of zero must still be refused.
        Assert.Equal("Некорректное описание версии.", Assert.Throws<IOException>(() => Updater.Parse(ReleaseMirror.Envelope(payload.Replace("\"size\":10", "\"size\":0")))).Message);
        // A part name that climbs out with "../" must be refused.
        Assert.Equal("Некорректный адрес обновления.", Assert.Throws<IOException>(() => Updater.Parse(ReleaseMirror.Envelope(payload.Replace("pc-1-1.bin", "../pc-1-1.bin")))).Message);
    }

    [Fact]
    public void InstallPutsTheReleaseInPlaceAndAHigherRevisionUpdatesIt()
    {
        using (Form f = Window(true))
        {
            WithMirror(1, () =>
            {
                Click(f, "check"); Until(f, "Доступна версия 1.1.0 · загрузка 0 МБ");
                Click(f, "install"); Until(f, "Игра установлена. Запускай её через этот лаунчер.");
            });
            WithMirror(2, () =>
            {
                Click(f, "check"); Until(f, "Доступна версия 1.2.0 · загрузка 0 МБ");
                // An installed lower revision turns the install button into an update button.
                Assert.Equal("ОБНОВИТЬ", Field<Button>(f, "install").Text);
                Click(f, "install"); Until(f, "Игра установлена. Запускай её через этот лаунчер.");
            });
            Assert.Equal("Установлена: 1.2.0", Field<Label>(f, "version").Text);
            Assert.Equal(2, new Updater(root).Revision);
            // After the update, only one release-* folder may remain.
            Assert.Single(Directory.GetDirectories(root, "release-*"));
        }
    }

    [Fact]
    public void ABadPackageKeepsTheInstalledVersionAndLeavesNoFiles()
    {
        Updater updater = new Updater(root);
        WithMirror(1, () =>
        {
            ReleaseInfo release = Install(updater);
            string installed = updater.Current;
            // A hash the downloaded package cannot match.
            release.sha256 = new string('0', 64);
            Assert.Equal("Пакет загружен не полностью или повреждён.", Assert.Throws<IOException>(() => Run(() => updater.Install(release, (p, t) => { }, CancellationToken.None))).Message);
            Assert.Equal(installed, updater.Current);
        });
        // Failed installs must leave no download or staging folders behind.
        Assert.Empty(Directory.GetFileSystemEntries(root, "download-*"));
        Assert.Empty(Directory.GetFileSystemEntries(root, "staging-*"));
    }

    [Fact]
    public void CancelDuringTheDownloadKeepsTheInstalledVersionAndClosingWaits()
    {
        WithMirror(1, () => Install(new Updater(root)));
        string installed = new Updater(root).Current;
        using (Form f = Window(true))
            WithMirror(2, () =>
            {
                Click(f, "check"); Until(f, "Доступна версия 1.2.0 · загрузка 0 МБ");
                Click(f, "install");
                // Closing during the download is held back with a prompt instead of closing the
                // window.
                f.Close();
                Until(f, "Дождись завершения или нажми «Отмена» для загрузки.");
                Click(f, "cancel");
                Until(f, "Загрузка отменена. Установленная версия сохранена.");
            });
        Assert.Equal(installed, new Updater(root).Current);
    }

    [Fact]
    public void VerifyFindsAChangedFileAndRefusesAWrongList()
    {
        Updater updater = new Updater(root);
        WithMirror(1, () => Install(updater));
        using (Form f = Window(true))
        {
            Click(f, "verify"); Until(f, "Файлы в порядке.");
            // Appending bytes changes the file's hash.
            File.AppendAllText(Path.Combine(updater.Current, "game", "OutcastRP.pck"), "changed");
            Click(f, "verify"); Until(f, "Повреждён файл: game/OutcastRP.pck Нажми «Переустановить».");
        }
        string list = Path.Combine(updater.Current, "checksums.txt");
        // A path with ".." makes the whole list invalid, not just one entry.
        File.WriteAllText(list, File.ReadAllText(list).Replace("game/OutcastRP.pck", "game/../OutcastRP.pck"));
        Assert.Equal("Некорректный список файлов.", Assert.Throws<IOException>(() => Updater.Verify(updater.Current)).Message);
    }

    [Fact]
    public void PlayStartsTheRuntimeWithTheChosenModeAndNoticesItClose()
    {
        WithMirror(1, () => Install(new Updater(root)));
        string game = Path.Combine(new Updater(root).Current, "game");
        using (Form f = Window(true))
        {
            // Index 1 is the mode that passes "--rendering-method forward_plus".
            Field<ComboBox>(f, "mode").SelectedIndex = 1;
            Click(f, "play"); Until(f, "Игра запущена.");
            string arguments = Path.Combine(game, "arguments.txt");
            for (int i = 0; i < 1500 && !(File.Exists(arguments) && new FileInfo(arguments).Length > 0); i++) Thread.Sleep(20);
            Assert.Equal(new[] { "--main-pack", Path.Combine(game, "OutcastRP.pck"), "--rendering-method", "forward_plus" }, File.ReadAllLines(arguments));
            // Killing the process the form holds must make the window report that the game closed.
            Field<Process>(f, "game").Kill();
            Until(f, "Игра закрыта.");
        }
    }
}
