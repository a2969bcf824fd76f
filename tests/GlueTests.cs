using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The Glue script run by the host against the Pixera stand-in, with the model in glue-model.json. Glue.cs keeps
/// its state in statics, so the tests share one running script: Show, Backup and Query belong to one test each,
/// Temp to the test of the changes that Pixera makes.
/// </summary>
public class GlueTests : IClassFixture<GlueTests.Glue>
{
    public class Glue : IDisposable
    {
        public RunningProcess Pixera;
        public readonly HostProcess Host;
        public readonly string Model;
        readonly int port = RunningProcess.FreePort();

        public Glue()
        {
            Model = Path.Combine(RunningProcess.NewFolder(), "model.json");
            File.Copy(Path.Combine(RunningProcess.BinFolder, "glue-model.json"), Model);
            StartPixera();
            Host = new HostProcess(Script, port.ToString(), "v");
            Pixera.WaitFor("setMonitoringEventMode", 0, 60);
        }

        public static string Script => File.ReadAllText(Path.Combine(RunningProcess.BinFolder, "CustomScript.cs"));

        /// <summary>Starts the Pixera stand-in on the script's port, in place of any earlier one.</summary>
        public void StartPixera()
        {
            Pixera?.Dispose();
            Pixera = new RunningProcess("PixeraStandIn.exe", Path.GetDirectoryName(Model), new Dictionary<string, string>(), port.ToString(), "model.json");
            Pixera.WaitFor("listening");
        }

        public void Dispose()
        {
            Host.Dispose();
            Pixera.Dispose();
        }
    }

    const ushort PIXERA = 30, SHOW = 0x2065, SHOW_LAYER = 0x402D, INTRO_CUE = 0x30C9, SCREEN = 0x5091;

    readonly Glue glue;
    readonly HostProcess host;
    readonly RunningProcess pixera;

    public GlueTests(Glue glue)
    {
        this.glue = glue;
        host = glue.Host;
        pixera = glue.Pixera;
    }

    /// <summary>Writes a channel through the protocol stand-in; returns the marks of both outputs from before it.</summary>
    Tuple<int, int> Write(ushort port, uint channel, string value)
    {
        var marks = Tuple.Create(host.Output.Length, pixera.Output.Length);
        Assert.Equal("ok", host.Write(port, channel, value));
        return marks;
    }

    void ChangeModel(Action<JObject> change)
    {
        var model = JObject.Parse(File.ReadAllText(glue.Model));
        change(model);
        File.WriteAllText(glue.Model + ".new", model.ToString());
        File.Delete(glue.Model);
        File.Move(glue.Model + ".new", glue.Model);
    }

    static JObject Timeline(JObject model, string name)
    {
        return (JObject)model["timelines"].First(t => (string)t["name"] == name);
    }

    [Fact]
    public void GluePublishesItsPortsAndFollowsPixera()
    {
        host.WaitFor("Pixera API Revision is 183");
        int pixeraPort = host.WaitFor("add_port 30 0 0 \"Pixera\"");
        Assert.Contains("add_port 1 0 0 \" \"", host.Output);
        Assert.Contains("add_port 10 0 0 \"Timelines\"", host.Output);
        Assert.Contains("add_port 20 0 0 \"Screens\"", host.Output);
        Assert.Equal(46, host.Output.Count(l => l.StartsWith("add_channel 30 ")));
        int saved = host.WaitFor("save ", pixeraPort);
        host.WaitFor("TIMELINES: 4", saved);
        host.WaitFor("SCREENS: 1", saved);
        pixera.WaitFor("Pixera.Utility.setMonitoringEventMode {\"eventTypeFilter\":\"all\"}");
    }

    [Fact]
    public void TimelinesAreMirroredWithTheirChannelsAndSubports()
    {
        host.WaitFor($"add_port {SHOW} 10 0 \"Show\"");
        host.WaitFor($"add_port {SHOW | 0x100} 10 {SHOW} \"Cues\"");
        host.WaitFor($"add_port {SHOW | 0x200} 10 {SHOW} \"Layers\"");
        var channels = host.Output.Where(l => l.StartsWith($"add_channel {SHOW} ")).Select(l => l.Split('"')[1]);
        Assert.Equal(new[] { "Play", "Pause", "Stop", "Is Playing", "Is Paused", "Is Stopped", "Current Frame", "FPS", "Current Time", "Opacity" },
            channels.Distinct());
    }

