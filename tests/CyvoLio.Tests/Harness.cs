using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvoLio.Tests
{
    // The stand-in server on a free loopback port, with the tests' market.json (edited per test).
    public sealed class Stub : IDisposable
    {
        /// <summary>
        /// The first Stub runs dotnet build and later ones reuse the dll. Lazy caches a failure
        /// too, so after a failed build every later Stub throws the same exception.
        /// </summary>
        static readonly Lazy<string> dll = new Lazy<string>(build);
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        readonly Process process;
        public readonly string Url;

        public Stub(Action<JObject> edit = null)
        {
            // The edit changes only this parsed copy, written to a new temp file, so market.json
            // itself stays as it is for the next test.
            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "market.json")));
            edit?.Invoke(data);
            var file = Path.GetTempFileName();
            File.WriteAllText(file, data.ToString());
            // Binding port 0 lets the OS pick a free port. The listener is stopped at once so the
            // stub process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The data file comes first and does not start with "-", so the stub takes it as its
            // data file and passes only --urls on to ASP.NET.
            var start = new ProcessStartInfo("dotnet", $"\"{dll.Value}\" \"{file}\" --urls {Url}") { UseShellExecute = false };
            start.EnvironmentVariables["Logging__LogLevel__Default"] = "Warning";
            process = Process.Start(start);
            // GetAsync throws only while nothing listens. Any HTTP answer, even 404 for the root
            // path, counts as started.
            Wait(() => { try { http.GetAsync(Url).Wait(); return true; } catch { return false; } }, "stub start");
        }

        // A condition signal; sent again until a subscribed socket has taken it.
        public void Signal(string seq, string code, string type)
        {
            var body = new JObject { ["seq"] = seq, ["code"] = code, ["type"] = type }.ToString();
            // The stub answers with the number of logged-in sockets subscribed to seq, which is 0
            // until the form has sent CNSRREQ for it. Posting again is harmless because the stub
            // removes and re-adds the code each time.
            Wait(() => (int)JObject.Parse(http.PostAsync(Url + "/stub/signal", new StringContent(body, Encoding.UTF8, "application/json")).Result
                .Content.ReadAsStringAsync().Result)["sent"] > 0, "signal " + seq + " " + code);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }

        public static void Wait(Func<bool> condition, string what)
        {
            // The condition is checked before the first sleep, so a condition that already holds
            // returns at once. Otherwise it is polled every 100 ms, and Assert.True throws once 30
            // seconds are up.
            var until = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out: " + what);
                Thread.Sleep(100);
            }
        }

        static string build()
        {
            // Walks up from the test assembly's folder to the first one containing "stubs". At a
            // drive root GetDirectoryName gives null, and Path.Combine then throws.
            var root = Path.GetDirectoryName(new Uri(typeof(Stub).Assembly.CodeBase).LocalPath);
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            // This is a fixed temp folder, so each run builds over the previous output.
            var output = Path.Combine(Path.GetTempPath(), "KiwoomStub-tests");
            var start = new ProcessStartInfo("dotnet", $"build \"{Path.Combine(root, "stubs", "KiwoomStub")}\" -o \"{output}\" -v q") { UseShellExecute = false };
            // Dropping these lets the child dotnet build find its own MSBuild and SDKs instead of
            // ones inherited from the process that started the tests.
            foreach (var key in new[] { "MSBUILD_EXE_PATH", "MSBuildExtensionsPath", "MSBuildSDKsPath" }) start.EnvironmentVariables.Remove(key);
            using (var p = Process.Start(start))
            {
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, "stub build failed");
            }
            return Path.Combine(output, "KiwoomStub.dll");
        }
    }

    // One UI thread for every form, as Program's Application.Run gives one.
    static class Ui
    {
        static readonly Control host = start();

        static Control start()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            // The control's handle is created on this thread, so every Invoke on it runs here.
            // Application.Run without a form keeps the message loop going, and IsBackground lets
            // the process exit anyway.
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Returns only once the handle exists, because Invoke on a control without a handle
            // throws.
            ready.Wait();
            return control;
        }

        /// <summary>
        /// Invoke blocks until f returns, and an exception thrown by f is thrown again on the test
        /// thread.
        /// </summary>
        public static T Get<T>(Func<T> f) => (T)host.Invoke(f);
        public static void Do(Action a) => host.Invoke(a);
        /// <summary>
        /// Each check runs on the UI thread, and the sleeps happen on the test thread, so the form
        /// keeps handling messages between checks.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what) => Stub.Wait(() => Get(condition), what);
    }

    // MainForm as Program starts it, with config.json beside the program pointing at the stand-in.
    public abstract class FormTests : IDisposable
    {
        protected Stub stub;
        readonly List<MainForm> forms = new List<MainForm>();

        protected FormTests()
        {
            // xUnit makes a new object for every test, so each test starts with neither file.
            // File.Delete does nothing when a file is missing.
            File.Delete(DataPath("config.json"));
            File.Delete(DataPath("orders.json"));
        }

        protected static string DataPath(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

        protected string StartStub(Action<JObject> edit = null) => (stub = new Stub(edit)).Url;

        protected static void WriteConfig(string url, string apiKey = "test-key", string secretKey = "test-secret", JObject choices = null)
        {
            var config = new JObject { ["apiKey"] = apiKey, ["secretKey"] = secretKey, ["restUrl"] = url, ["wsUrl"] = url.Replace("http", "ws") + "/api/dostk/websocket" };
            config.Merge(choices ?? new JObject());
            File.WriteAllText(DataPath("config.json"), config.ToString());
        }

        protected static JObject Choose(string buy, string sell) => new JObject { ["buyConditionComboBox"] = buy, ["sellConditionComboBox"] = sell };

        protected MainForm Open(Action<MainForm> setup = null)
        {
            var form = Ui.Get(() =>
            {
                var f = new MainForm();
                // Auto-start is turned off before Show so a plain Open starts no trading. setup
                // runs after this, so Start can turn it back on.
                f.autoStartCheckBox.Checked = false;
                setup?.Invoke(f);
                f.Show();
                return f;
            });
            forms.Add(form);
            return form;
        }

        // Logged in, with the condition list, the balance and the once-amount in.
        protected MainForm Login(Action<MainForm> setup = null)
        {
            var f = Open(setup);
            // All four must hold together: connected status text, a condition beyond the blank
            // entry, at least one balance row, and a once-amount other than "0".
            Ui.WaitFor(() => f.connectionStatusLabel.Text == "키움 연결됨" && f.buyConditionComboBox.Items.Count > 1
                && f.stockDataGridView.RowCount > 0 && f.onceAmountLabel.Text != "0", "login");
            return f;
        }

        // Logged in and started by auto-start, auto-buy and auto-sell on, buying all day.
        protected MainForm Start(Action<MainForm> setup = null)
        {
            // The settings are made before Show, so auto-start fires on load. The window runs from
            // 00:00 to 23:59, which is 1439 minutes.
            var f = Login(o =>
            {
                o.autoStartCheckBox.Checked = o.autoBuyCheckBox.Checked = o.autoSellCheckBox.Checked = true;
                o.buyTimePicker1.Value = DateTime.Today;
                o.buyTimePicker2.Value = DateTime.Today.AddMinutes(1439);
                setup?.Invoke(o);
            });
            Ui.WaitFor(() => f.messagTextBox.Text.Contains("자동매매를 시작합니다"), "start");
            return f;
        }

        /// <summary>
        /// Cell values are joined by single spaces, and a null cell adds nothing between its
        /// spaces, as in "000300 10 500,000 - False 0".
        /// </summary>
        protected static string[] Rows(DataGridView grid, params string[] columns) =>
            Ui.Get(() => grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join(" ", columns.Select(c => r.Cells[c].Value))).ToArray());

        protected static string[] AutoRows(MainForm f) => Rows(f.autoDataGridView, "자동_구분", "자동_종목코드", "자동_종목명", "자동_가격", "자동_수량");

        protected static string[] Holdings(MainForm f) => Rows(f.stockDataGridView, "잔고_종목코드", "잔고_가능수량", "잔고_트레이딩뷰매수횟수");

        /// <summary>
        /// Counts whole message lines: a message written twice counts 2.
        /// </summary>
        protected static int Count(MainForm f, string message) => Ui.Get(() => f.messagTextBox.Text.Split('\n').Count(l => l.Contains(message)));

        public void Dispose()
        {
            stub?.Dispose();
            Ui.Do(() => forms.ForEach(f => f.Close()));
        }
    }
}
