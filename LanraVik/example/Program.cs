using System;
using System.IO;
using System.Threading;
using LanraVik;

namespace LanraVikExample
{
    /// <summary>
    /// Starts a node, publishes a port and a channel, sends a value and reads it back, switches the ASCII TCP
    /// interface on, searches remote nodes, logs a line to the CSV file beside node.xml and sorts a few names.
    /// </summary>
    class Program
    {
        const ushort PORT = 10;
        const uint CHANNEL = 1;

        // Kept referenced: the native library calls it for every write from the network.
        static readonly t_writePortApp writeCallback = (port, channel, length, buffer) =>
            Console.WriteLine($"Written from the network to port {port}, channel {channel}");

        static void Main()
        {
            string folder = Path.Combine(Path.GetTempPath(), "LanraVikExample") + Path.DirectorySeparatorChar;
            ZalneriaWrapper.Initialize(folder);
            ZalneriaWrapper.CreateNode(0x2001, "Example", "Example", "LanraVik example node", writeCallback);

            var datatype = ZalneriaDatatypeKind.Int32Signed.ToDatatype();
            ZalneriaWrapper.AddPort("Values", "", "A port of values", new ReadWriteInfo(ReadWriteType.ReadWrite), datatype, 0, PORT, true, true, false);
            ZalneriaDll.add_channel(PORT, CHANNEL, "Counter", "", 0, 100);

            var logger = LoggingConnector.GetInstance(0, "", ZalneriaWrapper.GetUid(), null);
            logger.pushMessage(new LoggingConnector.AppMessage { Type = AppMessageType.eLogEnabled, Message = "true" });
            logger.pushMessage(new LoggingConnector.AppMessage { Type = AppMessageType.eLogFile, Message = "true" });

            var counter = new LocalNodeValueValue("Counter", "", 0, 100)
            {
                Port = new NodePort { DataType = datatype, AddressRange = new AddressRange(PORT, CHANNEL, CHANNEL) },
                Address = CHANNEL,
            };
            counter.Value = 42;
            counter.ValueSend = counter.Value;
            Console.WriteLine($"Counter sent {counter.Value}, read back {ZalneriaWrapper.GetChannel(PORT, CHANNEL)}");

            int started = 0, tcpPort = 0;
            ZalneriaWrapper.SetAsciiIF_TCPServer(true, 7000);
            ZalneriaWrapper.GetAsciiIF_TCPServerStatus(ref started, ref tcpPort);
            Console.WriteLine($"ASCII TCP interface started: {started}, port {tcpPort}");

            ZalneriaWrapper.SearchRemoteNodes(500);
            Console.WriteLine($"Remote nodes found: {ZalneriaWrapper.NrOfRemoteNodes()}");

            string csv = folder + "logLocal.csv";
            for (int i = 0; i < 50 && !File.Exists(csv); i++)
                Thread.Sleep(100);
            Console.WriteLine($"Log file {csv}:");
            // Shared for writing: under Mono, the logger cannot append while the file is open without it.
            using (var reader = new StreamReader(new FileStream(csv, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Console.Write(reader.ReadToEnd());
            logger.pushMessage(new LoggingConnector.AppMessage { Type = AppMessageType.eLogEnabled, Message = "false" });

            var names = new[] { "Cue 10", "cue 9", "Cue 1" };
            Array.Sort(names, new NumericComparer());
            Console.WriteLine("Sorted: " + string.Join(", ", names));

            ZalneriaWrapper.SaveNode();
            ZalneriaWrapper.Exit();
        }
    }
}
