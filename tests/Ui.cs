using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Licensing;
using Licensing.Resources;
using Xunit;

// The licence state and the data folder are shared, and under Mono the windows, their timers and the
// WinForms synchronization context belong to the thread that made them: one test at a time, on one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]

/// <summary>
/// Answers the program's windows from a WinForms timer on the test's thread: each newly shown form but
/// the main window is recorded (a message box as its caption and text) and handed to the next answer.
/// </summary>
sealed class Answerer : IDisposable
{
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
    readonly HashSet<Form> seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
    readonly Queue<Action<Form>> answers;
    public readonly List<string> Shown = new List<string>();

    public Answerer(params Action<Form>[] answers)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        this.answers = new Queue<Action<Form>>(answers);
        timer.Tick += (s, e) =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form is UpdateForm || !form.Visible || !seen.Add(form)) continue;
                var message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                Shown.Add(form.Text + (message == null ? "" : "\n" + message.GetValue(form)));
                if (this.answers.Count > 0) { var answer = this.answers.Dequeue(); form.BeginInvoke(new Action(() => answer(form))); }
            }
        };
        timer.Start();
    }

    public static void Click(Form form, string text) => Ui.Find<Button>(form, b => b.Text == text).PerformClick();
    public static Action<Form> Clicks(string text) => form => Click(form, text);
    public static readonly Action<Form> Closes = form => form.Close();

    public void Dispose() { timer.Stop(); timer.Dispose(); }
}

static class Ui
{
    public static string LocalLicense => Path.Combine(Application.StartupPath, LicenseManager.ActivationFileName);
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.Text12());
    public static string HiddenLicense => Path.Combine(DataDirectory, StringTable.Text269());

    static Ui() => PointServerAt(FreePort());

    /// <summary>Points ServerUrl at a port on this machine; with nothing listening there the server is unreachable.</summary>
    public static void PointServerAt(int port) => AppSettings.Default["ServerUrl"] = "http://127.0.0.1:" + port + "/";

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control
    {
        foreach (Control child in parent.Controls)
        {
            if (child is T found && (match == null || match(found))) return found;
            var inner = Find(child, match);
            if (inner != null) return inner;
        }
        return null;
    }

    /// <summary>Runs the message loop until done() holds or the time runs out.</summary>
    public static bool Pump(Func<bool> done, int milliseconds = 10000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }

    /// <summary>Creates the main window as the program does behind the licence gate, and shows it.</summary>
    public static UpdateForm ShowMainWindow(string inputFile = null)
    {
        var window = new UpdateForm(inputFile);
        window.Show();
        Application.DoEvents();
        return window;
    }

    public static void Delete(params string[] paths)
    {
        foreach (string path in paths)
            if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
    }
}

/// <summary>Runs stubs/server.py on a free loopback port and points ServerUrl at it.</summary>
sealed class StubServer : IDisposable
{
    readonly Process process;
    readonly List<string> log = new List<string>();
    public readonly string File = Path.GetTempFileName();

    public StubServer(string version, byte[] download = null)
    {
        System.IO.File.WriteAllBytes(File, download ?? new byte[0]);
        int port = Ui.FreePort();
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "server.py");
        process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port} {version} \"{File}\" notes") { UseShellExecute = false, RedirectStandardError = true });
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
        process.BeginErrorReadLine();
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { Thread.Sleep(50); }
        }
        Ui.PointServerAt(port);
    }

    /// <summary>How many requests the server has logged.</summary>
    public int Requests { get { lock (log) return log.Count(line => line.Contains("HTTP/1.")); } }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        System.IO.File.Delete(File);
        Ui.PointServerAt(Ui.FreePort());
    }
}
