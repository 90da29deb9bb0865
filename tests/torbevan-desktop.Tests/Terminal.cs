/*
 * Runs the real Form1 on one shared STA UI thread and gives tests handles to its controls, a way
 * to read and act on the UI thread, and a finger file that stands in for the scanner's sensor.
 * Each Terminal clears the finger file and can start the backend process first, then queues itself
 * on Starting; the UI thread builds the form, finds the controls and sets _created, and the
 * constructor returns once the window handle exists. Dispose closes the window through its Close
 * Terminal button, kills the backend and deletes the finger file. Tests run one at a time because
 * they share the UI thread, port 3000 and FingerPath.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace prilenor.Tests
{
    // The real Form1, run as Program.Main runs it, with the backend stand-in on
    // http://localhost:3000 when asked for. Its controls are found in the window's
    // Controls tree by what they show when the window opens.
    public sealed class Terminal : IDisposable
    {
        /// <summary>
        /// The GUID keeps separate test processes from sharing a finger file; the tests expect
        /// FutronicScanner.CaptureFrame to return this file's bytes.
        /// </summary>
        public static readonly string FingerPath = Path.Combine(Path.GetTempPath(), $"finger-{Guid.NewGuid():N}");
        /// <summary>
        /// The trailing slash on the base address lets relative paths such as
        /// "api/attendance/health-check" append to it.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://localhost:3000/") };

        private Process? _backend;

        public Form1 Form { get; private set; } = null!;
        public RichTextBox Log { get; private set; } = null!;
        public TextBox Search { get; private set; } = null!;
        public ComboBox Staff { get; private set; } = null!;
        public Button Enrol { get; private set; } = null!;
        public Button Exit { get; private set; } = null!;
        public Label Clock { get; private set; } = null!;
        public Label HardwareBadge { get; private set; } = null!;
        public Label NetworkBadge { get; private set; } = null!;

        /// <summary>
        /// Publishes FingerPath in FTRAPI_FINGER before any Terminal exists, since the static
        /// constructor completes before the first instance is built.
        /// </summary>
        static Terminal()
        {
            Environment.SetEnvironmentVariable("FTRAPI_FINGER", FingerPath);
        }

        public Terminal(bool backend = true, Action? beforeStart = null)
        {
            // Removes a finger left by an earlier test, so the new terminal cannot capture it at
            // start.
            File.Delete(FingerPath);
            if (backend) StartBackend();
            // Runs after the backend answers and before the form exists, so data it posts is there
            // when the form starts.
            beforeStart?.Invoke();
            Starting.Add(this);
            _created.Wait();
            // Form.Invoke needs a window handle, so OnUi and Do are usable only after this. It
            // reads the property directly because Invoke is not yet possible.
            Wait(() => Form.IsHandleCreated);
        }

        // Mono posts every WinForms continuation to the first UI thread of the process,
        // so each terminal runs in turn on one UI thread that lasts as long as the tests.
        private static readonly BlockingCollection<Terminal> Starting = new BlockingCollection<Terminal>();
        /// <summary>
        /// Starting must stay declared above this field: static initializers run in textual order,
        /// and the thread enumerates Starting.
        /// </summary>
        private static readonly Thread UiThread = StartUiThread();

        private static Thread StartUiThread()
        {
            var thread = new Thread(() =>
            {
                // Takes queued terminals one at a time; Run blocks until that window closes, so
                // the next terminal starts only after the previous one is closed.
                foreach (var terminal in Starting.GetConsumingEnumerable()) terminal.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        private readonly ManualResetEventSlim _created = new ManualResetEventSlim();
        private readonly ManualResetEventSlim _closed = new ManualResetEventSlim();

        private void Run()
        {
            Form = new Form1();
            // Single throws on zero or several matches, so each control lookup needs exactly one
            // control of that type and opening text.
            var all = Descendants(Form).ToList();
            Log = all.OfType<RichTextBox>().Single();
            Search = all.OfType<TextBox>().Single();
            Staff = all.OfType<ComboBox>().Single();
            Enrol = all.OfType<Button>().Single(b => b.Text.Contains("Enrol"));
            Exit = all.OfType<Button>().Single(b => b.Text.Contains("Close Terminal"));
            Clock = all.OfType<Label>().Single(l => l.Text == "00:00:00 AM");
            HardwareBadge = all.OfType<Label>().Single(l => l.Text == "SCANNER OFFLINE");
            NetworkBadge = all.OfType<Label>().Single(l => l.Text == "CLOUDLINK OFFLINE");
            // Set before Application.Run, which blocks until the form closes; _closed follows when
            // it returns.
            _created.Set();
            Application.Run(Form);
            _closed.Set();
        }

        /// <summary>
        /// Depth-first, with each control listed before its children.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        public bool Closed => _closed.IsSet;

        /// <summary>
        /// Invoke blocks the caller until read has run on the UI thread, then casts the returned
        /// object back to T.
        /// </summary>
        public T OnUi<T>(Func<T> read) => (T)Form.Invoke(read);

        public void Do(Action action) => Form.Invoke(action);

        public string LogText => OnUi(() => Log.Text);

        // Waits for a condition read on the UI thread, failing with the log when it never holds.
        public void WaitFor(Func<bool> condition, int timeoutMs = 20000) =>
            Wait(() => OnUi(condition), timeoutMs);

        public void WaitForLog(string text) => WaitFor(() => Log.Text.Contains(text));

        /// <summary>
        /// Polls every 50 ms. The timeout message includes the log only when the form has a handle,
        /// because LogText goes through Invoke; Form is still null while the constructor starts the
        /// backend.
        /// </summary>
        private void Wait(Func<bool> condition, int timeoutMs = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("Gave up waiting. The log reads:\n" + (Form?.IsHandleCreated == true ? LogText : ""));
                Thread.Sleep(50);
            }
        }

        // A finger's image: the same seed gives the same finger.
        public static byte[] Finger(int seed)
        {
            // 4000 random bytes; the same seed gives the same bytes in a given runtime, so
            // Finger(1) twice matches and Finger(2) does not.
            var image = new byte[4000];
            new Random(seed).NextBytes(image);
            return image;
        }

        public static void PlaceFinger(byte[] image)
        {
            // Writing to a .part file and then moving it means a reader never sees a half-written
            // finger. On net48 File.Move throws if FingerPath already exists, so a finger can be
            // placed only after the previous one is gone.
            File.WriteAllBytes(FingerPath + ".part", image);
            File.Move(FingerPath + ".part", FingerPath);
        }

        // Finds the staff member by name, selects them and enrols the given finger, as an administrator does.
        public void EnrolFinger(string name, byte[] image)
        {
            Do(() => Search.Text = name);
            // The search selects its first match, so this waits for the search to finish and for
            // the wanted person to be selected.
            WaitFor(() => Staff.SelectedItem?.ToString() == name);
            Do(() => Enrol.PerformClick());
            WaitForLog("Awaiting scanner contact");
            PlaceFinger(image);
            WaitForLog($"Template updated for {name}!");
        }

        public static string Post(string path, string json) =>
            Http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result
                .EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;

        public void StartBackend()
        {
            // bin/<configuration>/net48 of the tests' project under tests/
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Five parents up from net48: configuration, bin, project, tests, then the repository
            // root.
            string root = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
            // The backend is taken from the build of the same configuration as the tests.
            string dll = Path.Combine(root, "stubs", "backend", "bin", output.Parent.Name, "net10.0", "backend.dll");
            _backend = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
            // Reading the redirected output keeps the backend from blocking on a full pipe.
            _backend.BeginOutputReadLine();
            Wait(() =>
            {
                // A refused connection throws, and that counts as not ready yet.
                try { return Http.GetAsync("api/attendance/health-check").Result.IsSuccessStatusCode; }
                catch { return false; }
            });
        }

        public void Dispose()
        {
            if (!Closed)
            {
                // Closes the window as a user would; the wait is capped at 10 s.
                Do(() => Exit.PerformClick());
                _closed.Wait(10000);
            }
            if (_backend != null)
            {
                _backend.Kill();
                _backend.WaitForExit();
            }
            File.Delete(FingerPath);
        }
    }
}
