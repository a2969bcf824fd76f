using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using LanraVik;
using WelviRex;
using Xunit;
using ZalneriaDatatype = WelviRex.ZalneriaDatatype;

/// <summary>
/// The node of this test process, on the protocol stand-in: LanraVik's jobs and the rules of Port and Channel
/// that need an attached node.
/// </summary>
public class NodeTests : IClassFixture<NodeTests.Node>
{
    public class Node : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "node-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        public readonly int Port = RunningProcess.FreePort();
        public readonly BlockingCollection<Tuple<ushort, uint, byte[]>> Writes = new BlockingCollection<Tuple<ushort, uint, byte[]>>();
        readonly t_writePortApp callback;

        public Node()
        {
            Environment.SetEnvironmentVariable("ZALNERIA_STANDIN_PORT", Port.ToString());
            callback = (port, channel, length, buffer) =>
            {
                var bytes = new byte[length];
                Marshal.Copy(buffer, bytes, 0, length);
                Writes.Add(Tuple.Create(port, channel, bytes));
            };
            Assert.Equal(0, ZalneriaWrapper.Initialize(Folder));
            ZalneriaWrapper.CreateNode(0x3001, "Tests", "Test", "The test process", callback);
        }

        public XElement Saved()
        {
            Assert.Equal(0, ZalneriaWrapper.SaveNode());
            return XElement.Load(Folder + "node.xml");
        }

