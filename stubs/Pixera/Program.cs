// Plain stand-in for the Pixera media server's JSON API, which cannot be had here.
// PixeraStandIn.exe <port> <model.json> listens on 127.0.0.1 and speaks the framing of Glue.cs's Pixera class:
// "pxr1", a 4-byte little-endian length, then JSON-RPC 2.0 in UTF-8. It answers the methods that Glue.cs sends
// from a model read from the JSON file (timelines with their cues and layers, screens, resources), changes that
// model on each setter, prints one line per request and, once setMonitoringEventMode has been called, sends
// events as Pixera does. When the model file changes on disk, it reads it again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PixeraStandIn
{
    class Program
    {
        static readonly object gate = new object();
        static readonly List<Stream> subscribers = new List<Stream>();
        static readonly Dictionary<ulong, Tuple<ulong, string>> nodes = new Dictionary<ulong, Tuple<ulong, string>>();
        static readonly Dictionary<ulong, Tuple<ulong, string>> parameters = new Dictionary<ulong, Tuple<ulong, string>>();
        static ulong nextHandle = 1UL << 40;
        static string modelFile;
        static DateTime modelTime;
        static JObject model;

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            modelFile = Path.GetFullPath(args[1]);
            modelTime = File.GetLastWriteTimeUtc(modelFile);
            model = JObject.Parse(File.ReadAllText(modelFile));
            new Thread(WatchModel) { IsBackground = true }.Start();

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"Pixera stand-in listening on 127.0.0.1:{port} with {modelFile}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void WatchModel()
        {
            while (true)
            {
                Thread.Sleep(200);
                try
                {
                    var time = File.GetLastWriteTimeUtc(modelFile);
                    if (time == modelTime)
                        continue;
                    var changed = JObject.Parse(File.ReadAllText(modelFile));
                    lock (gate)
                    {
                        model = changed;
                        modelTime = time;
                    }
                    Console.WriteLine("model reloaded");
                    Notify("timelinesChanged");
                }
                catch (Exception e) when (e is IOException || e is JsonException)
                {
                    // Caught while the file is being written: read it at the next look.
                }
            }
        }

        static void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            try
            {
                while (true)
                {
                    if (Encoding.UTF8.GetString(Read(stream, 4)) != "pxr1")
                        throw new InvalidDataException("Missing header pxr1");
                    var request = JObject.Parse(Encoding.UTF8.GetString(Read(stream, BitConverter.ToInt32(Read(stream, 4), 0))));
                    string method = (string)request["method"];
                    var parameters = request["params"] as JObject ?? new JObject();
                    Console.WriteLine(method + " " + parameters.ToString(Formatting.None));

                    var answer = new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"] };
                    try
                    {
                        if (!methods.TryGetValue(method, out var handler))
                            throw new MissingMethodException("No method " + method);
                        if (method == "Pixera.Utility.setMonitoringEventMode")
                            lock (subscribers)
                                subscribers.Add(stream);
                        lock (gate)
                            answer["result"] = handler(parameters);
                    }
                    catch (Exception e)
                    {
                        answer["error"] = new JObject { ["code"] = -32000, ["message"] = e.Message };
                    }
                    Send(stream, answer);
                }
            }
            catch (Exception)
            {
                lock (subscribers)
                    subscribers.Remove(stream);
                client.Close();
            }
        }

        static byte[] Read(Stream stream, int length)
        {
            var buffer = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(buffer, read, length - read);
                if (n == 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        static void Send(Stream stream, JObject message)
        {
            var json = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            var frame = Encoding.UTF8.GetBytes("pxr1").Concat(BitConverter.GetBytes(json.Length)).Concat(json).ToArray();
            lock (stream)
                stream.Write(frame, 0, frame.Length);
        }

        /// <summary>Sends a monitoring event to every connection that asked for them.</summary>
        static void Notify(string name, params JObject[] entries)
        {
            var message = new JObject { ["jsonrpc"] = "2.0", ["id"] = -1, ["name"] = name, ["entries"] = new JArray(entries) };
            lock (subscribers)
                foreach (var stream in subscribers.ToList())
                {
                    try
                    {
                        Send(stream, message);
                    }
                    catch (IOException)
                    {
                        subscribers.Remove(stream);
                    }
                }
        }

        static JObject Entry(JObject item)
        {
            return new JObject { ["handles"] = new JArray(item["handle"]) };
        }

        static JToken Changed(JObject item, string name)
        {
            Notify(name, Entry(item));
            return true;
        }

        static JToken Set(JObject item, string key, JToken value, string evt)
        {
            item[key] = value ?? throw new ArgumentException("Missing value for " + key);
            return Changed(item, evt);
        }

        static JToken SetFrame(JObject timeline, double frame)
        {
            timeline["currentFrame"] = (long)Math.Round(frame);
            var entry = Entry(timeline);
            entry["handle"] = timeline["handle"];
            entry["value"] = timeline["currentFrame"];
            Notify("timelinePositions", entry);
            return true;
        }

        static IEnumerable<JObject> Timelines => model["timelines"].Children<JObject>();
        static IEnumerable<JObject> Cues => Timelines.SelectMany(t => t["cues"].Children<JObject>());
        static IEnumerable<JObject> Layers => Timelines.SelectMany(t => t["layers"].Children<JObject>());
        static IEnumerable<JObject> Screens => model["screens"].Children<JObject>();

        static JObject Find(IEnumerable<JObject> items, JToken handle)
        {
            ulong wanted = (ulong)handle;
            return items.FirstOrDefault(i => (ulong)i["handle"] == wanted) ?? throw new KeyNotFoundException("No handle " + wanted);
        }

        static JObject Named(IEnumerable<JObject> items, Func<JObject, string> name, JToken wanted)
        {
            return items.FirstOrDefault(i => name(i) == (string)wanted) ?? throw new KeyNotFoundException("Nothing named " + wanted);
        }

        /// <summary>The timeline that holds a cue or a layer, the layer that holds a param.</summary>
        static JObject Owner(JToken item) => item.Ancestors().OfType<JObject>().First(a => a["handle"] != null);

        // Compound methods name a timeline by its name, a layer as "timeline.layer", a param as "timeline.layer.node.param".
        static JObject Timeline(JToken name) => Named(Timelines, t => (string)t["name"], name);
        static JObject Layer(JToken path) => Named(Layers, LayerPath, path);
        static string LayerPath(JObject layer) => Owner(layer)["name"] + "." + layer["name"];
        static JObject Screen(JObject p) => Find(Screens, p["screenHandle"]);
        static JObject Resource(JToken path) => Named(model["resources"].Children<JObject>(), r => (string)r["path"], path);

        static JProperty Param(JToken path)
        {
            return Layers.SelectMany(l => l["nodes"].Children<JProperty>().SelectMany(n => n.Value.Children<JProperty>()
                    .Select(param => new { Path = LayerPath(l) + "." + n.Name + "." + param.Name, Param = param })))
                .FirstOrDefault(x => x.Path == (string)path)?.Param ?? throw new KeyNotFoundException("No param " + path);
        }

        static JObject Clip(JObject p)
        {
            var clips = (JArray)Layer(p["layer"])["clips"];
            return (JObject)clips[(int)p["index"]];
        }

        static double Fps(JObject item) => (double)Owner(item)["fps"];

        /// <summary>The handle of a node of a layer, or of a param of a node: the same one each time it is asked for.</summary>
        static ulong HandleOf(Dictionary<ulong, Tuple<ulong, string>> handles, ulong owner, string name)
        {
            var key = Tuple.Create(owner, name);
            foreach (var pair in handles)
                if (pair.Value.Equals(key))
                    return pair.Key;
            handles[nextHandle] = key;
            return nextHandle++;
        }

        static JObject NodeValues(ulong nodeHandle, out JObject layer)
        {
            var node = nodes[nodeHandle];
            layer = Find(Layers, node.Item1);
            return (JObject)layer["nodes"][node.Item2] ?? throw new KeyNotFoundException("No node " + node.Item2);
        }

        static JObject ParamOwner(JObject p, out string name, out JObject layer)
        {
            var param = parameters[(ulong)p["handle"]];
            name = param.Item2;
            return NodeValues(param.Item1, out layer);
        }

        static string Hmsf(JObject timeline)
        {
            long frame = (long)timeline["currentFrame"], fps = (long)timeline["fps"];
            long seconds = frame / fps;
            return $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}:{frame % fps:00}";
        }

        static readonly Dictionary<string, Func<JObject, JToken>> methods = new Dictionary<string, Func<JObject, JToken>>
        {
            ["Pixera.Utility.getApiRevision"] = p => model["apiRevision"],
            ["Pixera.Utility.setMonitoringEventMode"] = p => true,

            ["Pixera.Timelines.getTimelines"] = p => new JArray(Timelines.Select(t => t["handle"])),
            ["Pixera.Timelines.Timeline.getName"] = p => Find(Timelines, p["handle"])["name"],
            ["Pixera.Timelines.Timeline.getFps"] = p => Find(Timelines, p["handle"])["fps"],
            ["Pixera.Timelines.Timeline.getCurrentTime"] = p => Find(Timelines, p["handle"])["currentFrame"],
            ["Pixera.Timelines.Timeline.getTransportMode"] = p => Find(Timelines, p["handle"])["transportMode"],
            ["Pixera.Timelines.Timeline.getCues"] = p => new JArray(Find(Timelines, p["handle"])["cues"].Select(c => c["handle"])),
            ["Pixera.Timelines.Timeline.getLayers"] = p => new JArray(Find(Timelines, p["handle"])["layers"].Select(l => l["handle"])),
            ["Pixera.Timelines.Timeline.getLayerAtIndex"] = p => Find(Timelines, p["handle"])["layers"][(int)p["index"]]["handle"],
            ["Pixera.Timelines.Timeline.setTransportMode"] = p =>
                Set(Find(Timelines, p["timelineHandle"]), "transportMode", p["transportMode"], "timelineTransportModeChanged"),
            ["Pixera.Timelines.Timeline.setOpacity"] = p => Set(Find(Timelines, p["handle"]), "opacity", p["value"], "timelineOpacityChanged"),

            ["Pixera.Timelines.Cue.getNumber"] = p => Find(Cues, p["handle"])["number"],
            ["Pixera.Timelines.Cue.getName"] = p => Find(Cues, p["handle"])["name"],
            ["Pixera.Timelines.Cue.getIndex"] = p => Find(Cues, p["handle"])["index"],
            ["Pixera.Timelines.Cue.getTimeline"] = p => Owner(Find(Cues, p["handle"]))["handle"],
            ["Pixera.Timelines.Cue.apply"] = p => Changed(Find(Cues, p["handle"]), "cueApplied"),

            ["Pixera.Timelines.Layer.getName"] = p => Find(Layers, p["handle"])["name"],
            ["Pixera.Timelines.Layer.getTimeline"] = p => Owner(Find(Layers, p["handle"]))["handle"],
            ["Pixera.Timelines.Layer.getOpacity"] = p => Find(Layers, p["handle"])["opacity"],
            ["Pixera.Timelines.Layer.setOpacity"] = p => Set(Find(Layers, p["handle"]), "opacity", p["value"], "layerChanged"),
            ["Pixera.Timelines.Layer.getNodeWithName"] = p =>
            {
                var layer = Find(Layers, p["handle"]);
                if (layer["nodes"][(string)p["name"]] == null)
                    throw new KeyNotFoundException("No node " + p["name"]);
                return HandleOf(nodes, (ulong)layer["handle"], (string)p["name"]);
            },
            ["Pixera.Timelines.Node.getParamWithName"] = p =>
            {
                if (NodeValues((ulong)p["handle"], out _)[(string)p["name"]] == null)
                    throw new KeyNotFoundException("No param " + p["name"]);
                return HandleOf(parameters, (ulong)p["handle"], (string)p["name"]);
            },
            ["Pixera.Timelines.Param.getValue"] = p => ParamOwner(p, out var name, out _)[name],
            ["Pixera.Timelines.Param.setValue"] = p =>
            {
                var values = ParamOwner(p, out var name, out var layer);
                values[name] = p["value"] ?? throw new ArgumentException("Missing value");
                return Changed(layer, "layerChanged");
            },

            ["Pixera.Screens.getScreens"] = p => new JArray(Screens.Select(s => s["handle"])),
            ["Pixera.Screens.Screen.getName"] = p => Find(Screens, p["handle"])["name"],
            ["Pixera.Screens.Screen.loadWarpFile"] = p => Screen(p)["warpFiles"] = new JArray(p["WarpFile"]),
            ["Pixera.Screens.Screen.addWarpFile"] = p => { ((JArray)Screen(p)["warpFiles"]).Add(p["WarpFile"]); return true; },
            ["Pixera.Screens.Screen.resetWarpFile"] = p => Screen(p)["warpFiles"] = new JArray(),
            ["Pixera.Screens.Screen.runCalibration"] = p => Screen(p)["calibration"] = p["calibrationType"],

            ["Pixera.Session.closeApp"] = p => model["closed"] = (bool)p["saveProject"] ? "saved" : "unsaved",
            ["Pixera.Session.loadProject"] = p => model["project"] = p["filename"],
            ["Pixera.Session.saveProject"] = p => model["saved"] = model["project"] ?? "",
            ["Pixera.Session.saveProjectAs"] = p => model["saved"] = model["project"] = p["filename"],

            ["Pixera.Compound.addResourceToFolder"] = p =>
            {
                var path = p["folder"] + "/" + Path.GetFileName((string)p["resource"]);
                ((JArray)model["resources"]).Add(new JObject { ["path"] = path, ["duration"] = 0 });
                return path;
            },
            ["Pixera.Compound.assignResourceToLayer"] = p => Set(Layer(p["layer"]), "resource", Resource(p["resource"])["path"], "layerChanged"),
            ["Pixera.Compound.getResourceAssignedToLayer"] = p => Layer(p["layer"])["resource"],
            ["Pixera.Compound.setTransportModeOnLayer"] = p =>
            {
                Layer(p["layer"])["loop"] = p["loop"];
                return Set(Layer(p["layer"]), "transportMode", p["transportMode"], "layerChanged");
            },
            ["Pixera.Compound.getTransportModeOnLayer"] = p => Layer(p["layer"])["transportMode"],
            ["Pixera.Compound.setTransportModeOnTimeline"] = p =>
                Set(Timeline(p["timeline"]), "transportMode", p["transportMode"], "timelineTransportModeChanged"),
            ["Pixera.Compound.getTransportModeOnTimeline"] = p => Timeline(p["timeline"])["transportMode"],
            ["Pixera.Compound.setOpacityOnTimeline"] = p => Set(Timeline(p["timeline"]), "opacity", p["opacity01"], "timelineOpacityChanged"),
            ["Pixera.Compound.getOpacityOnTimeline"] = p => Timeline(p["timeline"])["opacity"],
            ["Pixera.Compound.setCurrentTimeOfTimeline"] = p => SetFrame(Timeline(p["timeline"]), (double)p["time"]),
            ["Pixera.Compound.setCurrentTimeOfTimelineInSeconds"] = p =>
                SetFrame(Timeline(p["timeline"]), (double)p["time"] * (double)Timeline(p["timeline"])["fps"]),
            ["Pixera.Compound.setCurrentTimeAndTransportModeOfTimelineInSeconds"] = p =>
            {
                var timeline = Timeline(p["timeline"]);
                SetFrame(timeline, (double)p["timeInSeconds"] * (double)timeline["fps"]);
                return Set(timeline, "transportMode", p["transportMode"], "timelineTransportModeChanged");
            },
            ["Pixera.Compound.getFpsOfTimeline"] = p => Timeline(p["timeline"])["fps"],
            ["Pixera.Compound.getCurrentTimeOfTimeline"] = p => Timeline(p["timeline"])["currentFrame"],
            ["Pixera.Compound.getCurrentTimeOfTimelineInSeconds"] = p =>
                (double)Timeline(p["timeline"])["currentFrame"] / (double)Timeline(p["timeline"])["fps"],
            ["Pixera.Compound.getCurrentHMSFOfTimeline"] = p => Hmsf(Timeline(p["timeline"])),
            ["Pixera.Compound.createClipOnLayerAtTimeWithResource"] = p =>
            {
                var resource = Resource(p["resource"]);
                ((JArray)Layer(p["layer"])["clips"]).Add(new JObject
                    { ["time"] = p["timeInSeconds"], ["duration"] = resource["duration"], ["resource"] = resource["path"] });
                return Changed(Layer(p["layer"]), "layerChanged");
            },
            ["Pixera.Compound.removeClipOnLayerWithIndex"] = p =>
            {
                Clip(p).Remove();
                return Changed(Layer(p["layer"]), "layerChanged");
            },
            ["Pixera.Compound.removeAllClipsOnLayer"] = p => Set(Layer(p["layer"]), "clips", new JArray(), "layerChanged"),
            ["Pixera.Compound.getClipDurationInSecondsWithIndex"] = p => Clip(p)["duration"],
            ["Pixera.Compound.getClipDurationInFramesWithIndex"] = p => (int)Math.Round((double)Clip(p)["duration"] * Fps(Layer(p["layer"]))),
            ["Pixera.Compound.getClipTimeInSecondsWithIndex"] = p => Clip(p)["time"],
            ["Pixera.Compound.getClipEndTimeInSecondsWithIndex"] = p => (double)Clip(p)["time"] + (double)Clip(p)["duration"],
            ["Pixera.Compound.getResourceDurationInSeconds"] = p => Resource(p["resource"])["duration"],
            ["Pixera.Compound.setParamValue"] = p =>
            {
                var param = Param(p["param"]);
                param.Value = p["value"] ?? throw new ArgumentException("Missing value");
                return Changed(Owner(param), "layerChanged");
            },
            ["Pixera.Compound.getParamValue"] = p => Param(p["param"]).Value,
        };
    }
}
