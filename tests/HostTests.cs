using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using WelviRex;
using Xunit;

public class HostTests
{
    [Fact]
    public void ScriptCompilesItsCodeReadsItsNamesAndRunsItsMain()
    {
        var script = new Script(@"
            namespace Custom {
                public class Script {
                    public string ZalneriaName => ""Test"";
                    public string ZalneriaType => ""Tester"";
                    public void Main(string[] args) { System.Environment.SetEnvironmentVariable(""SCRIPT_MAIN"", string.Join("","", args)); }
                }
            }");
        Assert.Equal("Test", script.ZalneriaName);
        Assert.Equal("Tester", script.ZalneriaType);
        Assert.Equal("Glue", script.ZalneriaDescription);
        script.Main(new[] { "1401", "v" });
        Assert.Equal("1401,v", Environment.GetEnvironmentVariable("SCRIPT_MAIN"));
    }

    [Fact]
    public void ScriptThatDoesNotCompileThrowsTheCompilerMessages()
    {
        var error = Assert.ThrowsAny<Exception>(() => new Script("namespace Custom { public class Script { int x = \"text\"; } }"));
        Assert.Contains("CS0029", error.Message);
    }

    [Fact]
    public void ChannelValueFollowsItsDatatype()
    {
        var port = new Port("Port", 0x7001, ZalneriaDatatype.Int32Signed);
        var channel = new Channel("Channel", 1);
        port.Add(channel);
        channel.Value = 5;
        Assert.Throws<OverflowException>(() => channel.Value = 1L << 40);
        Assert.Equal(5, channel.Value);
        Assert.Throws<ArgumentException>(() => channel.Value = "text");
        Assert.Throws<ArgumentException>(() => channel.Value = 1.5f);
        Assert.Throws<ArgumentException>(() => channel.Datatype = ZalneriaDatatype.Float);

        channel.Min = -10;
        channel.Datatype = ZalneriaDatatype.String;
        Assert.Equal(0, channel.Min);
        Assert.Throws<ArgumentException>(() => channel.Value = 5);
        channel.Value = "text";

        port.Datatype = ZalneriaDatatype.Float;
        channel.Datatype = null;
        channel.Value = 1.5f;
        Assert.Equal(-10, channel.Min);
    }

    [Fact]
    public void PortRefusesToRemoveWhatItDoesNotHoldAndCountsItsLevel()
    {
        var root = new Port("Root");
        var child = new Port("Child");
        var grandchild = new Port("Grandchild");
        root.Add(child);
        child.Add(grandchild);
        Assert.Equal(0, root.GetPortLevel());
        Assert.Equal(2, grandchild.GetPortLevel());
        Assert.Same(grandchild, root.FindPort(grandchild.Address));

        Assert.Throws<ArgumentException>(() => root.Remove(grandchild));
        Assert.Throws<ArgumentException>(() => root.Remove(new Channel("Stray")));
        child.Remove(grandchild);
        Assert.Equal(0, grandchild.GetPortLevel());
    }

    [Fact]
    public void MultiValueWriteIsSpreadOverThePortsChannelsFromTheOneWritten()
    {
        var port = new Port("Port", 0x7002, ZalneriaDatatype.Int16Signed);
        var values = new BlockingCollection<string>();
        foreach (var name in new[] { "A", "B", "C" })
        {
            var channel = new Channel(name, (uint)name[0]);
            channel.ValueSet += (s, e) => values.Add(name + "=" + e.Value + (e.ChangedExternally ? "" : "!"));
            port.Add(channel);
        }
        IntPtr buffer = Marshal.AllocHGlobal(4);
        Marshal.Copy(new byte[] { 0, 7, 0xFF, 0xFF }, 0, buffer, 4);
        port.OnChannelValueChanged('B', 4, buffer);
        Marshal.FreeHGlobal(buffer);
        Assert.True(values.TryTake(out var first, 5000));
        Assert.True(values.TryTake(out var second, 5000));
        Assert.Equal(new[] { "B=7", "C=-1" }, new[] { first, second });
        Assert.False(values.TryTake(out _, 200));
    }
}
