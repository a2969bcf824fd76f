using System;
using System.IO;
using Xunit;

public class HostProcessTests
{
    const string EchoScript = @"
        using WelviRex;
        namespace Custom {
            public class Script {
                public string ZalneriaName => ""Echo"";
                public string ZalneriaDescription => ""Doubles what it gets"";
                public void Main(string[] args) {
                    Logger.Log(LogLevel.Error, ""Echo"", ""Echo started"");
                    var port = Zalneria.CreatePort(""Echo"", 40, ZalneriaDatatype.Int32Signed);
                    var input = Zalneria.CreateChannel(""In"", 1);
                    var output = Zalneria.CreateChannel(""Out"", 2);
                    input.ValueSet += (s, e) => {
                        Logger.Log(LogLevel.Error, ""Echo"", ""Echo got "" + e.Value);
                        output.Value = (int)e.Value * 2;
                    };
                    port.Add(input);
                    port.Add(output);
                    Zalneria.Add(port);
                    Zalneria.Save();
                }
            }
        }";

    static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "AV Stumpfl", "Pixera", "Zalneria2", "avahi-zalneria", "Logs");

    [Fact]
    public void HostRunsTheScriptAsANodeThatGetsWritesFromTheNetwork()
    {
        using (var host = new HostProcess(EchoScript, "1401"))
        {
            host.WaitFor("create_node 4097 \"Echo\" \"Glue\" \"Doubles what it gets\"");
            host.WaitFor("add_channel 40 2 \"Out\"");
            host.WaitFor("save ");
            Assert.Contains("name=\"In\"", File.ReadAllText(Path.Combine(host.Folder, "Zalneria", "node.xml")));

            Assert.Equal("ok", host.Write(40, 1, "21"));
            host.WaitFor("value 40 2 42");
            Assert.Equal("error: no such channel", host.Write(40, 9, "1"));
            Assert.DoesNotContain(host.Output, line => line.Contains("Script started."));
        }
    }

    [Fact]
    public void ScriptThatThrowsIsLoggedAsFatalAndTheNodeShutDown()
    {
        Directory.CreateDirectory(LogFolder);
        string logFile = Path.Combine(LogFolder, "log.txt");
        File.WriteAllText(logFile, new string('x', 1024 * 1024 + 1));
        string marker = Guid.NewGuid().ToString();
        string script = @"
            namespace Custom {
                public class Script {
                    public async System.Threading.Tasks.Task Main(string[] args) {
                        await System.Threading.Tasks.Task.Delay(10);
                        throw new System.InvalidOperationException(""" + marker + @""");
                    }
                }
            }";
        using (var host = new HostProcess(script, "1401", "-v"))
        {
            Assert.True(host.WaitForExit(60));
            host.WaitFor("===START INNER EXCEPTIONS===");
            host.WaitFor("exit");
            Assert.True(new FileInfo(logFile + ".old").Length > 1024 * 1024);
            string log = File.ReadAllText(logFile);
            Assert.Contains("Fatal\tProgram", log);
            Assert.Contains("InvalidOperationException: " + marker, log);
            Assert.DoesNotContain("Script started.", log);
        }
    }
}
