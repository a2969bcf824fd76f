using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// The host, started as its users start it: mono avahi-zalneria.exe in a folder that holds CustomScript.cs,
/// its protocol stand-in listening on a port of its own.
/// </summary>
public sealed class HostProcess : IDisposable
{
    public static readonly string BinFolder = Path.GetDirectoryName(typeof(HostProcess).Assembly.Location);

    readonly Process process;
    readonly List<string> lines = new List<string>();

    public string Folder { get; }
    public int StandInPort { get; } = FreePort();

    public HostProcess(string script, params string[] args)
    {
        Folder = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "CustomScript.cs"), script);
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(BinFolder, "avahi-zalneria.exe") + "\" " + string.Join(" ", args))
        {
            WorkingDirectory = Folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.EnvironmentVariables["ZALNERIA_STANDIN_PORT"] = StandInPort.ToString();
        process = Process.Start(start);
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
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

    /// <summary>Waits for a line of output that holds the text, seen after the given number of lines.</summary>
    public string WaitFor(string text, int after = 0, int seconds = 30)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        lock (lines)
        {
            while (true)
            {
                var line = lines.Skip(after).FirstOrDefault(l => l.Contains(text));
                if (line != null)
                    return line;
                var left = until - DateTime.Now;
                if (left <= TimeSpan.Zero)
                    throw new TimeoutException("No line with '" + text + "' in:\n" + string.Join("\n", lines.Skip(after)));
                Monitor.Wait(lines, left);
            }
        }
    }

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
