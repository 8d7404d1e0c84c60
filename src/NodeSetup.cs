/*
 * Runs a Windows Forms wizard that finds the locally installed trading service through the
 * registry and starts a Python worker script that inspects or installs a connector. The form runs
 * the worker once in inspect mode when it is shown. It runs it again, with a JSON payload on
 * standard input, when installation is confirmed. The worker's standard output is read line by
 * line as JSON and updates the shared bound and resume flags, the status label and the button
 * states on the UI thread. A command-line verification mode runs the inspection hidden, saves a
 * screenshot and a JSON summary, and then closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

public class NodeSetup : Form
{
    TextBox node = new TextBox(), code = new TextBox(), user = new TextBox(), log = new TextBox();
    Button inspect = new Button(), install = new Button();
    Label detected = new Label();
    /// <summary>
    /// Both paths are resolved again at the start of every run, so a changed service directory is
    /// picked up by the next check.
    /// </summary>
    string python, worker;
    /// <summary>
    /// busy stops a second run from starting while one is in progress and stops the window from
    /// closing; bound and resume come only from the worker's output.
    /// </summary>
    bool busy, resume, bound;
    /// <summary>
    /// Path prefix for the verification mode; non-null means the form works hidden and writes
    /// prefix.png and prefix.json.
    /// </summary>
    string verificationOutput;
    JavaScriptSerializer json = new JavaScriptSerializer();

    public NodeSetup(string output = null)
    {
        verificationOutput = output;
        // In verification mode the window is fully transparent and kept off the taskbar, but it is
        // still shown so that the Shown handler runs.
        if (output != null) { Opacity = 0; ShowInTaskbar = false; }
        Text = "ZendaRa · 服务端接入向导 1.2.0"; ClientSize = new Size(790, 680);
        MinimumSize = new Size(800, 700);
        StartPosition = FormStartPosition.CenterScreen; Font = new Font("Microsoft YaHei UI", 10);
        BackColor = Color.FromArgb(20, 22, 26); ForeColor = Color.FromArgb(235, 238, 242);
        Label title = new Label { Text = "接入这台交易服务端", Font = new Font(Font.FontFamily, 22, FontStyle.Bold), AutoSize = true, Left = 28, Top = 25, ForeColor = Color.FromArgb(223, 191, 119) };
        Controls.Add(title);
        Controls.Add(new Label { Text = "1 检查本机 → 2 填写绑定信息 → 3 安装并验证上线", Left = 30, Top = 83, Width = 720, Height = 30 });
        detected.SetBounds(30, 120, 725, 68); detected.Text = "正在检查已安装的 QuantSystem…"; Controls.Add(detected);
        AddField("服务端 ID", node, 202); AddField("一次性绑定码", code, 251); code.UseSystemPasswordChar = true;
        AddField("本机管理员用户名", user, 300);
        Controls.Add(new Label { Text = "在客户端“接入新服务端”领取 ID 和绑定码。这里填写交易系统的本机账号。\n此向导只安装连接程序；已有交易系统和委托继续独立运行。", Left = 30, Top = 350, Width = 720, Height = 52 });
        inspect.FlatStyle = install.FlatStyle = FlatStyle.Flat; inspect.ForeColor = install.ForeColor = Color.FromArgb(223, 191, 119);
        inspect.BackColor = install.BackColor = Color.FromArgb(35, 38, 44);
        inspect.Text = "重新检查"; inspect.SetBounds(30, 416, 150, 40); inspect.Click += async (s, e) => await Run(true); Controls.Add(inspect);
        install.Text = "安装并连接"; install.SetBounds(200, 416, 210, 40); install.Enabled = false;
        install.Click += async (s, e) =>
        {
            // A resumed install reuses the identity already saved on the machine, so the three
            // fields are only required for a new binding.
            if (!resume && (node.Text.Trim().Length == 0 || code.Text.Trim().Length == 0 || user.Text.Trim().Length == 0))
            {
                MessageBox.Show(this, "请填写服务端 ID、绑定码和本机管理员用户名。"); return;
            }
            string summary = resume ? "继续完成本机已保存身份的连接服务安装。" : "服务端：" + node.Text.Trim() + "\n本机账号：" + user.Text.Trim() + "\n中转中心：https://relay.example";
            if (MessageBox.Show(this, summary, "确认接入信息", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            await Run(false);
        };
        Controls.Add(install);
        log.SetBounds(30, 475, 725, 160); log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical;
        log.BackColor = Color.FromArgb(13, 15, 18); log.ForeColor = Color.FromArgb(210, 216, 226); Controls.Add(log);
        var close = new Button { Text = "关闭", Left = 640, Top = 643, Width = 115 }; close.Click += (s, e) => Close(); Controls.Add(close);
        FormClosing += (s, e) => { if (busy) { e.Cancel = true; MessageBox.Show(this, "正在执行安装步骤，请等待结果后关闭。"); } };
        Shown += async (s, e) =>
        {
            // The initial inspection must finish before the screenshot, so the captured state
            // matches what the worker reported.
            await Run(true);
            if (verificationOutput != null) {
                using (var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height)) {
                    DrawToBitmap(bitmap, ClientRectangle);
                    bitmap.Save(verificationOutput + ".png");
                }
                // installComplete is read from the detected state, not the install button, which a
                // failed run also leaves off: only a bound machine with nothing to resume is complete.
                File.WriteAllText(verificationOutput + ".json", json.Serialize(new { bound = bound, installComplete = bound && !resume, installText = install.Text }));
                Close();
            }
        };
    }

    void AddField(string name, TextBox box, int top)
    {
        Controls.Add(new Label { Text = name, Left = 30, Top = top + 5, Width = 180, Height = 30 });
        box.SetBounds(212, top, 540, 32); box.AccessibleName = name; box.BackColor = Color.FromArgb(33, 36, 42); box.ForeColor = ForeColor;
        Controls.Add(box);
    }
    void Record(string text) { log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine); }
    void Output(string raw)
    {
        try
        {
            // Each output line is expected to be a JSON object with optional step, info or
            // complete keys; a line that does not parse, or lacks an expected inner key, is
            // dropped by the empty catch.
            var data = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(raw);
            if (data.ContainsKey("step")) Record(Convert.ToString(data["step"]));
            if (data.ContainsKey("info"))
            {
                // A machine counts as bound when the worker reports a non-null existing_node, and
                // the UI then shows that ID in place of user input.
                var info = (System.Collections.Generic.Dictionary<string, object>)data["info"]; bound = info["existing_node"] != null;
                resume = Convert.ToBoolean(info["resume"]);
                detected.Text = "交易服务：" + info["source"] + "\n连接目录：" + info["root"] + (bound ? "\n已绑定：" + info["existing_node"] : "");
                node.Enabled = code.Enabled = user.Enabled = !bound;
                if (bound) node.Text = Convert.ToString(info["existing_node"]);
                // resume wins over bound, so a bound machine with resume set still offers to
                // finish the install.
                install.Text = resume ? "继续完成安装" : (bound ? "已经绑定，无需安装" : "安装并连接");
                if (bound && !resume) Record("请在客户端“平台管理”查看该节点及分配用户权限。");
            }
            // On completion the one-time code is cleared and the flags are set so that the next
            // Run leaves install disabled.
            if (data.ContainsKey("complete")) { bound = true; resume = false; code.Clear(); detected.Text = "服务端已上线：" + data["node_id"] + "\n返回客户端刷新服务端列表，再授权其他用户。"; install.Text = "安装完成"; }
        }
        catch { }
    }
    async Task Run(bool inspectOnly)
    {
        // A click that arrives during a run returns at once and does nothing.
        if (busy) return;
        busy = true; inspect.Enabled = install.Enabled = false;
        try
        {
            var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\QuantTrading\Parameters");
            // The interpreter is taken from the virtual environment under the service's
            // AppDirectory registry value; a missing key stops the run with a message.
            using (key) { if (key == null) throw new Exception("未发现 QuantTrading。请先安装 QuantSystem，再运行接入向导。"); python = Path.Combine(Convert.ToString(key.GetValue("AppDirectory")), @".venv\Scripts\python.exe"); }
            worker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"remote_connect\node_setup.py");
            if (!File.Exists(worker) || !File.Exists(python)) throw new Exception("安装文件不完整，请完整解压安装包，并检查 QuantSystem 运行环境。");
            // The payload is built on every run but written to the worker only when installing.
            var payload = json.Serialize(new { node_id = node.Text.Trim(), code = code.Text.Trim(), admin_username = user.Text.Trim(), resume = resume });
            var exitCode = await Task.Run(() =>
            {
                using (var process = new Process())
                {
                    // -u keeps Python output unbuffered, so each step line reaches the log as it
                    // is produced and not at exit.
                    process.StartInfo = new ProcessStartInfo(python, "-u \"" + worker + "\"" + (inspectOnly ? " --inspect" : "")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,WorkingDirectory=AppDomain.CurrentDomain.BaseDirectory};
                    process.StartInfo.EnvironmentVariables["PYTHONIOENCODING"]="utf-8";
                    // Output events arrive on a worker thread, so each line is sent to the UI
                    // thread with BeginInvoke before it touches controls.
                    process.OutputDataReceived += (s,e)=>{ if (e.Data!=null) BeginInvoke((Action)(()=>Output(e.Data))); };
                    // Standard error is read but discarded; reading it keeps the pipe from filling
                    // and stalling the child.
                    process.ErrorDataReceived += (s,e)=>{};
                    process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                    // Closing standard input tells the worker that the payload has ended; it is
                    // closed in inspect mode too, so the worker never waits for input.
                    if (!inspectOnly) process.StandardInput.Write(payload); process.StandardInput.Close(); process.WaitForExit(); return process.ExitCode;
                }
            });
            // A non-zero exit leaves install disabled until a later check succeeds.
            if (exitCode != 0) { Record("本次步骤未完成。按上方原因处理后，点击“重新检查”。"); install.Enabled = false; return; }
            // For example, bound with no resume gives false, so an already-connected machine
            // cannot be installed twice.
            install.Enabled = !bound || resume;
        }
        catch (Exception e) { detected.Text = e.Message; Record(e.Message); }
        finally { busy = false; inspect.Enabled = true; }
    }
    [STAThread]
    public static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Verification mode is chosen only with exactly two arguments, the flag followed by the
        // output prefix.
        Application.Run(new NodeSetup(args.Length == 2 && args[0] == "--verify-existing" ? args[1] : null));
    }
}