    [Fact]
    public void TimelineChannelsSetItsTransportModeAndOpacity()
    {
        var marks = Write(SHOW, 10, "1");
        pixera.WaitFor("Timeline.setTransportMode {\"timelineHandle\":101,\"transportMode\":1}", marks.Item2);
        host.WaitFor($"value {SHOW} 15 1", marks.Item1);
        marks = Write(SHOW, 20, "1");
        host.WaitFor($"value {SHOW} 25 1", marks.Item1);
        marks = Write(SHOW, 30, "1");
        host.WaitFor($"value {SHOW} 35 1", marks.Item1);
        marks = Write(SHOW, 70, "40");
        pixera.WaitFor("Timeline.setOpacity {\"handle\":101,\"value\":0.4}", marks.Item2);
    }

    [Fact]
    public void TimelinePositionEventsSetFrameFpsAndTime()
    {
        var marks = Write(PIXERA, 200, "Show,100");
        host.WaitFor($"value {SHOW} 50 25", marks.Item1);
        host.WaitFor($"value {SHOW} 40 100", marks.Item1);
        host.WaitFor($"value {SHOW} 60 00:00:04:00", marks.Item1);
    }

    [Fact]
    public void CuesAreNamedAndTriggeredAndTellWhenApplied()
    {
        host.WaitFor($"add_channel {INTRO_CUE} 10 \"Execute Intro\"");
        host.WaitFor($"add_channel {INTRO_CUE} 20 \"Intro executed\"");
        host.WaitFor("\"Execute Cue #3\"");
        var marks = Write(INTRO_CUE, 10, "1");
        pixera.WaitFor("Cue.apply {\"handle\":201}", marks.Item2);
        int applied = host.WaitFor($"value {INTRO_CUE} 20 1", marks.Item1);
        host.WaitFor($"value {INTRO_CUE} 20 0", applied);
    }

    [Fact]
    public void LayerChannelsSetTheLayersValues()
    {
        host.WaitFor($"add_port {SHOW_LAYER} 10 {SHOW | 0x200} \"Video\"");
        host.WaitFor("\"Layer #1\"");
        var marks = Write(SHOW_LAYER, 10, "50");
        pixera.WaitFor("Layer.setOpacity {\"handle\":301,\"value\":0.5}", marks.Item2);
        var parameters = new[] { "Position.x", "Position.y", "Position.z", "Rotation.x", "Rotation.y", "Rotation.z", "Size.w", "Size.h", "Size.d" };
        for (int i = 0; i < parameters.Length; i++)
        {
            string value = (i + 10.5).ToString(System.Globalization.CultureInfo.InvariantCulture);
            marks = Write(SHOW_LAYER, (uint)(20 + 10 * i), value);
            pixera.WaitFor("Param.setValue", marks.Item2);
            marks = Write(PIXERA, 420, "Show.Video." + parameters[i]);
            host.WaitFor("value 30 430 " + value, marks.Item1);
        }
    }

    [Fact]
    public void ScreenChannelsLoadAddClearAndRecalibrate()
    {
        var marks = Write(SCREEN, 10, "a.mpcdl;b.mpcdl");
        int loaded = pixera.WaitFor("Screen.loadWarpFile {\"screenHandle\":401,\"WarpFile\":\"a.mpcdl\"}", marks.Item2);
        pixera.WaitFor("Screen.addWarpFile {\"screenHandle\":401,\"WarpFile\":\"b.mpcdl\"}", loaded);
        host.WaitFor($"value {SCREEN} 10 ", marks.Item1);
        marks = Write(SCREEN, 20, "c.mpcdl,d.mpcdl");
        pixera.WaitFor("Screen.addWarpFile {\"screenHandle\":401,\"WarpFile\":\"d.mpcdl\"}", marks.Item2);
        host.WaitFor($"value {SCREEN} 20 ", marks.Item1);
        marks = Write(SCREEN, 30, "1");
        pixera.WaitFor("Screen.resetWarpFile {\"screenHandle\":401,\"path\":\"\"}", marks.Item2);
        host.WaitFor($"value {SCREEN} 30 0", marks.Item1);
        marks = Write(SCREEN, 40, "1");
        pixera.WaitFor("Screen.runCalibration {\"screenHandle\":401,\"calibrationType\":\"autoRecalib\",\"path\":\"\"}", marks.Item2);
        host.WaitFor($"value {SCREEN} 40 0", marks.Item1);
    }

