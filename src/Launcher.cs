/*
 * Starts, stops and checks a local Node.js service and hosts a desktop window for it, with
 * behavior chosen by an APP_MODE value in the .env file beside the executable. Main handles
 * command-line switches first, then branches: server mode only ensures the service runs, client
 * mode opens a window on a remote address, and the default standalone mode ensures the local
 * service and opens a window on loopback. EnsureServer and StopServer share the .env port, the
 * server.pid file and the runtime\node.exe path, and judge success through the /health probe in
 * IsHealthy. Session-local named mutexes keep one window per session and serialize service startup
 * across concurrent launches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher
{
    internal const string AppTitle = "校园广播";
    private const string LegacyFirewallRuleName = "校园广播系统";
    private const string LanFirewallRuleName = "校园广播 局域网遥控";
    /// <summary>
    /// Held for the whole life of a desktop window; a second launch that cannot create it brings
    /// the existing window forward instead of opening another.
    /// </summary>
    private const string WindowMutexName = @"Local\BroadcastStationDesktopWindow";
    /// <summary>
    /// Held around the health check and process start in EnsureServer, so two launches at once
    /// cannot both see no service and each start node.exe.
    /// </summary>
    private const string ServerMutexName = @"Local\BroadcastStationServerStartup";
    private const string ModeStandalone = "STANDALONE";
    private const string ModeServer = "SERVER";
    private const string ModeClient = "CLIENT";

    [STAThread]
    private static int Main(string[] args)
    {
        // DPI awareness is set before visual styles and before any window exists, because Windows
        // applies it per process and it must precede window creation.
        TryEnableDpiAwareness();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Read once up front so the catch block also knows whether a message box may be shown.
        bool silent = HasArgument(args, "--silent");
        try
        {
            // These switches run before APP_MODE is read, so they work in any mode.
            if (HasArgument(args, "--stop"))
            {
                return StopServer(!silent) ? 0 : 1;
            }

            if (HasArgument(args, "--cleanup-legacy-network"))
            {
                return RemoveLegacyFirewallRule(!silent) ? 0 : 1;
            }

            string appDirectory = GetAppDirectory();
            string envPath = Path.Combine(appDirectory, ".env");
            string appMode = ReadAppMode(envPath);

            // Exit code 0 means healthy. Client mode has no local service to probe, so this check
            // reports healthy there without probing.
            if (HasArgument(args, "--health"))
            {
                if (string.Equals(appMode, ModeClient, StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }

                int healthPort = ReadPort(envPath);
                return IsHealthy(healthPort) ? 0 : 1;
            }

            // Server mode never opens a window: it starts or confirms the background service and
            // shows an info box only when not silent.
            if (string.Equals(appMode, ModeServer, StringComparison.OrdinalIgnoreCase))
            {
                if (silent)
                {
                    return EnsureServer(false) ? 0 : 1;
                }
                if (!EnsureServer(true))
                {
                    return 1;
                }
                ShowInfo("校园广播服务已在后台运行。");
                return 0;
            }

            // Client mode starts no local service, and with --silent it does nothing and exits 0.
            if (string.Equals(appMode, ModeClient, StringComparison.OrdinalIgnoreCase))
            {
                if (silent)
                {
                    return 0;
                }
                bool createdClient;
                // Created with initial ownership; createdClient is false when another process in
                // this session already holds the name, and in that case this process does not own
                // it.
                using (Mutex mutex = new Mutex(true, WindowMutexName, out createdClient))
                {
                    if (!createdClient)
                    {
                        ActivateExistingWindow();
                        return 0;
                    }
                    string clientEndpoint = BuildClientEndpoint();
                    // Blocks until the window closes. BuildClientEndpoint may end the process with
                    // exit code 1 before this line if no host is configured.
                    Application.Run(new DesktopWindow(clientEndpoint));
                    // Keeps the mutex referenced until the message loop ends, so the name stays
                    // claimed while the window is open.
                    GC.KeepAlive(mutex);
                    return 0;
                }
            }

            // Standalone path, also reached for any unrecognized APP_MODE: in silent mode it only
            // ensures the service and reports the result as the exit code.
            if (silent)
            {
                return EnsureServer(false) ? 0 : 1;
            }

            bool createdMutex;
            using (Mutex mutex = new Mutex(true, WindowMutexName, out createdMutex))
            {
                if (!createdMutex)
                {
                    ActivateExistingWindow();
                    return 0;
                }
                // The service is ensured only after the window mutex is won, so a second launch
                // just brings the existing window forward and skips the startup wait.
                if (!EnsureServer(true))
                {
                    return 1;
                }
                int port = ReadPort(envPath);
                // The window targets the same loopback port from .env that EnsureServer probed.
                Application.Run(new DesktopWindow("http://127.0.0.1:" + port + "/"));
                GC.KeepAlive(mutex);
                return 0;
            }
        }
        catch (Exception ex)
        {
            // Any exception from the branches above ends here as exit code 1; under --silent no
            // message box appears, so scripted calls never block on a dialog.
            if (!silent)
            {
                ShowError("操作失败：" + ex.Message);
            }
            return 1;
        }
    }

    /// <summary>
    /// 客户端模式下构建远端服务器的访问地址。规范化为以 / 结尾的绝对 URL（http 或 https）。
    /// </summary>
    private static string BuildClientEndpoint()
    {
        string host = ReadEnvValue(Path.Combine(GetAppDirectory(), ".env"), "REMOTE_SERVER_HOST");
        // A missing or whitespace-only host shows an error and ends the whole process with exit
        // code 1 rather than returning to Main.
        if (string.IsNullOrWhiteSpace(host))
        {
            ShowError("当前为客户端模式，但未配置服务器地址。" + "\r\n" +
                      "请重新运行安装包，填写服务器 IP 后重试。");
            Environment.Exit(1);
            return null;
        }

        host = host.Trim();
        bool hasScheme = host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                         host.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        if (!hasScheme)
        {
            host = "http://" + host;
        }
        if (!host.EndsWith("/"))
        {
            host = host + "/";
        }
        return host;
    }

    /// <summary>
    /// Returns the mode trimmed and in upper case, so " client " gives "CLIENT". Empty, missing or
    /// unrecognized values such as "server2" fall back to STANDALONE.
    /// </summary>
    internal static string ReadAppMode(string envPath)
    {
        string value = ReadEnvValue(envPath, "APP_MODE");
        if (string.IsNullOrWhiteSpace(value))
        {
            return ModeStandalone;
        }
        value = value.Trim().ToUpperInvariant();
        if (value == ModeServer || value == ModeClient)
        {
            return value;
        }
        return ModeStandalone;
    }

    /// <summary>
    /// Returns the trimmed value of the first line that starts with KEY= (case-insensitive), and
    /// later duplicates are ignored. Quotes are not stripped, and "KEY = v" with a space before '='
    /// does not match. A missing file or empty key gives an empty string.
    /// </summary>
    internal static string ReadEnvValue(string envPath, string key)
    {
        if (!File.Exists(envPath) || string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }
        string prefix = key + "=";
        foreach (string rawLine in File.ReadAllLines(envPath))
        {
            string line = rawLine.Trim();
            if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return line.Substring(prefix.Length).Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns true once a service on the configured port passes IsHealthy, and starts
    /// runtime\node.exe app.js if none does; showErrors decides whether each failure pops up a
    /// message box.
    /// </summary>
    private static bool EnsureServer(bool showErrors)
    {
        string appDirectory = GetAppDirectory();
        string nodePath = Path.Combine(appDirectory, "runtime", "node.exe");
        string appScriptPath = Path.Combine(appDirectory, "app.js");
        int port = ReadPort(Path.Combine(appDirectory, ".env"));
        // The firewall rule is checked on every call, before the file check, and may raise an
        // elevation prompt when the existing rule does not mention this port.
        EnsureLanFirewallRule(port);

        if (!File.Exists(nodePath) || !File.Exists(appScriptPath))
        {
            if (showErrors)
            {
                ShowError("程序文件不完整，请重新安装。");
            }
            return false;
        }

        using (Mutex mutex = new Mutex(false, ServerMutexName))
        {
            bool lockTaken = false;
            try
            {
                try
                {
                    // Waits up to 10 s for another launch to finish its own check-and-start
                    // sequence.
                    lockTaken = mutex.WaitOne(TimeSpan.FromSeconds(10));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex, whose holder exited while owning it, is still acquired
                    // by this thread, so it counts as taken.
                    lockTaken = true;
                }

                if (!lockTaken)
                {
                    if (showErrors)
                    {
                        ShowError("服务启动等待超时，请稍后重试。");
                    }
                    return false;
                }
                // Checked under the lock, so if a concurrent launch has just finished starting the
                // service, this returns true without starting a second one.
                if (IsHealthy(port))
                {
                    return true;
                }
                // Something accepts connections on the port but did not pass the health probe, so
                // node is not started on it.
                if (IsPortInUse(port))
                {
                    if (showErrors)
                    {
                        ShowError("端口 " + port + " 已被其他程序占用，请先关闭占用端口的程序。");
                    }
                    return false;
                }

                // Makes sure the logs folder named by the error messages below exists before the
                // service starts.
                Directory.CreateDirectory(Path.Combine(appDirectory, "logs"));
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = nodePath;
                startInfo.Arguments = "\"app.js\"";
                startInfo.WorkingDirectory = appDirectory;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Only NODE_ENV is set explicitly; the child's other variables start as a copy of
                // this process's environment.
                startInfo.EnvironmentVariables["NODE_ENV"] = "production";

                Process process = Process.Start(startInfo);
                if (process == null)
                {
                    if (showErrors)
                    {
                        ShowError("无法启动服务。");
                    }
                    return false;
                }
                // Recorded for StopServer. Write failures are ignored because StopServer also
                // scans all processes for the same executable.
                WritePid(appDirectory, process.Id);

                // Polls every 250 ms for up to 120 rounds, about 30 s. If node exits early, the
                // wait ends at once as a failure.
                for (int i = 0; i < 120; i++)
                {
                    Thread.Sleep(250);
                    if (process.HasExited)
                    {
                        if (showErrors)
                        {
                            ShowError("服务启动失败，请查看 logs 目录中的日志。");
                        }
                        return false;
                    }
                    if (IsHealthy(port))
                    {
                        return true;
                    }
                }

                if (showErrors)
                {
                    ShowError("服务启动超时，请查看 logs 目录中的日志。");
                }
                return false;
            }
            finally
            {
                // Released only when acquired (the abandoned case included), because releasing a
                // mutex this thread does not own throws.
                if (lockTaken)
                {
                    mutex.ReleaseMutex();
                }
            }
        }
    }

    /// <summary>
    /// Stops the local service and returns true when /health no longer passes afterward. Targets
    /// are processes whose image path equals this install's runtime\node.exe. They come from
    /// server.pid and from a scan of all processes, so a stale PID reused by another program fails
    /// the path check and is left alone.
    /// </summary>
    private static bool StopServer(bool showMessage)
    {
        string appDirectory = GetAppDirectory();
        string pidPath = Path.Combine(appDirectory, "server.pid");
        int port = ReadPort(Path.Combine(appDirectory, ".env"));
        string expectedNodePath = Path.GetFullPath(Path.Combine(appDirectory, "runtime", "node.exe"));
        // A set, so the stored PID that the scan finds again is handled only once.
        HashSet<int> targets = new HashSet<int>();

        int storedPid;
        if (File.Exists(pidPath) && int.TryParse(SafeReadAllText(pidPath).Trim(), out storedPid))
        {
            if (IsOurNodeProcess(storedPid, expectedNodePath))
            {
                targets.Add(storedPid);
            }
        }

        foreach (int candidate in EnumerateProcessIds())
        {
            if (IsOurNodeProcess(candidate, expectedNodePath))
            {
                targets.Add(candidate);
            }
        }

        // A graceful shutdown is requested, and waited for, only when the service answers.
        // Force-killing follows only for targets still alive after the wait.
        bool healthyBefore = IsHealthy(port);
        if (healthyBefore)
        {
            RequestGracefulShutdown(port);
            WaitForTargetsExit(targets, expectedNodePath, 8000);
        }

        if (targets.Count > 0)
        {
            bool elevationTried = false;
            foreach (int pid in targets.ToList())
            {
                if (!IsProcessAlive(pid))
                {
                    continue;
                }
                // A plain forced tree kill comes first. Only when it fails, and only in
                // interactive calls, one elevated attempt is made per call, so at most one
                // elevation prompt appears and silent stops never show one.
                if (TaskKillTree(pid, false))
                {
                    continue;
                }
                if (showMessage && !elevationTried)
                {
                    elevationTried = true;
                    TaskKillTree(pid, true);
                }
            }
            // Gives the killed processes up to 6 s to disappear before the final health check.
            WaitForTargetsExit(targets, expectedNodePath, 6000);
        }

        // Success is judged by the health probe rather than by the process list, and server.pid is
        // removed only when the probe fails.
        bool healthyAfter = IsHealthy(port);
        if (!healthyAfter)
        {
            TryDelete(pidPath);
        }

        if (showMessage)
        {
            if (!healthyAfter)
            {
                // The "stopped" message appears when something was found or answering; otherwise
                // the "not running" message appears.
                ShowInfo(targets.Count > 0 || healthyBefore
                    ? "本机校园广播服务已停止。重新打开「校园广播」即可登录使用。"
                    : "服务未运行。");
            }
            else
            {
                ShowError("无法完全停止本机校园广播服务，请重启电脑后再试。");
            }
        }

        return !healthyAfter;
    }

    /// <summary>
    /// Any read failure yields an empty string, so an unreadable pid file simply fails
    /// int.TryParse.
    /// </summary>
    private static string SafeReadAllText(string path)
    {
        try
        {
            return File.ReadAllText(path) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// An empty path, meaning the process is gone or could not be opened, counts as not ours. Both
    /// paths come from Path.GetFullPath and are compared case-insensitively.
    /// </summary>
    private static bool IsOurNodeProcess(int processId, string expectedNodePath)
    {
        string imagePath = TryGetProcessImagePath(processId);
        if (string.IsNullOrEmpty(imagePath))
        {
            return false;
        }
        return string.Equals(imagePath, expectedNodePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any failure, such as GetProcessById throwing for an unknown PID, counts as not alive.
    /// </summary>
    private static bool IsProcessAlive(int processId)
    {
        try
        {
            using (Process process = Process.GetProcessById(processId))
            {
                return !process.HasExited;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prunes the caller's set in place every 200 ms, dropping PIDs whose image no longer matches,
    /// so on return the set holds only survivors. With 8000 ms this makes at most 40 checks.
    /// </summary>
    private static void WaitForTargetsExit(
        HashSet<int> targets,
        string expectedNodePath,
        int timeoutMs)
    {
        for (int elapsed = 0; elapsed < timeoutMs; elapsed += 200)
        {
            targets.RemoveWhere(delegate (int pid) { return !IsOurNodeProcess(pid, expectedNodePath); });
            // Stops early only once every target is gone. A server that no longer answers may still
            // be closing its database connections, so it is not treated as stopped.
            if (targets.Count == 0)
            {
                return;
            }
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// 向本机服务发送优雅关闭请求，避免直接杀进程导致数据库连接挂起。
    /// 失败时静默忽略，后续会走强制终止兜底。
    /// </summary>
    private static void RequestGracefulShutdown(int port)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                string.Format("http://127.0.0.1:{0}/api/internal/shutdown", port));
            request.Method = "POST";
            // Both limits are 2 s. The proxy is cleared so the loopback request does not go
            // through a system proxy.
            request.Timeout = 2000;
            request.ReadWriteTimeout = 2000;
            request.Proxy = null;
            request.ContentLength = 0;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    if (stream != null)
                    {
                        // Reads at most 64 bytes of the reply and ignores their content before
                        // everything is disposed.
                        stream.Read(new byte[64], 0, 64);
                    }
                }
            }
            catch
            {
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs taskkill /F /T to force-end the process and its child processes, waiting up to 15 s.
    /// The elevated variant needs shell execute with runas, which cannot redirect output, so
    /// redirection is switched off. Exit codes 0 and 128 count as success; a timeout, start failure
    /// or exception returns false.
    /// </summary>
    private static bool TaskKillTree(int processId, bool elevate)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Path.Combine(Environment.SystemDirectory, "taskkill.exe");
            psi.Arguments = "/F /T /PID " + processId;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            if (elevate)
            {
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.RedirectStandardOutput = false;
                psi.RedirectStandardError = false;
            }
            using (Process killer = Process.Start(psi))
            {
                if (killer == null)
                {
                    return false;
                }
                if (!killer.WaitForExit(15000))
                {
                    try { killer.Kill(); } catch { }
                    return false;
                }
                return killer.ExitCode == 0 || killer.ExitCode == 128;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The code treats a completely filled buffer as possibly truncated and doubles it until
    /// bytesUsed falls below capacity: 1024 entries (4096 bytes), then 2048, and so on. Each id
    /// takes 4 bytes, and zero entries are skipped. A failed call returns an empty list, and
    /// StopServer then relies on server.pid alone.
    /// </summary>
    private static List<int> EnumerateProcessIds()
    {
        int[] buffer = new int[1024];
        int bytesUsed;
        while (true)
        {
            if (!NativeMethods.EnumProcesses(buffer, buffer.Length * 4, out bytesUsed))
            {
                return new List<int>();
            }
            if (bytesUsed < buffer.Length * 4)
            {
                break;
            }
            buffer = new int[buffer.Length * 2];
        }

        int count = bytesUsed / 4;
        List<int> result = new List<int>(count);
        for (int i = 0; i < count; i++)
        {
            if (buffer[i] != 0)
            {
                result.Add(buffer[i]);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the executable's full path, or an empty string when the process cannot be opened or
    /// queried. Once the handle is opened it is closed in the finally block, and capacity is passed
    /// in and out as a character count.
    /// </summary>
    private static string TryGetProcessImagePath(int processId)
    {
        IntPtr handle = NativeMethods.OpenProcess(
            0x1000,
            false,
            processId);
        if (handle == IntPtr.Zero)
        {
            return string.Empty;
        }
        try
        {
            StringBuilder sb = new StringBuilder(1024);
            int capacity = sb.Capacity;
            if (NativeMethods.QueryFullProcessImageName(handle, 0, sb, ref capacity))
            {
                try
                {
                    return Path.GetFullPath(sb.ToString());
                }
                catch
                {
                    return sb.ToString();
                }
            }
        }
        catch
        {
        }
        finally
        {
            try
            {
                NativeMethods.CloseHandle(handle);
            }
            catch
            {
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// 通过 UAC 请求管理员权限创建防火墙入站规则，单次操作完成。
    /// 规则放行当前服务端监听的端口，已有规则不含该端口时会重新添加。
    /// </summary>
    private static void EnsureLanFirewallRule(int port)
    {
        string netshPath = Path.Combine(Environment.SystemDirectory, "netsh.exe");
        if (!File.Exists(netshPath))
        {
            return;
        }

        try
        {
            ProcessStartInfo checkInfo = new ProcessStartInfo();
            checkInfo.FileName = netshPath;
            checkInfo.Arguments = string.Format(
                "advfirewall firewall show rule name=\"{0}\"", LanFirewallRuleName);
            checkInfo.UseShellExecute = false;
            checkInfo.CreateNoWindow = true;
            checkInfo.RedirectStandardOutput = true;
            checkInfo.RedirectStandardError = true;

            using (Process checkProcess = Process.Start(checkInfo))
            {
                if (checkProcess == null) return;
                // Output is read to the end before waiting, so a full pipe cannot stall netsh.
                string output = checkProcess.StandardOutput.ReadToEnd();
                checkProcess.WaitForExit(4000);
                // If netsh is still running after 4 s, it is killed and no rule is added.
                if (!checkProcess.HasExited)
                {
                    try { checkProcess.Kill(); } catch { }
                    return;
                }
                // A rule exists and its listing contains the port digits, so nothing is added. Any
                // other outcome, including an exception in the check, falls through to the add
                // step.
                if (checkProcess.ExitCode == 0 && output.IndexOf(port.ToString(), StringComparison.Ordinal) >= 0)
                {
                    return;
                }
            }
        }
        catch
        {
        }

        try
        {
            ProcessStartInfo addInfo = new ProcessStartInfo();
            addInfo.FileName = netshPath;
            addInfo.Arguments = string.Format(
                "advfirewall firewall add rule name=\"{0}\" dir=in action=allow protocol=TCP localport={1} profile=any",
                LanFirewallRuleName, port);
            // runas through shell execute raises the elevation prompt. Errors, such as a declined
            // prompt, are swallowed, and the wait is capped at 20 s.
            addInfo.Verb = "runas";
            addInfo.UseShellExecute = true;
            addInfo.WindowStyle = ProcessWindowStyle.Hidden;

            using (Process process = Process.Start(addInfo))
            {
                if (process == null) return;
                process.WaitForExit(20000);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A nonzero exit from show is taken to mean the legacy rule is absent, which counts as
    /// success. If the elevated delete cannot start (a declined prompt raises Win32Exception), the
    /// method returns false. Exceptions from the check step are not caught here and reach Main's
    /// handler. Neither wait has a timeout.
    /// </summary>
    private static bool RemoveLegacyFirewallRule(bool showMessage)
    {
        string netshPath = Path.Combine(Environment.SystemDirectory, "netsh.exe");

        ProcessStartInfo checkInfo = new ProcessStartInfo();
        checkInfo.FileName = netshPath;
        checkInfo.Arguments = string.Format(
            "advfirewall firewall show rule name=\"{0}\"", LegacyFirewallRuleName);
        checkInfo.UseShellExecute = false;
        checkInfo.CreateNoWindow = true;

        using (Process checkProcess = Process.Start(checkInfo))
        {
            if (checkProcess == null) return false;
            checkProcess.WaitForExit();
            if (checkProcess.ExitCode != 0) return true;
        }

        ProcessStartInfo deleteInfo = new ProcessStartInfo();
        deleteInfo.FileName = netshPath;
        deleteInfo.Arguments = string.Format(
            "advfirewall firewall delete rule name=\"{0}\"", LegacyFirewallRuleName);
        deleteInfo.Verb = "runas";
        deleteInfo.UseShellExecute = true;
        deleteInfo.WindowStyle = ProcessWindowStyle.Hidden;

        Process process;
        try
        {
            process = Process.Start(deleteInfo);
        }
        catch (Win32Exception)
        {
            return false;
        }

        using (process)
        {
            if (process == null) return false;
            process.WaitForExit();
            bool ok = process.ExitCode == 0;
            if (showMessage)
            {
                ShowInfo(ok ? "已完成旧版网络配置清理。" : "旧版网络配置未能完全清理。");
            }
            return ok;
        }
    }

    /// <summary>
    /// Healthy means loopback /health answers within 500 ms and its body contains "dataService" in
    /// quotes. Error statuses count too, because the body of a WebException response is checked the
    /// same way, so a 503 reply that lists dataService still passes. Connection failures and
    /// timeouts return false.
    /// </summary>
    private static bool IsHealthy(int port)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/health");
        request.Method = "GET";
        request.Timeout = 500;
        request.ReadWriteTimeout = 500;
        request.Proxy = null;

        try
        {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd().IndexOf("\"dataService\"", StringComparison.Ordinal) >= 0;
            }
        }
        catch (WebException ex)
        {
            HttpWebResponse response = ex.Response as HttpWebResponse;
            if (response == null)
            {
                return false;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd().IndexOf("\"dataService\"", StringComparison.Ordinal) >= 0;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries a loopback TCP connect for up to 500 ms, and a completed connect means something
    /// listens. A refused connection makes EndConnect throw, which returns false, and a timeout
    /// also returns false.
    /// </summary>
    private static bool IsPortInUse(int port)
    {
        try
        {
            using (TcpClient client = new TcpClient())
            {
                IAsyncResult async = client.BeginConnect("127.0.0.1", port, null, null);
                bool success = async.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(500));
                if (!success)
                {
                    return false;
                }
                client.EndConnect(async);
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The first PORT= line with an integer from 1 to 65535 wins, and invalid values are skipped.
    /// Example: "PORT=abc" followed by "PORT=3000" gives 3000. No file, or no valid line, gives
    /// 2022.
    /// </summary>
    internal static int ReadPort(string envPath)
    {
        if (!File.Exists(envPath))
        {
            return 2022;
        }
        foreach (string rawLine in File.ReadAllLines(envPath))
        {
            string line = rawLine.Trim();
            if (!line.StartsWith("PORT=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            int parsedPort;
            if (int.TryParse(line.Substring(5).Trim(), out parsedPort) && parsedPort > 0 && parsedPort <= 65535)
            {
                return parsedPort;
            }
        }
        return 2022;
    }

    /// <summary>
    /// Trailing separators are removed, and callers join paths with Path.Combine.
    /// </summary>
    internal static string GetAppDirectory()
    {
        return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Looks for another process with this executable's name that has a main window, then restores
    /// it and brings it forward, stopping at the first match. If none has a window yet, nothing
    /// happens and the caller still exits.
    /// </summary>
    private static void ActivateExistingWindow()
    {
        string processName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
        int currentPid = Process.GetCurrentProcess().Id;
        foreach (Process process in Process.GetProcessesByName(processName))
        {
            if (process.Id == currentPid)
            {
                continue;
            }
            if (process.MainWindowHandle != IntPtr.Zero)
            {
                NativeMethods.ShowWindowAsync(process.MainWindowHandle, 9);
                NativeMethods.SetForegroundWindow(process.MainWindowHandle);
                return;
            }
        }
    }

    /// <summary>
    /// Overwrites server.pid with the decimal PID and ignores any write error.
    /// </summary>
    private static void WritePid(string appDirectory, int pid)
    {
        try
        {
            File.WriteAllText(Path.Combine(appDirectory, "server.pid"), pid.ToString());
        }
        catch
        {
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Case-insensitive exact match, so "--SILENT" counts but "--silent=1" does not.
    /// </summary>
    private static bool HasArgument(string[] args, string expected)
    {
        foreach (string arg in args)
        {
            if (string.Equals(arg, expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    internal static void ShowInfo(string message)
    {
        MessageBox.Show(message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    internal static void ShowError(string message)
    {
        MessageBox.Show(message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Tries the per-monitor V2 context first. If that entry point is missing, it falls back to
    /// SetProcessDPIAware, and every other failure is ignored.
    /// </summary>
    private static void TryEnableDpiAwareness()
    {
        try
        {
            IntPtr perMonitorV2 = new IntPtr(-4);
            NativeMethods.SetProcessDpiAwarenessContext(perMonitorV2);
        }
        catch (EntryPointNotFoundException)
        {
            try
            {
                NativeMethods.SetProcessDPIAware();
            }
            catch
            {
            }
        }
        catch (DllNotFoundException)
        {
        }
        catch
        {
        }
    }
}
