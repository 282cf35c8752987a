/*
 * Covers --stop and the firewall rules against laid-out folders. The netsh.exe in the folder keeps
 * its rules in firewall-rules.txt, so tests read that file and call netsh directly to add or show
 * rules. Stop is checked for a service the launcher started, for a node the test started itself,
 * and for a service that takes a second to shut down.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

[Collection("launcher processes")]
public class StopAndFirewallTests
{
    private const string LanRule = "校园广播 局域网遥控";
    private const string LegacyRule = "校园广播系统";

    /// <summary>
    /// Returns netsh's exit code. These tests read 0 as the rule existing and 1 as it being absent.
    /// </summary>
    private static int ShowRule(LaidOutFolder folder, string name)
    {
        return LaidOutFolder.RunProcess(folder.FileIn("netsh.exe"), "advfirewall firewall show rule name=\"" + name + "\"", folder.Folder);
    }

    [Fact]
    public void Stop_shuts_the_running_service_down()
    {
        using (LaidOutFolder folder = new LaidOutFolder("APP_MODE=SERVER"))
        {
            Assert.Equal(0, folder.Run("--silent"));
            int node = int.Parse(File.ReadAllText(folder.FileIn("server.pid")));

            // After stop, the node is gone, server.pid is deleted and health fails.
            Assert.Equal(0, folder.Run("--stop --silent"));
            Assert.False(LaidOutFolder.IsRunning(node));
            Assert.False(File.Exists(folder.FileIn("server.pid")));
            Assert.Equal(1, folder.Run("--health"));
        }
    }

    [Fact]
    public void Stop_kills_our_node_when_it_does_not_answer()
    {
        using (LaidOutFolder folder = new LaidOutFolder("APP_MODE=SERVER"))
        using (Process node = folder.Start(folder.NodePath, "-e \"setInterval(function () {}, 1000)\""))
        {
            Assert.Equal(0, folder.Run("--stop --silent"));
            Assert.True(node.WaitForExit(5000));
        }
    }

    [Fact]
    public void Stop_waits_while_the_service_closes_down_after_it_stops_answering()
    {
        // Stops listening on the shutdown request, then exits after a second of closing down.
        string service = "const s = require('http').createServer(function (q, r) { r.end(JSON.stringify({ dataService: 1 }));"
            + " if (q.method === 'POST') { s.close(); s.closeAllConnections();"
            + " setTimeout(function () { require('fs').writeFileSync('closed', ''); process.exit(0); }, 1000); } }).listen({0}, '127.0.0.1')";
        using (LaidOutFolder folder = new LaidOutFolder("APP_MODE=SERVER"))
        {
            // Replace is used rather than string.Format, because the JavaScript's own braces would
            // make Format throw.
            File.WriteAllText(folder.FileIn("app.js"), service.Replace("{0}", folder.Port.ToString()));
            Assert.Equal(0, folder.Run("--silent"));
            // The closed file is written just before the service exits, so it exists only if stop
            // waited the second instead of killing the service.
            Assert.Equal(0, folder.Run("--stop --silent"));
            Assert.True(File.Exists(folder.FileIn("closed")), "the service was killed before it closed down");
        }
    }

    [Fact]
    public void Server_start_adds_the_lan_rule_again_for_a_new_port()
    {
        using (LaidOutFolder folder = new LaidOutFolder("APP_MODE=SERVER"))
        {
            // Before any start, the LAN rule does not exist.
            Assert.Equal(1, ShowRule(folder, LanRule));
            Assert.Equal(0, folder.Run("--silent"));
            string firstPort = folder.Port.ToString();
            // Rules are stored one per line with tab-separated fields, so the tab keeps port 2022
            // from also matching 20220.
            Assert.Contains("localport=" + firstPort + "\t", File.ReadAllText(folder.FileIn("firewall-rules.txt")));

            // The first PORT= line wins over the one WriteEnv appends.
            int secondPort = TestPages.FreePort();
            // folder.Port stays the same here, while the launcher now reads secondPort from the
            // earlier line.
            folder.WriteEnv("APP_MODE=SERVER\nPORT=" + secondPort);
            Assert.Equal(0, folder.Run("--silent"));
            Assert.Contains("localport=" + secondPort + "\t", File.ReadAllText(folder.FileIn("firewall-rules.txt")));
        }
    }

    [Fact]
    public void Cleanup_deletes_only_the_legacy_rule()
    {
        using (LaidOutFolder folder = new LaidOutFolder("APP_MODE=SERVER"))
        {
            // {0} takes the rule name. Both rules use port 2022.
            string add = "advfirewall firewall add rule name=\"{0}\" dir=in action=allow protocol=TCP localport=2022 profile=any";
            Assert.Equal(0, LaidOutFolder.RunProcess(folder.FileIn("netsh.exe"), string.Format(add, LanRule), folder.Folder));
            Assert.Equal(0, folder.Run("--cleanup-legacy-network --silent"));
            // With only the LAN rule present, cleanup leaves it in place.
            Assert.Equal(0, ShowRule(folder, LanRule));

            Assert.Equal(0, LaidOutFolder.RunProcess(folder.FileIn("netsh.exe"), string.Format(add, LegacyRule), folder.Folder));
            Assert.Equal(0, folder.Run("--cleanup-legacy-network --silent"));
            // The legacy rule is removed and the LAN rule is kept.
            Assert.Equal(1, ShowRule(folder, LegacyRule));
            Assert.Equal(0, ShowRule(folder, LanRule));
        }
    }
}
