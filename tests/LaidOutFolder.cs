/*
 * Builds a throwaway copy of the installed layout: the launcher assembly, whatever stubs/layout
 * places there, and a .env with a free port. Tests then run the launcher under mono in that
 * folder. NodeProcesses finds this folder's node by scanning /proc and resolving each exe link
 * with libc readlink, so the class works only on Linux. Dispose ends those processes before it
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// A folder laid out by stubs/layout beside a copy of the built launcher, with its own .env and a
/// free port, where the launcher runs as its users run it: mono BroadcastStation.exe in that folder.
/// Disposing it ends every node that runs from its runtime/node.exe.
/// </summary>
internal sealed class LaidOutFolder : IDisposable
{
    internal LaidOutFolder(string env)
    {
        // The "N" format gives 32 hex digits with no dashes, so each instance gets its own folder.
        Folder = Path.Combine(Path.GetTempPath(), "broadcast-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        File.Copy(typeof(Launcher).Assembly.Location, FileIn("BroadcastStation.exe"));
        // The layout script gets the folder path, quoted, as its only argument and runs inside it.
        // A nonzero exit aborts the constructor.
        if (RunProcess(Path.Combine(FindStubs(), "layout"), "\"" + Folder + "\"", Folder) != 0)
        {
            throw new InvalidOperationException("stubs/layout failed");
        }
        Port = TestPages.FreePort();
        WriteEnv(env);
    }

    /// <summary>
    /// readlink returns the number of bytes it wrote, with no terminating null, or -1 on error. The
    /// caller therefore decodes exactly length bytes.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int readlink(string path, byte[] buffer, int size);

    internal string Folder { get; private set; }

    internal int Port { get; private set; }

    internal string NodePath
    {
        get { return FileIn(Path.Combine("runtime", "node.exe")); }
    }

    internal string FileIn(string name)
    {
        return Path.Combine(Folder, name);
    }

    internal void WriteEnv(string env)
    {
        // Rewrites the whole file each time and appends PORT after the given text, so a PORT line
        // inside env comes first.
        File.WriteAllText(FileIn(".env"), env + "\nPORT=" + Port + "\n");
    }

    internal int Run(string arguments)
    {
        return RunProcess("mono", "BroadcastStation.exe " + arguments, Folder);
    }

    internal Process Start(string fileName, string arguments)
    {
        return StartIn(fileName, arguments, Folder);
    }

    /// <summary>The live processes whose image is this folder's runtime/node.exe.</summary>
    internal List<int> NodeProcesses()
    {
        List<int> result = new List<int>();
        foreach (string directory in Directory.GetDirectories("/proc"))
        {
            int pid;
            // Skips entries such as self that are not numbers, and also processes that are zombies
            // or already gone.
            if (!int.TryParse(Path.GetFileName(directory), out pid) || !IsRunning(pid))
            {
                continue;
            }
            byte[] target = new byte[4096];
            int length = readlink(Path.Combine(directory, "exe"), target, target.Length);
            // Compares the full resolved path, so a node.exe in another test's folder is never
            // counted.
            if (length > 0 && Encoding.UTF8.GetString(target, 0, length) == NodePath)
            {
                result.Add(pid);
            }
        }
        return result;
    }

    /// <summary>A zombie has ended; it only waits for its parent to collect it.</summary>
    internal static bool IsRunning(int pid)
    {
        try
        {
            string stat = File.ReadAllText("/proc/" + pid + "/stat");
            // stat reads "pid (name) state ...". The name may itself contain ')', so the last one
            // is used. In "1234 (node) S 1", the character two places after ')' is S.
            return stat[stat.LastIndexOf(')') + 2] != 'Z';
        }
        catch
        {
            // A stat file that has vanished, because the process ended, counts as not running.
            return false;
        }
    }

    internal static int RunProcess(string fileName, string arguments, string workingDirectory)
    {
        using (Process process = StartIn(fileName, arguments, workingDirectory))
        {
            // Waits at most 60 seconds, then kills the process and throws instead of returning an
            // exit code.
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                throw new TimeoutException(fileName + " " + arguments + " did not exit");
            }
            return process.ExitCode;
        }
    }

    public void Dispose()
    {
        // Errors are ignored because a process can exit between the scan and the kill.
        foreach (int pid in NodeProcesses())
        {
            try
            {
                Process.GetProcessById(pid).Kill();
            }
            catch
            {
            }
        }
        try
        {
            Directory.Delete(Folder, true);
        }
        catch
        {
        }
    }

    private static string FindStubs()
    {
        DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "stubs", "layout")))
        {
            directory = directory.Parent;
        }
        return Path.Combine(directory.FullName, "stubs");
    }

    private static Process StartIn(string fileName, string arguments, string workingDirectory)
    {
        ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
        info.WorkingDirectory = workingDirectory;
        // With the shell not used, the program starts directly, with WorkingDirectory as its
        // current directory.
        info.UseShellExecute = false;
        return Process.Start(info);
    }
}