    [Theory]
    [InlineData(10, "1", "Pixera.Timelines.getTimelines {}", "0")]
    [InlineData(20, "1", "Pixera.Session.closeApp {\"saveProject\":true}", "0")]
    [InlineData(30, "1", "Pixera.Session.closeApp {\"saveProject\":false}", "0")]
    [InlineData(40, "show.pxr", "Pixera.Session.loadProject {\"filename\":\"show.pxr\"}", "")]
    [InlineData(50, "1", "Pixera.Session.saveProject {}", "0")]
    [InlineData(60, "copy.pxr", "Pixera.Session.saveProjectAs {\"filename\":\"copy.pxr\"}", "")]
    public void SessionCommandsCallPixeraAndClearTheirChannel(uint channel, string value, string request, string cleared)
    {
        var marks = Write(PIXERA, channel, value);
        pixera.WaitFor(request, marks.Item2);
        host.WaitFor($"value 30 {channel} {cleared}", marks.Item1);
    }

    [Theory]
    [InlineData(70, "Media,/tmp/new.mp4", "addResourceToFolder {\"folder\":\"Media\",\"resource\":\"/tmp/new.mp4\"}")]
    [InlineData(80, "Media/loop.mov,Backup.Video", "assignResourceToLayer {\"resource\":\"Media/loop.mov\",\"layer\":\"Backup.Video\"}")]
    [InlineData(90, "Backup.Video,2,true", "setTransportModeOnLayer {\"layer\":\"Backup.Video\",\"transportMode\":2,\"loop\":true}")]
    [InlineData(100, "Backup,1", "setTransportModeOnTimeline {\"timeline\":\"Backup\",\"transportMode\":1}")]
    [InlineData(130, "Backup,0.5", "setOpacityOnTimeline {\"timeline\":\"Backup\",\"opacity01\":0.5}")]
    [InlineData(200, "Backup,100", "setCurrentTimeOfTimeline {\"timeline\":\"Backup\",\"time\":100}")]
    [InlineData(210, "Backup,2.5", "setCurrentTimeOfTimelineInSeconds {\"timeline\":\"Backup\",\"time\":2.5}")]
    [InlineData(220, "Backup,2.5,2", "setCurrentTimeAndTransportModeOfTimelineInSeconds {\"timeline\":\"Backup\",\"timeInSeconds\":2.5,\"transportMode\":2}")]
    [InlineData(310, "Backup.Video,12,Media/loop.mov", "createClipOnLayerAtTimeWithResource {\"layer\":\"Backup.Video\",\"timeInSeconds\":12.0,\"resource\":\"Media/loop.mov\"}")]
    [InlineData(320, "Backup.Video,5", "removeClipOnLayerWithIndex {\"layer\":\"Backup.Video\",\"index\":5}")]
    [InlineData(321, "Backup.Video", "removeAllClipsOnLayer {\"layer\":\"Backup.Video\"}")]
    [InlineData(410, "Backup.Video.Size.d,2", "setParamValue {\"param\":\"Backup.Video.Size.d\",\"value\":2.0}")]
    public void CompoundCommandsCallPixeraAndClearTheirChannel(uint channel, string value, string request)
    {
        var marks = Write(PIXERA, channel, value);
        pixera.WaitFor("Pixera.Compound." + request, marks.Item2);
        host.WaitFor($"value 30 {channel} ", marks.Item1);
    }

    [Theory]
    [InlineData(110, "Query", 120, "2")]
    [InlineData(140, "Query", 150, "0.25")]
    [InlineData(160, "Query.Clip", 170, "1")]
    [InlineData(180, "Query.Clip", 190, "Media/intro.mp4")]
    [InlineData(230, "Query", 240, "30")]
    [InlineData(250, "Query", 260, "95")]
    [InlineData(270, "Query", 280, "3.16667")]
    [InlineData(290, "Query", 300, "00:00:03:05")]
    [InlineData(330, "Query.Clip,0", 340, "10")]
    [InlineData(341, "Query.Clip,0", 342, "300")]
    [InlineData(350, "Query.Clip,0", 360, "2")]
    [InlineData(370, "Query.Clip,0", 380, "12")]
    [InlineData(390, "Media/intro.mp4", 400, "10")]
    [InlineData(420, "Query.Clip.Position.x", 430, "7.5")]
    public void CompoundQueriesPutPixerasAnswerOnTheirOutChannel(uint input, string value, uint output, string answer)
    {
        var marks = Write(PIXERA, input, value);
        int answered = host.WaitFor($"value 30 {output} {answer}", marks.Item1);
        host.WaitFor($"value 30 {input} ", answered);
    }

