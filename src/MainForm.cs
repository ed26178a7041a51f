/*
 * Hosts a bundled Python web panel inside a WebView2 window. On load the form picks a free
 * loopback port, starts the embedded python.exe on the dyhot.panel module with that port, and
 * appends the child's stdout and stderr to a console log under the local application data folder.
 * A background thread polls the port until it accepts a connection. It then hands off to the UI
 * thread, which swaps the status placeholder for a WebView2 control and navigates it to the
 * server. Every startup failure goes through Fail, which shows an error box and closes the form;
 * closing disposes the log and kills the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DyhotShell
{
    internal class MainForm : Form
    {
        private Microsoft.Web.WebView2.WinForms.WebView2 webView;
        /// <summary>
        /// Child server process, null until OnLoad starts it and killed in OnClosing if it is still
        /// running.
        /// </summary>
        private Process serverProcess;
        /// <summary>
        /// Loopback port chosen by PickPort, shared by the server arguments, baseUrl and the
        /// readiness probe.
        /// </summary>
        private int port;
        private string baseUrl;
        private string homeDir;
        private Label status;
        private ProgressBar progress;
        private StreamWriter consoleLog;
        /// <summary>
        /// Written on the UI thread and read by the watcher thread, hence volatile.
        /// </summary>
        private volatile bool closing;

        public MainForm()
        {
            Text = "抖音三榜日报";
            Width = 1280;
            Height = 860;
            MinimumSize = new System.Drawing.Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(20, 20, 22);

            status = new Label();
            status.Text = "正在启动…";
            status.ForeColor = System.Drawing.Color.Gainsboro;
            status.AutoSize = false;
            status.Dock = DockStyle.Fill;
            status.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            status.Font = new System.Drawing.Font("Microsoft YaHei UI", 11f);
            Controls.Add(status);

            progress = new ProgressBar();
            progress.Style = ProgressBarStyle.Marquee;
            progress.Height = 4;
            progress.Dock = DockStyle.Bottom;
            Controls.Add(progress);

            Load += OnLoad;
            FormClosing += OnClosing;
        }

        /// <summary>
        /// Output events arrive on reader threads and can race with OnClosing disposing and nulling
        /// the writer; swallowing every exception keeps such a late line from faulting.
        /// </summary>
        private void SafeLog(string line)
        {
            try { if (consoleLog != null) consoleLog.WriteLine(line); }
            catch (Exception) { }
        }

        private string BaseDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        private string PythonPath
        {
            get { return Path.Combine(BaseDir, @"resources\runtime\python.exe"); }
        }

        private string AppCodePath
        {
            get { return Path.Combine(BaseDir, @"resources\app"); }
        }

        private static bool PortFree(int p)
        {
            try
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, p);
                l.Start();
                l.Stop();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Scans 8899 through 8920 inclusive, 22 candidates, and returns the first free one; 0
        /// means none, which OnLoad reports as a failure.
        /// </summary>
        private int PickPort()
        {
            for (int p = 8899; p <= 8920; p++)
            {
                if (PortFree(p)) return p;
            }
            return 0;
        }

        /// <summary>
        /// Runs from Load, after the window handle exists, because WaitForServer reports back
        /// through BeginInvoke on this form.
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            if (!File.Exists(PythonPath))
            {
                Fail("应用不完整", "找不到内置运行时：\n" + PythonPath + "\n\n请重新解压完整压缩包。");
                return;
            }
            port = PickPort();
            if (port == 0)
            {
                Fail("端口被占用", "8899–8920 全部被占用，请关闭其他程序后重试。");
                return;
            }
            baseUrl = "http://127.0.0.1:" + port;
            // Per-user folder holding the logs and the WebView2 profile; CreateDirectory does
            // nothing when the folder already exists.
            homeDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "抖音三榜日报");
            Directory.CreateDirectory(homeDir);
            Directory.CreateDirectory(Path.Combine(homeDir, "logs"));

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = PythonPath;
            // -X utf8 turns on Python's UTF-8 mode and -B skips writing bytecode; the remaining
            // options go to the panel module.
            psi.Arguments = "-X utf8 -B -m dyhot.panel --port " + port + " --no-browser";
            psi.WorkingDirectory = AppCodePath;
            // Redirecting the streams requires UseShellExecute to be false, and CreateNoWindow
            // hides the console the interpreter would otherwise open.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true;
            psi.EnvironmentVariables["DYHOT_PACKAGED"] = "1";
            // Makes the modules under resources\app importable, so the -m module name resolves
            // there.
            psi.EnvironmentVariables["PYTHONPATH"] = AppCodePath;
            psi.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";

            try
            {
                serverProcess = Process.Start(psi);
                // Closing the input pipe at once means any read of standard input in the server
                // sees end of input instead of blocking.
                try { serverProcess.StandardInput.Close(); }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                Fail("启动失败", "无法启动后台服务：\n" + ex.Message);
                return;
            }

            string logPath = Path.Combine(homeDir, @"logs\console.log");
            // Append keeps earlier runs' output, and ReadWrite sharing lets other processes open
            // the file while this writer holds it.
            FileStream fs = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // AutoFlush writes each line through immediately, so the log on disk stays current.
            consoleLog = new StreamWriter(fs, Encoding.UTF8) { AutoFlush = true };

            serverProcess.OutputDataReceived += delegate(object s, DataReceivedEventArgs a)
            {
                if (a.Data != null) SafeLog(a.Data);
            };
            serverProcess.ErrorDataReceived += delegate(object s, DataReceivedEventArgs a)
            {
                if (a.Data != null) SafeLog(a.Data);
            };
            // Reading starts only after both handlers are attached, so each line reaches SafeLog.
            serverProcess.BeginOutputReadLine();
            serverProcess.BeginErrorReadLine();

            // A background thread, so it never keeps the process alive after the form closes.
            Thread t = new Thread(WaitForServer);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Polls up to 150 times: each round checks that the child is alive, tries a TCP connect
        /// with a 500 ms wait, then sleeps 200 ms. A refused connect costs about 200 ms per round,
        /// about 30 s in all; connects that hang until the wait expires stretch it to about 150 ×
        /// 0.7 = 105 s. Results go to the UI thread through BeginInvoke, since this runs on a
        /// worker thread.
        /// </summary>
        private void WaitForServer()
        {
            for (int i = 0; i < 150; i++)
            {
                if (serverProcess == null || serverProcess.HasExited)
                {
                    // OnClosing sets closing before it kills the server; that exit is no failure.
                    if (closing) return;
                    BeginInvoke(new Action(delegate
                    {
                        Fail("服务异常退出", "后台服务启动失败，请查看日志：\n" + homeDir + @"\logs\panel.log");
                    }));
                    return;
                }
                try
                {
                    using (TcpClient c = new TcpClient())
                    {
                        IAsyncResult ar = c.BeginConnect("127.0.0.1", port, null, null);
                        // WaitOne returning true only means the attempt finished; Connected tells
                        // success apart from a refused connection.
                        if (ar.AsyncWaitHandle.WaitOne(500))
                        {
                            if (c.Connected)
                            {
                                BeginInvoke(new Action(InitWebView));
                                return;
                            }
                        }
                    }
                }
                catch (Exception) { }
                Thread.Sleep(200);
            }
            BeginInvoke(new Action(delegate
            {
                Fail("启动超时", "服务未能就绪，请查看日志：\n" + homeDir + @"\logs\panel.log");
            }));
        }

        /// <summary>
        /// Replaces the status label and progress bar with the WebView2 control. It then creates an
        /// environment whose profile lives in homeDir\WebView2 and initializes the control with it.
        /// A failure in either step is reported through Fail; on success ConfigureWebView runs.
        /// </summary>
        private void InitWebView()
        {
            Controls.Remove(status);
            Controls.Remove(progress);

            webView = new Microsoft.Web.WebView2.WinForms.WebView2();
            webView.Dock = DockStyle.Fill;
            Controls.Add(webView);

            string userData = Path.Combine(homeDir, "WebView2");
            // Passing null for the browser folder uses the installed WebView2 runtime, so a fault
            // here is reported as a missing runtime.
            CoreWebView2Environment.CreateAsync(null, userData, null)
                .ContinueWith(delegate(System.Threading.Tasks.Task<CoreWebView2Environment> t)
                {
                    // This continuation runs on the UI thread, where the control must be called.
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        BeginInvoke(new Action(delegate
                        {
                            // A canceled task has no Exception, hence the fallback text in the
                            // detail.
                            Fail("缺少 WebView2 运行时",
                                "本程序需要 Microsoft Edge WebView2 运行时。\n\n" +
                                "Windows 10/11 通常已自带；如缺失请安装：\n" +
                                "https://go.microsoft.com/fwlink/p/?LinkId=2124703\n\n" +
                                "详细信息：" + (t.Exception == null ? "未知错误" : t.Exception.GetBaseException().Message));
                        }));
                        return;
                    }
                    CoreWebView2Environment env = t.Result;
                    webView.EnsureCoreWebView2Async(env).ContinueWith(delegate(System.Threading.Tasks.Task t2)
                    {
                        if (t2.IsFaulted || t2.IsCanceled)
                        {
                            BeginInvoke(new Action(delegate
                            {
                                Fail("初始化失败", "无法创建页面视图：\n" + (t2.Exception == null ? "未知错误" : t2.Exception.GetBaseException().Message));
                            }));
                            return;
                        }
                        BeginInvoke(new Action(ConfigureWebView));
                    });
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Hides context menus, the status bar and dev tools while keeping zoom, and routes
        /// new-window requests before navigating to the local server.
        /// </summary>
        private void ConfigureWebView()
        {
            CoreWebView2Settings s = webView.CoreWebView2.Settings;
            s.AreDefaultContextMenusEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreDevToolsEnabled = false;
            s.IsZoomControlEnabled = true;

            webView.CoreWebView2.NewWindowRequested += delegate(object snd, CoreWebView2NewWindowRequestedEventArgs args)
            {
                // Marking the request handled stops WebView2 opening its own popup; only absolute
                // http and https links are passed to the system's default handler, and all others
                // are dropped.
                args.Handled = true;
                Uri target;
                if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out target)) return;
                if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps) return;
                try { Process.Start(target.AbsoluteUri); }
                catch (Exception) { }
            };

            webView.CoreWebView2.Navigate(baseUrl);
        }

        /// <summary>
        /// Shows a modal error box, then closes the form, which runs OnClosing and so kills any
        /// server already started.
        /// </summary>
        private void Fail(string title, string detail)
        {
            MessageBox.Show(detail, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }

        /// <summary>
        /// Disposes the log before killing the server, and the kill waits at most 1.5 s for the
        /// process to exit. Errors in either step are ignored, so closing always proceeds.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            closing = true;
            try
            {
                if (consoleLog != null)
                {
                    consoleLog.Flush();
                    consoleLog.Dispose();
                    consoleLog = null;
                }
            }
            catch (Exception) { }
            try
            {
                if (serverProcess != null && !serverProcess.HasExited)
                {
                    serverProcess.Kill();
                    serverProcess.WaitForExit(1500);
                }
            }
            catch (Exception) { }
        }
    }
}
