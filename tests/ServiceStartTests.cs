/*
 * Runs the built launcher under mono in laid-out folders and judges it only from outside: exit
 * codes, files it writes such as server.pid and logs, and the node processes left running. Sharing
 * the collection with StopAndFirewallTests stops xUnit from running these launcher tests in
 * parallel with each other.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[Collection("launcher processes")]
public class ServiceStartTests
{
    [Fact]
    public void Standalone_start_runs_the_service_and_opens_its_console_with_the_token()
    {
        // The launcher is started without waiting, because in standalone mode it keeps running
        // while its window is open.
        using (LaidOutFolder folder = new LaidOutFolder("APP_MODE=STANDALONE"))
        using (Process launcher = folder.Start("mono", "BroadcastStation.exe"))
        {
            try
            {
                string requestLog = folder.FileIn(Path.Combine("logs", "requests.log"));
                string tokenPath = folder.FileIn(Path.Combine("logs", "window_token"));
                Stopwatch watch = Stopwatch.StartNew();
                bool opened = false;
                // Polls every 250 ms for up to 40 seconds, stopping early if the launcher exits.
                // The page is opened once the request log holds a GET of / whose wt query equals
                // the trimmed token file.
                while (!opened && watch.Elapsed < TimeSpan.FromSeconds(40) && !launcher.HasExited)
                {
                    Thread.Sleep(250);
                    opened = File.Exists(requestLog) && File.Exists(tokenPath)
                        && File.ReadAllText(requestLog).Contains("GET /?wt=" + File.ReadAllText(tokenPath).Trim() + "\n");
                }
                Assert.True(opened, "the window did not open / with the service's token");
                Assert.Single(folder.NodeProcesses());
            }
            finally
            {
                // The launcher does not end by itself here, so it is killed even when an assertion
                // failed.
                if (!launcher.HasExited)
                {
                    launcher.Kill();
                }
            }
        }
    }

    [Fact]
    public void Silent_server_start_leaves_the_service_running_with_its_pid()
    {
        using (LaidOutFolder folder = new LaidOutFolder("APP_MODE=SERVER"))
        {
            // server.pid must hold exactly the pid of the single node found, with nothing else in
            // the file.
            Assert.Equal(0, folder.Run("--silent"));
            int node = Assert.Single(folder.NodeProcesses());
            Assert.Equal(node.ToString(), File.ReadAllText(folder.FileIn("server.pid")));
            Assert.Equal(0, folder.Run("--health"));
        }
    }

    [Fact]
    public void Health_fails_with_nothing_on_the_port_except_in_client_mode()
    {
        using (LaidOutFolder folder = new LaidOutFolder("APP_MODE=SERVER"))
        {
            // Nothing listens on the folder's port. Server mode reports that as failure, while
            // client mode still returns 0 for the same port.
            Assert.Equal(1, folder.Run("--health"));
            folder.WriteEnv("APP_MODE=CLIENT");
            Assert.Equal(0, folder.Run("--health"));
        }
    }

    [Fact]
    public void Start_fails_without_node_on_a_foreign_port_and_when_node_exits_at_once()
    {
        using (LaidOutFolder folder = new LaidOutFolder("APP_MODE=SERVER"))
        {
            string node = folder.NodePath;
            // With node.exe moved away, start fails. It is moved back so the next cases have a
            // runtime.
            File.Move(node, node + ".moved");
            Assert.Equal(1, folder.Run("--silent"));
            File.Move(node + ".moved", node);

            // A program that takes connections but never answers /health holds the port.
            TcpListener foreign = new TcpListener(IPAddress.Loopback, folder.Port);
            // The listener accepts connections but never replies, so the port is taken without a
            // healthy service. Start then fails and writes no server.pid.
            foreign.Start();
            try
            {
                Assert.Equal(1, folder.Run("--silent"));
                Assert.False(File.Exists(folder.FileIn("server.pid")));
            }
            finally
            {
                foreign.Stop();
            }

            // An app.js that throws makes node exit at once. Start returns 1, server.pid is still
            // written, and no node remains.
            File.WriteAllText(folder.FileIn("app.js"), "throw new Error('broken service');\n");
            Assert.Equal(1, folder.Run("--silent"));
            Assert.True(File.Exists(folder.FileIn("server.pid")));
            Assert.Empty(folder.NodeProcesses());
        }
    }
}