    [Fact]
    public void EmptyMalformedAndRefusedValuesLeaveTheirChannel()
    {
        var marks = Write(PIXERA, 140, "");
        Write(PIXERA, 130, "Query");
        Write(PIXERA, 140, "Nope");
        Write(PIXERA, 230, "Query");
        int asked = pixera.WaitFor("getFpsOfTimeline {\"timeline\":\"Query\"}", marks.Item2);
        int answered = host.WaitFor("value 30 240 30", marks.Item1);
        var requests = pixera.Output.Skip(marks.Item2).Take(asked + 1 - marks.Item2).Where(l => l.StartsWith("Pixera.Compound"));
        Assert.Equal(new[] { "Pixera.Compound.getOpacityOnTimeline {\"timeline\":\"Nope\"}", "Pixera.Compound.getFpsOfTimeline {\"timeline\":\"Query\"}" }, requests);
        Assert.DoesNotContain(host.Output.Skip(marks.Item1).Take(answered - marks.Item1), l => l.StartsWith("value 30 1"));
    }

    /// <summary>Changes the model file and waits until the script has followed: the lines expected, then a save.</summary>
    void Follow(Action<JObject> change, params string[] expected)
    {
        int line = host.Output.Length;
        ChangeModel(change);
        foreach (var text in expected)
            line = host.WaitFor(text, line);
        host.WaitFor("save ", line);
    }

    [Fact]
    public void PixeraChangesAreFollowed()
    {
        string original = File.ReadAllText(glue.Model);
        host.WaitFor("\"Layer #1\"");
        try
        {
            Follow(m => Timeline(m, "Temp")["layers"][1]["name"] = "Renamed", "\"Renamed\"");
            Follow(m => Timeline(m, "Temp")["cues"] = new JArray(), "remove_port " + 0x30CC);
            Follow(m => ((JArray)Timeline(m, "Temp")["layers"]).RemoveAt(0), "remove_port " + 0x4030);
            Follow(m => Timeline(m, "Temp").Remove(), "remove_port " + 0x2068);

            Follow(m => Timeline(m, "Show")["name"] = "Show [1]", "add_port 8193 10 0 \"Show [1]\"", "add_port 12545 10 8449 \"Intro\"");
            Assert.DoesNotContain("name=\"Backup\"", File.ReadAllText(Path.Combine(host.Folder, "Zalneria", "node.xml")));
            Follow(m => Timeline(m, "Backup")["name"] = "Backup [2]", "add_port 8194 10 0 \"Backup [2]\"");

            int renamed = host.Output.Length;
            Follow(m => Timeline(m, "Show [1]")["name"] = "Show [3]", "add_port 8195 10 0 \"Show [3]\"");
            host.WaitFor("add_port 13057 10 8451 \"Intro\"", renamed);
            host.WaitFor($"add_port {SHOW_LAYER} 10 8707 \"Video\"", renamed);
        }
        finally
        {
            Follow(m => { m.RemoveAll(); m.Merge(JObject.Parse(original)); }, $"add_port {SHOW} 10 0 \"Show\"", "\"Layer #1\"");
        }
    }

    [Fact]
    public void GlueConnectsAgainWhenPixeraRestarts()
    {
        using (var other = new Glue())
        {
            // An answer after the script's start: no request is left open when Pixera stops.
            Assert.Equal("ok", other.Host.Write(PIXERA, 230, "Query"));
            int answered = other.Host.WaitFor("value 30 240 30");
            other.Pixera.Dispose();
            other.Host.WaitFor("Exception when reading answer", answered);
            other.StartPixera();
            Assert.Equal("ok", other.Host.Write(PIXERA, 250, "Query"));
            other.Host.WaitFor("value 30 260 95", answered);
        }
    }

    [Fact]
    public void RequestsFailWhenPixeraDropsTheConnection()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            // The script's probe, then its connection: each closed after the first bytes.
            for (int i = 0; i < 2; i++)
                using (var client = listener.AcceptTcpClient())
                    client.GetStream().Read(new byte[8], 0, 8);
        });
        using (var other = new HostProcess(Glue.Script, ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), "v"))
        {
            Assert.True(other.WaitForExit(60));
            other.WaitFor("IOException: The connection to Pixera was lost.");
        }
        listener.Stop();
    }

    [Fact]
    public void LayerEventsRefreshTheirTimeline()
    {
        var marks = Write(SHOW_LAYER, 100, "3");
        int changed = pixera.WaitFor("Param.setValue", marks.Item2);
        pixera.WaitFor("Pixera.Timelines.Timeline.getLayers {\"handle\":101}", changed);
    }
}
