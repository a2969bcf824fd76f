using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>A program run under mono in a folder of its own, its output collected line by line.</summary>
public class RunningProcess : IDisposable
{
    public static readonly string BinFolder = Path.GetDirectoryName(typeof(RunningProcess).Assembly.Location);

    readonly Process process;
    readonly List<string> lines = new List<string>();

    public string Folder { get; }

    public RunningProcess(string exe, string folder, IDictionary<string, string> environment, params string[] args)
    {
        Folder = folder;
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(BinFolder, exe) + "\" " + string.Join(" ", args))
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var variable in environment)
            start.EnvironmentVariables[variable.Key] = variable.Value;
        process = Process.Start(start);
        DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public string[] Output
    {
        get { lock (lines) return lines.ToArray(); }
    }

    /// <summary>Waits for a line of output that holds the text, after the given number of lines; returns its index.</summary>
    public int WaitFor(string text, int after = 0, int seconds = 30)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        lock (lines)
        {
            while (true)
            {
                int index = lines.FindIndex(after, l => l.Contains(text));
                if (index >= 0)
                    return index;
                var left = until - DateTime.Now;
                if (left <= TimeSpan.Zero)
                    throw new TimeoutException("No line with '" + text + "' in:\n" + string.Join("\n", lines.Skip(after)));
                Monitor.Wait(lines, left);
            }
        }
    }

    public bool WaitForExit(int seconds)
    {
        return process.WaitForExit(seconds * 1000);
    }

    public void Dispose()
    {
        if (!process.HasExited)
            process.Kill();
        process.WaitForExit();
    }
}

/// <summary>
/// The host, started as its users start it: mono avahi-zalneria.exe in a folder that holds CustomScript.cs,
/// its protocol stand-in listening on a port of its own.
/// </summary>
public sealed class HostProcess : RunningProcess
{
    public HostProcess(string script, params string[] args) : this(WithScript(script), FreePort(), args)
    {
    }

    HostProcess(string folder, int standInPort, string[] args)
        : base("avahi-zalneria.exe", folder, new Dictionary<string, string> { ["ZALNERIA_STANDIN_PORT"] = standInPort.ToString() }, args)
    {
        StandInPort = standInPort;
    }

    static string WithScript(string script)
    {
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "CustomScript.cs"), script);
        return folder;
    }

    public int StandInPort { get; }

    /// <summary>Writes a channel as another node would, through the protocol stand-in; returns its answer.</summary>
    public string Write(int port, uint channel, string value)
    {
        using (var client = new TcpClient("127.0.0.1", StandInPort))
        using (var reader = new StreamReader(client.GetStream()))
        {
            var line = System.Text.Encoding.UTF8.GetBytes($"write {port} {channel} {value}\n");
            client.GetStream().Write(line, 0, line.Length);
            return reader.ReadLine();
        }
    }
}