        public void Dispose()
        {
            ZalneriaWrapper.Exit();
        }
    }

    readonly Node node;

    public NodeTests(Node node)
    {
        this.node = node;
    }

    static XElement SavedChannel(XElement saved, ushort port, uint channel)
    {
        return saved.Elements("port").Where(p => (string)p.Attribute("address") == port.ToString())
            .Elements("channel").SingleOrDefault(c => (string)c.Attribute("address") == channel.ToString());
    }

    [Fact]
    public void WrapperRunsTheNodeProtocol()
    {
        var rw = new ReadWriteInfo(ReadWriteType.ReadWrite);
        Assert.Equal(0, ZalneriaWrapper.AddPort("Values", "", "", rw, ZalneriaDatatypeKind.Int16Signed.ToDatatype(), 0, 50, true, true, false));
        Assert.Equal(0, ZalneriaDll.add_channel(50, 1, "Number", "", -100, 100));
        Assert.Equal(0, ZalneriaDll.add_channel_overrrideDatatype(50, 2, "Text", "", 0, 0, 0));
        Assert.Equal(0, ZalneriaDll.writeValuesChanged(50, 1, 1, new byte[] { 0xFF, 0xFE }));
        Assert.Equal(-2, ZalneriaWrapper.GetChannel(50, 1));
        Assert.Equal("Text", (string)SavedChannel(node.Saved(), 50, 2).Attribute("name"));

        using (var client = new TcpClient("127.0.0.1", ZalneriaWrapper.GetTcpPort()))
        {
            var line = Encoding.ASCII.GetBytes("write 50 1 -3\n");
            client.GetStream().Write(line, 0, line.Length);
            Assert.True(node.Writes.TryTake(out var write, 10000));
            Assert.Equal(Tuple.Create((ushort)50, 1u), Tuple.Create(write.Item1, write.Item2));
            Assert.Equal(new byte[] { 0xFF, 0xFD }, write.Item3);
        }

        int started = 0, port = 0;
        ZalneriaWrapper.SetAsciiIF_TCPServer(true, 7000);
        Assert.True(ZalneriaWrapper.GetAsciiIF_TCPServerStatus(ref started, ref port));
        Assert.Equal(Tuple.Create(1, 7000), Tuple.Create(started, port));
        ZalneriaWrapper.SetAsciiIF_UDPServer(false, 7001);
        Assert.True(ZalneriaWrapper.GetAsciiIF_UDPServerStatus(ref started, ref port));
        Assert.Equal(Tuple.Create(0, 7001), Tuple.Create(started, port));

        Assert.Equal(0, ZalneriaWrapper.SearchRemoteNodes(10));
        Assert.Equal(0, ZalneriaWrapper.NrOfRemoteNodes());
        Assert.Empty(ZalneriaWrapper.SearchForIpPorts(10));
        Assert.True(ZalneriaWrapper.AddBackupFile("/tmp/backup", "/backup", "text/plain"));
        Assert.True(ZalneriaWrapper.SetFunctionLimit("write", 10));
        Assert.Equal(0x3001u, ZalneriaWrapper.GetUid());
        Assert.Equal(0x3001u, LocalNode.GetInstance().UniqueID);

        Assert.Equal(0, ZalneriaDll.remove_channel(50, 2, 0));
        Assert.Null(SavedChannel(node.Saved(), 50, 2));
        Assert.Equal(0, ZalneriaDll.remove_port(50));
        Assert.Equal(0, ZalneriaWrapper.ClearNode());
        Assert.Empty(node.Saved().Elements("port"));

        ZalneriaWrapper.Exit();
        Assert.Equal(0, ZalneriaWrapper.InitializeAndOverwriteUID(node.Folder));
        ZalneriaWrapper.Exit();
        Assert.Equal(0, ZalneriaWrapper.InitializeAndOverwriteUIDName(node.Folder));
        ZalneriaWrapper.Exit();
        Assert.Equal(0, ZalneriaWrapper.InitializeAndOverwriteName(node.Folder));
        Assert.Equal(node.Port, ZalneriaWrapper.GetTcpPort());
    }

    [Fact]
    public void LocalNodeValuesSendTheirValuesAndLogEachWrite()
    {
        var rw = new ReadWriteInfo(ReadWriteType.ReadWrite);
        var floats = new NodePort { DataType = ZalneriaDatatypeKind.Float.ToDatatype(), AddressRange = new AddressRange(60, 1, 1) };
        var strings = new NodePort { DataType = ZalneriaDatatypeKind.String.ToDatatype(), AddressRange = new AddressRange(61, 1, 1) };
        ZalneriaWrapper.AddPort("Floats", "", "", rw, floats.DataType, 0, 60, true, true, false);
        ZalneriaWrapper.AddPort("Strings", "", "", rw, strings.DataType, 0, 61, true, true, false);
        ZalneriaDll.add_channel(60, 1, "Float", "", 0, 0);
        ZalneriaDll.add_channel(61, 1, "String", "", 0, 0);
        var logger = LoggingConnector.GetInstance(0, "", 0, null);
        logger.EnableLogging = true;
        logger.EnableSaveLogging = true;
        try
        {
            var number = new LocalNodeValueFloat("Float", "", 0, 0) { Port = floats, Address = 1 };
            number.Value = BitConverter.ToInt32(BitConverter.GetBytes(2.5f), 0);
            Assert.Equal(2.5f, number.ValueFloat);
            number.ValueSend = number.ValueFloat;
            Assert.Equal(number.Value, ZalneriaWrapper.GetChannel(60, 1));

            var text = new LocalNodeValueString("String", "", 0, 0) { Port = strings, Address = 1 };
            text.ValueWildcardString = "wild";
            Assert.Equal("wild", (string)SavedChannel(node.Saved(), 61, 1).Attribute("value"));
            text.ValueSend = "sent";
            Assert.Equal("sent", (string)SavedChannel(node.Saved(), 61, 1).Attribute("value"));

            text.Value = 3;
            Assert.Contains(";user;Event;ZALNERIA;Written 3 to String", WaitForLog(node.Folder + "logLocal.csv", "Written 3"));
        }
        finally
        {
            logger.EnableLogging = false;
            ZalneriaWrapper.ClearNode();
        }
    }

    static string WaitForLog(string file, string text)
    {
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
        {
            if (!File.Exists(file))
                continue;
            // Shared for writing: under Mono, the logger cannot append while the file is open without it.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string content = reader.ReadToEnd();
                if (content.Contains(text))
                    return content;
            }
        }
        throw new TimeoutException(text + " not in " + file);
    }

    [Fact]
    public void LoggingSendsToItsDestinationsAndRotatesItsFile()
    {
        using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 16500)))
        {
            receiver.Client.ReceiveTimeout = 5000;
            var from = new IPEndPoint(IPAddress.Any, 0);
            Logging.GetInstance(0x01020304).LogUser("hello");
            Assert.Equal(new byte[] { 1, 2, 3, 4 }.Concat(Encoding.ASCII.GetBytes("uhello")), receiver.Receive(ref from));

            // A fresh domain has no node yet.
            var fresh = AppDomain.CreateDomain("Before the node", null, AppDomain.CurrentDomain.SetupInformation);
            fresh.DoCallBack(() =>
            {
                var early = LoggingConnector.GetInstance(7, "127.0.0.1", 0x0102, null);
                early.pushMessage(new LoggingConnector.AppMessage { Type = AppMessageType.eLogIPs, Message = "127.0.0.1" });
                early.EnableLogging = true;
                early.LogUser("early", "GROUP");
            });
            AppDomain.Unload(fresh);
            Assert.Equal(new byte[] { 2, 1, 0, 0 }.Concat(Encoding.ASCII.GetBytes("u*1 v ? GROUP early")), receiver.Receive(ref from));

            var logger = LoggingConnector.GetInstance(0, "", 0, null);
            logger.UID = 0x0A0B;
            logger.pushMessage(new LoggingConnector.AppMessage { Type = AppMessageType.eLogIPs, Message = "127.0.0.1 nowhere" });
            logger.pushMessage(new LoggingConnector.AppMessage { Type = AppMessageType.eLogEnabled, Message = "true" });
            logger.pushMessage(new LoggingConnector.AppMessage { Type = AppMessageType.eLogInternal, Message = "true" });
            Assert.True(logger.EnableInternalLogging);
            logger.LogUser("first", "GROUP");
            Assert.Equal(new byte[] { 0x0B, 0x0A, 0, 0 }.Concat(Encoding.ASCII.GetBytes("u*1 v T GROUP first")), receiver.Receive(ref from));
            logger.pushMessage(new LoggingConnector.AppMessage { Type = AppMessageType.eLogEnabled, Message = "false" });
            logger.LogUser("unsent", "GROUP");
            receiver.Client.ReceiveTimeout = 500;
            Assert.Throws<SocketException>(() => receiver.Receive(ref from));
            logger.pushMessage(new LoggingConnector.AppMessage { Type = AppMessageType.eLogEnabled, Message = "true" });

            string csv = node.Folder + "logLocal";
            logger.NrOfLogLines = 2;
            logger.pushMessage(new LoggingConnector.AppMessage { Type = AppMessageType.eLogFile, Message = "true" });
            try
            {
                for (int i = 0; i < 4; i++)
                    logger.LogUser("line " + i, "ROTATE");
                WaitForLog(csv + ".csv", "line 3");
                Assert.Contains("line 1", File.ReadAllText(csv + "1.csv"));
                Assert.DoesNotContain("line 1", WaitForLog(csv + ".csv", "line 3"));
            }
            finally
            {
                logger.pushMessage(new LoggingConnector.AppMessage { Type = AppMessageType.eLogEnabled, Message = "false" });
                logger.NrOfLogLines = 50000;
            }

        }
    }

    [Theory]
    [InlineData(ZalneriaDatatype.Int32Signed, -5, "-5")]
    [InlineData(ZalneriaDatatype.Int32Unsigned, 7, "7")]
    [InlineData(ZalneriaDatatype.Int16Signed, -300, "-300")]
    [InlineData(ZalneriaDatatype.Int16Unsigned, 65000, "65000")]
    [InlineData(ZalneriaDatatype.Int8Signed, -5, "-5")]
    [InlineData(ZalneriaDatatype.Int8Unsigned, 200, "200")]
    [InlineData(ZalneriaDatatype.String, "héllo", "héllo")]
    [InlineData(ZalneriaDatatype.Float, 1.5f, "1.5")]
    public void ChannelValueIsSentInItsPortsDatatype(ZalneriaDatatype type, object value, string sent)
    {
        var port = new WelviRex.Port("Typed", (ushort)(0x7100 + type), type);
        var channel = new Channel("Value", 1);
        port.Add(channel);
        ZalneriaImpl.Instance.Add(port);
        try
        {
            channel.Value = value;
            Assert.Equal(sent, (string)SavedChannel(node.Saved(), port.Address, 1).Attribute("value"));
        }
        finally
        {
            ZalneriaImpl.Instance.Remove(port);
        }
    }

    [Fact]
    public void PortsAttachDetachAndResetWithTheirChildren()
    {
        var root = new WelviRex.Port("Root", 0x7200);
        var sub = new WelviRex.Port("Sub", 0x7201);
        var channel = new Channel("Auto");
        root.Add(sub);
        root.Add(channel);
        ZalneriaImpl.Instance.Add(root);
        Assert.NotEqual(0u, channel.Address);
        Assert.Same(sub, ZalneriaImpl.Instance.FindPort(0x7201));
        var saved = node.Saved().Elements("port").ToList();
        Assert.Contains(saved, p => (string)p.Attribute("address") == "29185" && (string)p.Attribute("parent") == "29184");
        Assert.NotNull(SavedChannel(node.Saved(), 0x7200, channel.Address));

        Assert.Throws<InvalidOperationException>(() => ZalneriaImpl.Instance.Add(root));
        Assert.Throws<ArgumentException>(() => new WelviRex.Port("Other").Add(sub));

        channel.Datatype = ZalneriaDatatype.String;
        channel.Value = "kept";
        channel.Reset();
        Assert.Equal("kept", (string)SavedChannel(node.Saved(), 0x7200, channel.Address).Attribute("value"));
        root.Name = "Renamed";
        root.Reset();
        var reset = node.Saved();
        Assert.Equal("Renamed", (string)reset.Elements("port").Single(p => (string)p.Attribute("address") == "29184").Attribute("name"));
        Assert.NotNull(SavedChannel(reset, 0x7200, channel.Address));
        Assert.True(sub.IsAttachedToZalneria);

        ZalneriaImpl.Instance.Remove(root);
        Assert.False(sub.IsAttachedToZalneria);
        ZalneriaImpl.Instance.Add(root);
        Assert.True(sub.IsAttachedToZalneria);
        ZalneriaImpl.Instance.Remove(root);
        Assert.Null(ZalneriaImpl.Instance.FindPort(0x7200));
        Assert.DoesNotContain(node.Saved().Elements("port"), p => (string)p.Attribute("address") == "29184");
        Assert.Throws<InvalidOperationException>(() => ZalneriaImpl.Instance.Remove(root));
        root.Dispose();
        Assert.True(root.IsDisposed);
    }
}
