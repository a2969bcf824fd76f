/*
 * Connects Zalneria ports and channels to a JSON-RPC server reached over TCP. It finds the
 * server's timelines, cues, layers and screens and gives each one a port whose channels send
 * commands back to the server, and it keeps those ports in step with the server. Requests go
 * through the nested Pixera client: it frames JSON over a socket, matches each reply to its caller
 * by id on a background receiver thread, and passes negative-id messages on as monitoring events.
 * Main builds the control ports, runs a full refresh and subscribes to every monitoring event. It
 * then turns its own thread into the pump of a single-thread task scheduler, which runs event
 * handling and name refreshes. Static dictionaries keyed by remote handle hold the mapped objects,
 * and each Map call gives an object a port address whose top nibble names its kind, using one of
 * two schemes chosen by whether any mapped timeline name contains a bracket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using WelviRex;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using static System.Console;
using System.Net.NetworkInformation;

namespace Custom
{
    /// <summary>
    /// Holds the state that everything below shares: one connection in mPixera, the control ports
    /// and their channels, the static handle maps and the task scheduler. The mapping helpers and
    /// maps are static, so the nested Timeline, Cue and Layer types can call MapCue, MapLayer and
    /// gTaskScheduler directly.
    /// </summary>
    public class Script
    {
        // CHANGE LOG
        // 1.1.0 Added Handling of new address scheme which can contain timeline index in the name.
		// 1.1.1 Fixed bugs in RefreshTimeline
		// 1.1.2 FIXED removing of clips, as this is currently buggy in Pixera, just show number of frames for now
        public class SingleThreadTaskScheduler :  TaskScheduler
        {
            /// <summary>
            /// Queues tasks in a blocking collection and runs them one by one on whichever thread
            /// calls RunOnCurrentThread, so work scheduled here runs serially while a single thread
            /// pumps it. isExecuting is per thread, so it is true only on the thread currently
            /// draining the queue, which is how TryExecuteTaskInline tells the pump thread from any
            /// other.
            /// </summary>
            [ThreadStatic] private static bool isExecuting;

            /// <summary>
            /// Unbounded queue filled by QueueTask and drained by RunOnCurrentThread; after
            /// Complete marks it as finished, the drain loop ends once the remaining tasks have
            /// run.
            /// </summary>
            private readonly BlockingCollection<Task> taskQueue = new BlockingCollection<Task>();
            /// <summary>
            /// Passed to every task made by Schedule and to every queue operation; once it is
            /// canceled, the pump stops taking tasks, QueueTask drops new ones, and Schedule
            /// returns tasks that are already canceled.
            /// </summary>
            private readonly CancellationToken cancellationToken;

            public SingleThreadTaskScheduler(CancellationToken cancellationToken)
            {
                this.cancellationToken = cancellationToken;
            }

            /// <summary>
            /// Starts the action as a task on this scheduler, and it runs when the pump reaches it
            /// in the queue. If the action awaits something, it normally resumes here as well,
            /// because await continues on TaskScheduler.Current when no SynchronizationContext is
            /// set. The returned Task is not awaited by the callers in this file.
            /// </summary>
            public Task Schedule(Action action)
            {
                return Task.Factory.StartNew(action, cancellationToken, TaskCreationOptions.None, this);
            }

            /// <summary>
            /// Blocks the calling thread and runs queued tasks in arrival order until the token is
            /// canceled, or until Complete has been called and the queue is empty. Main calls this
            /// last, so Main's thread becomes the pump for the rest of the run.
            /// </summary>
            public void RunOnCurrentThread()
            {
                isExecuting = true;
                try
                {
                    foreach (var task in taskQueue.GetConsumingEnumerable(cancellationToken))
                    {
                        // TryExecuteTask runs the task here and stores its outcome, including any
                        // exception, in the task itself, so one failing task does not stop the
                        // loop.
                        TryExecuteTask(task);
                    }
                }
                catch (OperationCanceledException)
                {
                    // OperationCanceledException happens when the consuming enumerable is canceled, should be safe to just discard it.
                }
                finally
                {
                    // Cleared in finally so that, however the loop ended, this thread no longer
                    // accepts inline execution once it has stopped pumping.
                    isExecuting = false;
                }
            }

            public void Complete()
            {
                // After CompleteAdding, BlockingCollection.Add throws InvalidOperationException,
                // which QueueTask does not catch. The pump still finishes the tasks already
                // queued.
                taskQueue.CompleteAdding();
            }

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                // Returning null tells debugger tooling that the list of queued tasks cannot be
                // shown.
                return null; // we don't support introspection
            }

            /// <summary>
            /// Called by the task infrastructure for each task started on this scheduler. It only
            /// enqueues the task, and the pump thread is what runs it.
            /// </summary>
            protected override void QueueTask(Task task)
            {
                try
                {
                    taskQueue.Add(task, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // if queueing was canceled, the task will be simply discarded
                }
            }

            /// <summary>
            /// Runs a task synchronously only when the current thread is the pump and the task
            /// never went through the queue. A task that was queued returns false, so it runs from
            /// the queue and not twice. Any other thread also gets false, which keeps all scheduled
            /// work on the pump thread.
            /// </summary>
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                if (taskWasPreviouslyQueued) return false;
                return isExecuting && TryExecuteTask(task);
            }
        }


#region Definitions
        /// <summary>
        /// Client for the JSON-RPC server over one TCP connection, which is opened by the first
        /// request and opened again after it drops. Each request gets a fresh id and a
        /// TaskCompletionSource stored in requests. The receiver thread parses each incoming frame
        /// and either completes the matching source or, for negative ids, raises OnGlobalMessage.
        /// The nested Timeline, Cue, Layer and Screen types keep a reference back to this client
        /// and send every command through Request.
        /// </summary>
        public class Pixera
        {
            private string mIp;
            private int mPort;
            /// <summary>
            /// Last id handed out; it is read and incremented only under the requests lock, so
            /// concurrent callers get distinct ids.
            /// </summary>
            private uint mId;
            /// <summary>
            /// Replaced inside Request whenever Connected is false, because a closed TcpClient
            /// cannot connect again; each receiver thread keeps the instance it was started with.
            /// </summary>
            private TcpClient mTcpClient;

            /// <summary>
            /// Raised on the receiver thread for each message whose id is negative.
            /// SetMonitoringEventMode subscribes a handler that moves the work onto the task
            /// scheduler, so no handler work runs on the receiver thread.
            /// </summary>
            public event Action<JObject> OnGlobalMessage;

            /// <summary>
            /// Pending requests keyed by id, shared by request callers and the receiver thread.
            /// Every access locks on the dictionary itself, and Request uses the same lock to guard
            /// connection setup and id generation.
            /// </summary>
            private Dictionary<uint, TaskCompletionSource<JObject>> requests =
                new Dictionary<uint, TaskCompletionSource<JObject>>();

            /// <summary>
            /// Only stores the endpoint; no connection is opened here, because the first Request
            /// finds Connected false and connects.
            /// </summary>
            public Pixera(string ip, int port)
            {
                mIp = ip;
                mPort = port;
                mTcpClient = new TcpClient();
            }

            /// <summary>
            /// Reads exactly the requested number of bytes, looping because NetworkStream.Read may
            /// return fewer than asked. For example, a request for 4 bytes whose first read returns
            /// 3 makes a second read for the last byte. A read of zero bytes means the peer closed
            /// the stream, and the exception ends the receiver loop.
            /// </summary>
            private byte[] ReadBytes(NetworkStream stream, int bytes)
            {
                byte[] result = new byte[bytes];
                for (int index = 0, read; stream.CanRead && index < result.Length; index += read)
                {
                    read = stream.Read(result, index, result.Length - index);
                    if (read == 0)
                        throw new System.IO.EndOfStreamException("Pixera closed the connection.");
                }

                return result;
            }

            /// <summary>
            /// Looks up a handle in the timeline, cue and layer maps, in that order, and returns
            /// the first hit as object, or null if none matches; callers test the result with is or
            /// as. Screens are not searched.
            /// </summary>
            public object FindByHandle(ulong handle)
            {
                {
                    Timeline timeline;
                    if (gMappedTimelines.TryGetValue(handle, out timeline))
                    {
                        return timeline;
                    }
                }

                {
                    Timeline.Cue cue;
                    if (gMappedCues.TryGetValue(handle, out cue))
                    {
                        return cue;
                    }
                }

                {
                    Timeline.Layer layer;
                    if (gMappedLayers.TryGetValue(handle, out layer))
                    {
                        return layer;
                    }
                }

                return null;
            }

            /// <summary>
            /// Body of the background thread that Request starts after connecting. Each frame is a
            /// four-byte header, a four-byte length in the byte order BitConverter uses, and that
            /// many bytes of UTF-8 JSON. Frames are read until the connection closes or a read,
            /// parse or header check throws. Afterwards the client is closed and every pending
            /// request is failed, so callers waiting for a reply get an IOException instead of
            /// waiting forever.
            /// </summary>
            private void ReceiverThreadAction()
            {
                // Captured once, so this thread keeps reading from, and finally closes, the client
                // it was started for, even if Request has meanwhile put a new client in
                // mTcpClient.
                TcpClient client = mTcpClient;
                try
                {
                    NetworkStream stream = client.GetStream();
                    while (client.Connected)
                    {
                        byte[] header = ReadBytes(stream, 4);
                        string headerString = Encoding.UTF8.GetString(header);
                        // A header mismatch means the stream is no longer aligned with the
                        // framing, so the loop stops rather than try to find the next frame.
                        if (headerString != "pxr1")
                        {
                            throw new Exception($"Pixera sent an invalid header! Header should be 'pxr1' but it was: '{headerString}'");
                        }

                        byte[] contentLength = ReadBytes(stream, 4);
                        // BitConverter reads the length in the machine's byte order, which is also
                        // the order Request writes it in.
                        int length = BitConverter.ToInt32(contentLength, 0);
                        byte[] data = ReadBytes(stream, length);
                        string message = Encoding.UTF8.GetString(data);
                        // Each payload must be one JSON object; any other text makes Parse throw,
                        // which ends the receiver.
                        JObject jObject = JObject.Parse(message);
                        if (jObject.ContainsKey("id"))
                        {
                            TaskCompletionSource<JObject> tcs;
                            // Negative ids mark monitoring events that arrive without a request;
                            // ids of zero and above are replies to Request calls.
                            long id = (long) jObject["id"];
                            if (id < 0)
                            {
                                OnGlobalMessage?.Invoke(jObject);
                            }
                            else
                            {
                                tcs = null;
                                lock (requests)
                                {
                                    // Only the lookup happens under the lock. The entry stays in
                                    // the map until the awaiting Request removes it after it
                                    // resumes.
                                    requests.TryGetValue((uint) id, out tcs);
                                }

                                if (tcs == null)
                                {
                                    Logger.Log(LogLevel.Warning, LOG_TAG, $"Answer with id {id} not found: {message}");
                                }
                                else
                                {
                                    // For some reason, sometimes the TaskCompletionSource continues executing the current task immediately instead of dispatching it to the scheduler
                                    Task.Factory.StartNew(() =>
                                    {
                                        // Completing the source inside a separate task keeps the
                                        // receiver thread free to read the next frame while the
                                        // caller's continuation runs.
                                        tcs.SetResult(jObject);
                                    });
                                }
                            }
                        }
                        else
                        {
                            Logger.Log(LogLevel.Warning, LOG_TAG, $"Answer did not contain an id! Ignoring: {message}");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every way out of the loop other than the loop condition ends here: a bad
                    // header, end of stream, a JSON error or a socket error is logged, and the
                    // thread then moves on to cleanup.
                    Logger.Log(LogLevel.Error, LOG_TAG, $"Exception when reading answer {e}");
                }

                if (client.Connected)
                {
                    client.Close();
                }

                // Fail the requests that this connection can no longer answer.
                lock (requests)
                {
                    // Each failure is set inside its own task, like SetResult above, so no
                    // caller's continuation runs while this lock is held. TrySetException does
                    // nothing to sources that are already complete.
                    foreach (var pending in requests.Values)
                    {
                        Task.Factory.StartNew(() => pending.TrySetException(new System.IO.IOException("The connection to Pixera was lost.")));
                    }
                    // A Request whose await throws never reaches its own Remove, so the entries
                    // are dropped here instead.
                    requests.Clear();
                }
            }

            /// <summary>
            /// Wraps Request and returns errorValue for any exception: a lost connection, a failed
            /// connect, or a reply without a result when T is a non-nullable value type. Callers
            /// pass null with a nullable T, so a failure and missing data look the same and are
            /// simply skipped.
            /// </summary>
            public async Task<T> RequestOr<T>(string method, object parameters, T errorValue)
            {
                try
                {
                    return await Request<T>(method, parameters);
                }
                catch (Exception)
                {
                    return errorValue;
                }
            }

            /// <summary>
            /// Sends one JSON-RPC 2.0 call and waits for the reply with the same id. The steps are:
            /// connect if needed, take a new id, register a completion source, write the frame,
            /// then wait for the receiver thread to complete the source. The reply's result field
            /// is converted to T. A reply without a result gives default(T) for reference and
            /// nullable types and an exception for other value types.
            /// </summary>
            public async Task<T> Request<T>(string method, object parameters)
            {
                // Checked once outside the lock and again inside it, so two callers racing on a
                // dead connection do not both reconnect and start two receiver threads.
                if (!mTcpClient.Connected)
                {
                    lock (requests)
                    {
                        if (!mTcpClient.Connected)
                        {
                            // A closed client cannot connect again.
                            mTcpClient = new TcpClient();
                            // Connect is synchronous and runs under the requests lock; if it
                            // fails, the exception leaves Request, and RequestOr turns it into its
                            // error value.
                            mTcpClient.Connect(mIp, mPort);

                            // The receiver is a background thread, so it does not keep the process
                            // alive by itself.
                            Thread receiverThread = new Thread(ReceiverThreadAction);
                            receiverThread.Name = "Pixera-TCP-ReceiverThread";
                            receiverThread.IsBackground = true;
                            receiverThread.Start();
                        }
                    }
                }

                Logger.Log(LogLevel.Debug, LOG_TAG, $"Requesting {method}");

                uint id;
                lock (requests)
                {
                    try
                    {
                        mId++;
                    }
                    catch (OverflowException)
                    {
                        mId = 0;
                    }

                    // Copied inside the lock, so this call keeps its own id even if another caller
                    // increments the counter right afterwards.
                    id = mId;
                }

                Dictionary<string, object> sendData = new Dictionary<string, object>();
                sendData["jsonrpc"] = "2.0";
                sendData["id"] = id;
                sendData["method"] = method;
                // parameters may be null, as in Main's API revision call, and is then sent as a
                // JSON null.
                sendData["params"] = parameters;

                // Formatting.None keeps the JSON on one line; the UTF-8 byte count of this text is
                // what goes into the length field.
                string json = JObject.FromObject(sendData).ToString(Formatting.None);

                Logger.Log(LogLevel.Debug, LOG_TAG, $"Pixera request {id}: {json}");

                NetworkStream stream = mTcpClient.GetStream();

                TaskCompletionSource<JObject> tcs;
                lock (requests)
                {
                    // Registered before the frame is written, so a reply that arrives at once
                    // already finds its entry.
                    requests[id] = new TaskCompletionSource<JObject>();
                    tcs = requests[id];
                }

                // The length counts UTF-8 bytes, not characters; for example, a 10-character JSON
                // text that holds one two-byte character is sent with a length of 11.
                int length = Encoding.UTF8.GetByteCount(json);
                byte[] lengthBytes = BitConverter.GetBytes(length);
                byte[] headerBytes = new byte[] {112, 120, 114, 49};
                // The buffer holds the header, then the length, then the JSON; the JSON is encoded
                // straight into its place after the first eight bytes.
                byte[] buffer = new byte[length + lengthBytes.Length + headerBytes.Length];
                Encoding.UTF8.GetBytes(json, 0, json.Length, buffer, lengthBytes.Length + headerBytes.Length);
                Array.Copy(headerBytes, 0, buffer, 0, headerBytes.Length);
                Array.Copy(lengthBytes, 0, buffer, headerBytes.Length, lengthBytes.Length);
                // Writes from concurrent requests are serialised on the stream object, so two
                // frames never interleave on the wire.
                lock (stream)
                {
                    stream.Write(buffer, 0, buffer.Length);
                }
                await stream.FlushAsync();

                // Resumes when the receiver thread sets the result, or throws if the connection
                // was lost before the reply came.
                JObject result = await tcs.Task;


                lock (requests)
                {
                    requests.Remove(id);
                }

                JToken resultToken = result["result"];
                if (resultToken == null)
                {
                    // default(T) == null holds for reference types and nullable value types, so
                    // those get null back. For a T such as int or bool, a reply without a result
                    // throws instead of returning 0 or false.
                    if (default(T) == null)
                    {
                        return default(T);
                    }
                    throw new NullReferenceException($"The request of {method} returned null! Request details: {json}");
                }
                // Json.NET converts the token to T; for example, a JSON array of numbers becomes
                // the IEnumerable<ulong> that the handle lists use.
                return resultToken.ToObject<T>();
            }

            /// <summary>
            /// Every call adds another handler, so calling it twice would run the callback twice
            /// for each event. The handler only schedules the callback on gTaskScheduler, so
            /// callbacks run one at a time on the pump thread, and gTaskScheduler must exist before
            /// the first event arrives.
            /// </summary>
            public async Task SetMonitoringEventMode(string mode, Action<JObject> callback)
            {
                this.OnGlobalMessage += p => { gTaskScheduler.Schedule(() => callback(p)); };
                // Subscribing happens before the request is sent, so events that arrive right
                // after the server switches modes are not lost.
                await Request<bool>("Pixera.Utility.setMonitoringEventMode",
                    new
                    {
                        eventTypeFilter = mode,
                    });
            }

            /// <summary>
            /// Mirrors one remote timeline as a port with transport, time and opacity channels,
            /// plus two sub-ports that hold the ports of its cues and its layers. Writes to the
            /// channels send transport or opacity commands, while the Refresh methods pull state
            /// from the server into the channels and into the cue and layer maps. A timeline built
            /// with INVALID_PORT_ADDRESS only points at the shared placeholder port and gets no
            /// channels or sub-ports.
            /// </summary>
            public class Timeline
            {
                private Pixera mPixera;
                private IChannel mChannelPlay;
                private IChannel mChannelPause;
                private IChannel mChannelStop;
                private IChannel mChannelIsPlaying;
                private IChannel mChannelIsPaused;
                private IChannel mChannelIsStopped;
                private IChannel mChannelCurrentFrame;
                private IChannel mChannelFps;
                private IChannel mChannelCurrentTime;
                private IChannel mChannelOpacity;
                private IPort mPort;
                private IPort mPortCues;
                private IPort mPortLayers;

                private ulong mHandle;

                /// <summary>
                /// portAddress comes from MapTimeline. For a valid address, the channels sit at
                /// fixed numbers inside the port, and the cue and layer sub-ports get the timeline
                /// address with 0x0100 or 0x0200 set; for example, timeline 0x2003 gets cues at
                /// 0x2103 and layers at 0x2203.
                /// </summary>
                public Timeline(Pixera pixera, ulong handle, ushort portAddress)
                {
                    mPixera = pixera;
                    mHandle = handle;
                    // The placeholder path leaves every channel and sub-port field null, so only
                    // members that use mPort alone work on such a timeline; RefreshTimeline
                    // returns before it reaches any of the others.
                    if (portAddress == INVALID_PORT_ADDRESS)
                        mPort = gPortInvalid;
                    else {
                        mPort = Zalneria.CreatePort("Timeline", portAddress, ZalneriaDatatype.Int32Signed);
                        mChannelPlay = Zalneria.CreateChannel("Play", 10);
                        mChannelPlay.Min = 0;
                        mChannelPlay.Max = 1;
                        mChannelPlay.ValueSet += OnChannelPlaySet;
                        mPort.Add(mChannelPlay);
                        mChannelPause = Zalneria.CreateChannel("Pause", 20);
                        mChannelPause.Min = 0;
                        mChannelPause.Max = 1;
                        mChannelPause.ValueSet += OnChannelPauseSet;
                        mPort.Add(mChannelPause);
                        mChannelStop = Zalneria.CreateChannel("Stop", 30);
                        mChannelStop.Min = 0;
                        mChannelStop.Max = 1;
                        mChannelStop.ValueSet += OnChannelStopSet;
                        mPort.Add(mChannelStop);
                        mChannelIsPlaying = Zalneria.CreateChannel("Is Playing", 15);
                        mChannelIsPlaying.Min = 0;
                        mChannelIsPlaying.Max = 1;
                        mPort.Add(mChannelIsPlaying);
                        mChannelIsPaused = Zalneria.CreateChannel("Is Paused", 25);
                        mChannelIsPaused.Min = 0;
                        mChannelIsPaused.Max = 1;
                        mPort.Add(mChannelIsPaused);
                        mChannelIsStopped = Zalneria.CreateChannel("Is Stopped", 35);
                        mChannelIsStopped.Min = 0;
                        mChannelIsStopped.Max = 1;
                        mPort.Add(mChannelIsStopped);
                        mChannelCurrentFrame = Zalneria.CreateChannel("Current Frame", 40);
                        mPort.Add(mChannelCurrentFrame);
                        mChannelFps = Zalneria.CreateChannel("FPS", 50);
                        mPort.Add(mChannelFps);
                        mChannelCurrentTime = Zalneria.CreateChannel("Current Time", 60);
                        // Holds text such as 01:00:05:00 built by RefreshCurrentTime, so its
                        // datatype is switched to String.
                        mChannelCurrentTime.Datatype = ZalneriaDatatype.String;
                        mPort.Add(mChannelCurrentTime);
                        mChannelOpacity = Zalneria.CreateChannel("Opacity", 70);
                        mChannelOpacity.Min = 0;
                        // Values from 0 to 100 on this channel become 0 to 1 on the server; see
                        // OnChannelOpacitySet.
                        mChannelOpacity.Max = 100;
                        mChannelOpacity.ValueSet += OnChannelOpacitySet;
                        mPort.Add(mChannelOpacity);
                        mPortCues = Zalneria.CreatePort("Cues", (ushort) (mPort.Address | TIMELINE_CUES), ZalneriaDatatype.Int32Signed);
                        mPort.Add(mPortCues);
                        mPortLayers =
                            Zalneria.CreatePort("Layers", (ushort) (mPort.Address | TIMELINE_LAYERS), ZalneriaDatatype.Int32Signed);
                        mPort.Add(mPortLayers);
                    }
                }

                public ulong Handle => mHandle;

                public Pixera Pixera => mPixera;

                public IPort Port => mPort;

                public IPort PortCues => mPortCues;

                public IPort PortLayers => mPortLayers;

                public ushort Address => mPort.Address;

                /// <summary>
                /// Renames the port and calls Reset on it when it is already attached. No Save
                /// happens here; RefreshTimeline reports the change so that its caller saves once.
                /// </summary>
                public string Name
                {
                    get => mPort.Name;

                    set
                    {
                        if (mPort.Name != value)
                        {
                            mPort.Name = value;
                            if (mPort.IsAttachedToZalneria)
                            {
                                mPort.Reset();
                            }
                        }
                    }
                }

                public IChannel ChannelPlay => mChannelPlay;

                /// <summary>
                /// Sends Play only when the value changed and is a positive int. A non-int value
                /// counts as -1, and a change back to 0 sends nothing, so the channel behaves like
                /// a trigger. The returned bool is not used.
                /// </summary>
                private async void OnChannelPlaySet(object sender, ValueSetEventArgs args)
                {
                    Logger.Log(LogLevel.Debug, LOG_TAG, "OnChannelPlaySet");

                    if (args.ValueChanged)
                    {
                        int play = -1;
                        if (args.Value is int)
                        {
                            play = (int) args.Value;
                        }

                        if (play > 0)
                        {
                            bool ignored = await mPixera.Request<bool>("Pixera.Timelines.Timeline.setTransportMode",
                                new
                                {
                                    timelineHandle = mHandle,
                                    transportMode = (int) TransportMode.Play,
                                });
                        }
                    }
                }

                /// <summary>
                /// Same trigger rule as the play handler, sending the Pause mode.
                /// </summary>
                private async void OnChannelPauseSet(object sender, ValueSetEventArgs args)
                {
                    Logger.Log(LogLevel.Debug, LOG_TAG, "OnChannelPauseSet");

                    if (args.ValueChanged)
                    {
                        int pause = -1;
                        if (args.Value is int)
                        {
                            pause = (int) args.Value;
                        }

                        if (pause > 0)
                        {
                            bool ignored = await mPixera.Request<bool>("Pixera.Timelines.Timeline.setTransportMode",
                                new
                                {
                                    timelineHandle = mHandle,
                                    transportMode = (int) TransportMode.Pause,
                                });
                        }
                    }
                }

                /// <summary>
                /// Same trigger rule as the play handler, sending the Stop mode.
                /// </summary>
                private async void OnChannelStopSet(object sender, ValueSetEventArgs args)
                {
                    Logger.Log(LogLevel.Debug, LOG_TAG, "OnChannelStopSet");

                    if (args.ValueChanged)
                    {
                        int stop = -1;
                        if (args.Value is int)
                        {
                            stop = (int) args.Value;
                        }

                        if (stop > 0)
                        {
                            bool ignored = await mPixera.Request<bool>("Pixera.Timelines.Timeline.setTransportMode",
                                new
                                {
                                    timelineHandle = mHandle,
                                    transportMode = (int) TransportMode.Stop,
                                });
                        }
                    }
                }

                private async void OnChannelOpacitySet(object sender, ValueSetEventArgs args)
                {
                    Logger.Log(LogLevel.Debug, LOG_TAG, "OnChannelOpacitySet");

                    if (args.ValueChanged)
                    {
                        double opacity = Convert.ToDouble(args.Value);
                        await mPixera.Request<object>("Pixera.Timelines.Timeline.setOpacity", new
                        {
                            handle = mHandle,
                            value = opacity / 100,
                        });
                    }
                }

                /// <summary>
                /// Formats the last two decimal digits of num with a leading zero: 7 gives 07, 42
                /// gives 42, 123 gives 23, and zero or a negative number gives 00. The digit count
                /// comes from the base-10 logarithm plus one, and numbers with three or more digits
                /// keep only their last two.
                /// </summary>
                private static string LeadingZero(long num)
                {
                    if (num <= 0)
                    {
                        return "00";
                    }

                    int digits = (int) Math.Log(num, 10) + 1;
                    if (digits == 1)
                    {
                        return "0" + num;
                    }
                    else if (digits == 2)
                    {
                        return num.ToString();
                    }
                    else
                    {
                        return num.ToString().Substring(digits - 2);
                    }
                }

                /// <summary>
                /// Writes the time, treated as a frame count, to Current Frame and an
                /// hours:minutes:seconds:frames string to Current Time. Monitoring position events
                /// pass the time in, so only the fps is fetched in that case; with no arguments
                /// both come from the server. If either request fails, the method returns without
                /// touching any channel.
                /// </summary>
                public async Task RefreshCurrentTime(long? optTime = null, long? optFps = null)
                {
                    Logger.Log(LogLevel.Debug, LOG_TAG, "Refreshing CurrentTime");
                    long time;
                    long fps;

                    if (optTime != null)
                    {
                        time = (long) optTime;
                    }
                    else
                    {
                        double? currentTime = await mPixera.RequestOr<double?>("Pixera.Timelines.Timeline.getCurrentTime",
                            new
                            {
                                handle = mHandle,
                            }, null);
                        if (currentTime == null)
                        {
                            return;
                        }
                        else time = (long) currentTime;
                    }

                    if (optFps != null)
                    {
                        fps = (long) optFps;
                    }
                    else
                    {
                        double? frameRate = await mPixera.RequestOr<double?>("Pixera.Timelines.Timeline.getFps",
                            new
                            {
                                handle = mHandle,
                            }, null);
                        if (frameRate == null)
                        {
                            return;
                        }
                        else fps = (long) frameRate;
                    }

                    // The FPS channel is written only when the value differs, so repeated position
                    // updates do not rewrite an unchanged value.
                    if ((int?) mChannelFps.Value != (int) fps)
                    {
                        mChannelFps.Value = (int) fps;
                    }

                    mChannelCurrentFrame.Value = (int) time;
                    // Built from the right: at 25 fps, 90125 frames gives frames 90125 % 25 = 0,
                    // then seconds 3605 % 60 = 5, minutes 60 % 60 = 0 and hours 1, which makes
                    // 01:00:05:00.
                    string res = ":" + LeadingZero(time % fps);
                    time /= fps;
                    res = ":" + LeadingZero(time % 60) + res;
                    time /= 60;
                    res = ":" + LeadingZero(time % 60) + res;
                    time /= 60;
                    // Hours are not reduced by any modulus, but LeadingZero keeps only two digits,
                    // so 123 hours show as 23.
                    res = LeadingZero(time) + res;
                    mChannelCurrentTime.Value = res;
                    Logger.Log(LogLevel.Debug, LOG_TAG, "Refreshing CurrentTime done");
                }

                /// <summary>
                /// For a known mode, sets exactly one of Is Paused, Is Playing and Is Stopped to 1
                /// and the other two to 0; a null reply or Unknown leaves all three as they were.
                /// </summary>
                public async Task RefreshPlayPauseStop()
                {
                    Logger.Log(LogLevel.Debug, LOG_TAG, "Refreshing PlayPauseStop");
                    // The type is nullable, so a reply without a result gives null here instead of
                    // throwing.
                    TransportMode? transportMode = await mPixera.Request<TransportMode?>(
                        "Pixera.Timelines.Timeline.getTransportMode", new
                        {
                            handle = mHandle,
                        });

                    if (transportMode != null)
                    {
                        switch (transportMode)
                        {
                            case TransportMode.Pause:
                                mChannelIsPaused.Value = 1;
                                mChannelIsPlaying.Value = 0;
                                mChannelIsStopped.Value = 0;
                                break;
                            case TransportMode.Play:
                                mChannelIsPaused.Value = 0;
                                mChannelIsPlaying.Value = 1;
                                mChannelIsStopped.Value = 0;
                                break;
                            case TransportMode.Stop:
                                mChannelIsPaused.Value = 0;
                                mChannelIsPlaying.Value = 0;
                                mChannelIsStopped.Value = 1;
                                break;
                            default:
                                break;
                        }
                    }

                    Logger.Log(LogLevel.Debug, LOG_TAG, "Refreshing PlayPauseStop done");
                }

                /// <summary>
                /// Brings this timeline's cue ports in line with the server's cue list and returns
                /// true if anything that needs saving changed. It works on a snapshot of the cue
                /// handles mapped to this timeline: every handle the server lists is taken out of
                /// the snapshot, and whatever is left at the end no longer exists and is unmapped.
                /// A listed handle that was not in the snapshot is new, which counts as a change.
                /// </summary>
                public async Task<bool> RefreshCues()
                {
                    Logger.Log(LogLevel.Debug, LOG_TAG, "RefreshingCues");
                    bool modified = false;
                    IEnumerable<ulong> cueHandles = await mPixera.Request<IEnumerable<ulong>>(
                        "Pixera.Timelines.Timeline.getCues", new
                        {
                            handle = mHandle,
                        });

                    // A copy of the keys, so unmapping below can change gMappedCues while this set
                    // is being used.
                    HashSet<ulong> cues = GetMappedCueKeys(x => x.Value.Timeline == this);
                    foreach (ulong cueHandle in cueHandles)
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, $"RefreshingCue {cueHandle}");
                        if (!cues.Remove(cueHandle))
                        {
                            modified = true;
                        }

                        // MapCue needs the number for the new address scheme. A cue whose number
                        // cannot be read is skipped this round, but its handle has already left
                        // the snapshot, so an existing mapping for it is kept.
                        int? number = await mPixera.Request<int?>("Pixera.Timelines.Cue.getNumber", new
                        {
                            handle = cueHandle
                        });

                        if (number != null)
                        {
                            // For a known handle this returns the existing cue, moving it to a new
                            // address if its number changed under the new scheme; otherwise it
                            // creates the cue and adds its port to PortCues.
                            Cue cue = MapCue(cueHandle, this, (int) number);

                            string cueName = await mPixera.Request<string>("Pixera.Timelines.Cue.getName", new
                            {
                                handle = cueHandle,
                            });

                            // Setting CueName schedules the relabel on the task scheduler, so the
                            // port name follows later, when the pump reaches it.
                            if (cueName != cue.CueName)
                            {
                                cue.CueName = cueName;
                                modified = true;
                            }

                            // The index is fetched only for unnamed cues, because the label uses
                            // Cue # and the index only when the name is empty.
                            if (string.IsNullOrEmpty(cue.CueName))
                            {
                                int cueIndex = await mPixera.Request<int>("Pixera.Timelines.Cue.getIndex", new
                                {
                                    handle = cueHandle,
                                });

                                if (cueIndex != cue.CueIndex)
                                {
                                    cue.CueIndex = cueIndex;
                                    modified = true;
                                }

                            }
                        }

                    }

                    // Handles still in the set belong to cues this timeline had mapped but the
                    // server no longer lists.
                    foreach (ulong cueHandle in cues)
                    {
                        Cue cue = UnmapCue(cueHandle);
                        if (cue != null)
                        {
                            if (cue.Port.IsAttachedToZalneria)
                            {
                                PortCues.Remove(cue.Port);
                            }

                            modified = true;
                        }
                    }

                    Logger.Log(LogLevel.Debug, LOG_TAG, "Refreshing Cues done.");
                    return modified;
                }

                /// <summary>
                /// Returns the layer handles in server order, and RefreshLayers uses that order as
                /// the layer index. The fallback asks for index 0, 1, 2 and so on, one request
                /// each, and stops at the first reply that is null or 0, so a missing result or a
                /// zero handle ends the list.
                /// </summary>
                private async Task<IEnumerable<ulong>> GetLayers()
                {
                    IEnumerable<ulong> layerHandles = await mPixera.Request<IEnumerable<ulong>>(
                        "Pixera.Timelines.Timeline.getLayers", new
                        {
                            handle = mHandle,
                        });

                    // New Pixera.Timelines.Timeline.getLayers function was not deployed in Pixera 3.0 so we do it manually as we have to!
                    if (layerHandles == null)
                    {
						var tmp = new List<ulong>();
                        for (int i = 0;;i++)
                        {
                            ulong? tmpHandle = await mPixera.Request<ulong?>(
                            "Pixera.Timelines.Timeline.getLayerAtIndex", new
                            {
                                handle = mHandle,
                                index = i
                            });
                            
                            // getLayerAtIndex is requested as ulong?, so a reply without a result
                            // becomes null and ends the loop instead of throwing.
                            if (tmpHandle == null || tmpHandle.Value == 0) break;

                            tmp.Add(tmpHandle.Value); 
                        }

                        layerHandles = tmp;
                    }

                    return layerHandles;
                }

                /// <summary>
                /// Syncs this timeline's layer ports with the server the same way RefreshCues does
                /// for cues: take a snapshot, remove each listed handle, and unmap what is left. A
                /// layer's position in the returned list becomes its index, so a reorder on the
                /// server renumbers the layers and counts as a change.
                /// </summary>
                public async Task<bool> RefreshLayers()
                {
                    Logger.Log(LogLevel.Debug, LOG_TAG, "Refreshing Layers");
                    bool modified = false;
                    HashSet<ulong> layers = GetMappedLayerKeys(x => x.Value.Timeline == this);
                    int index = 0;
                    foreach (ulong layerHandle in await GetLayers())
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, $"Refreshing Layer {layerHandle}");
                        if (!layers.Remove(layerHandle))
                        {
                            modified = true;
                        }

                        // Creates the layer and adds its port to PortLayers when the handle is
                        // new, otherwise returns the mapped one.
                        Layer layer =
                            MapLayer(layerHandle, this);

                        // A new layer starts with index Int32.MinValue, so its first pass always
                        // differs and counts as a change, even at index 0.
                        if (layer.Index != index)
                        {
                            layer.Index = index;
                            modified = true;
                        }

                        string name =
                            await Pixera.Request<string>("Pixera.Timelines.Layer.getName", new
                            {
                                handle = layerHandle,
                            });

                        // An unnamed layer is labelled by its index, so compare the labels.
                        string oldName = layer.Name;
                        layer.Name = name;
                        if(layer.Name != oldName)
                        {
                          modified = true;
                        }
                        index++;
                    }

                    foreach (ulong layerHandle in layers)
                    {
                        Layer layer = UnmapLayer(layerHandle);
                        if (layer != null)
                        {
                            PortLayers.Remove(layer.Port);
                            modified = true;
                        }
                    }

                    Logger.Log(LogLevel.Debug, LOG_TAG, "Refreshing Layers done");
                    return modified;
                }

                /// <summary>
                /// Reads a layer's opacity, the x, y and z of its Position and Rotation nodes, and
                /// the w, h and d of its Size node. Each value is compared with the stored current
                /// value and stored if it differs, and the method returns true if any differed.
                /// Every parameter takes two lookups, first the node by name and then the parameter
                /// by name, before its value is read. Value reads use RequestOr, so a failed read
                /// leaves that field alone, while the lookups use Request and throw on failure. The
                /// layer is mapped first, which creates it if needed.
                /// </summary>
                public async Task<bool> RefreshLayerCurrents(ulong layerHandle)
                {
                    bool modified = false;
                    Layer layer = MapLayer(layerHandle, this);
                    {
                        double? opacity =
                            await Pixera.RequestOr<double?>("Pixera.Timelines.Layer.getOpacity",
                                new
                                {
                                    handle = layerHandle,
                                }, null);
                        if (opacity != null)
                        {
                            double value = (double) opacity;
                            if (layer.CurrentOpacity != value)
                            {
                                layer.CurrentOpacity = value;
                                modified = true;
                            }
                        }
                    }

                    {
                        // The node handle is fetched once per group and reused for all three of
                        // its parameters.
                        ulong positionHandle = await Pixera.Request<ulong>("Pixera.Timelines.Layer.getNodeWithName",
                            new
                            {
                                handle = layerHandle,
                                name = "Position"
                            });

                        {
                            ulong xHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                            {
                                handle = positionHandle,
                                name = "x",
                            });

                            double? x = await Pixera.RequestOr<double?>("Pixera.Timelines.Param.getValue", new
                            {
                                handle = xHandle,
                            }, null);

                            if (x != null)
                            {
                                double value = (double) x;
                                if (layer.CurrentPositionX != value)
                                {
                                    layer.CurrentPositionX = value;
                                    modified = true;
                                }
                            }
                        }

                        {
                            ulong yHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                            {
                                handle = positionHandle,
                                name = "y",
                            });

                            double? y = await Pixera.RequestOr<double?>("Pixera.Timelines.Param.getValue", new
                            {
                                handle = yHandle,
                            }, null);

                            if (y != null)
                            {
                                double value = (double) y;
                                if (layer.CurrentPositionY != value)
                                {
                                    layer.CurrentPositionY = value;
                                    modified = true;
                                }
                            }
                        }

                        {
                            ulong zHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                            {
                                handle = positionHandle,
                                name = "z",
                            });

                            double? z = await Pixera.RequestOr<double?>("Pixera.Timelines.Param.getValue", new
                            {
                                handle = zHandle,
                            }, null);

                            if (z != null)
                            {
                                double value = (double) z;
                                if (layer.CurrentPositionZ != value)
                                {
                                    layer.CurrentPositionZ = value;
                                    modified = true;
                                }
                            }
                        }
                    }

                    {
                        ulong rotationHandle = await Pixera.Request<ulong>("Pixera.Timelines.Layer.getNodeWithName",
                            new
                            {
                                handle = layerHandle,
                                name = "Rotation"
                            });

                        {
                            ulong xHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                            {
                                handle = rotationHandle,
                                name = "x",
                            });

                            double? x = await Pixera.RequestOr<double?>("Pixera.Timelines.Param.getValue", new
                            {
                                handle = xHandle,
                            }, null);

                            if (x != null)
                            {
                                double value = (double) x;
                                if (layer.CurrentRotationX != value)
                                {
                                    layer.CurrentRotationX = value;
                                    modified = true;
                                }
                            }
                        }

                        {
                            ulong yHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                            {
                                handle = rotationHandle,
                                name = "y",
                            });

                            double? y = await Pixera.RequestOr<double?>("Pixera.Timelines.Param.getValue", new
                            {
                                handle = yHandle,
                            }, null);

                            if (y != null)
                            {
                                double value = (double) y;
                                if (layer.CurrentRotationY != value)
                                {
                                    layer.CurrentRotationY = value;
                                    modified = true;
                                }
                            }
                        }

                        {
                            ulong zHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                            {
                                handle = rotationHandle,
                                name = "z",
                            });

                            double? z = await Pixera.RequestOr<double?>("Pixera.Timelines.Param.getValue", new
                            {
                                handle = zHandle,
                            }, null);

                            if (z != null)
                            {
                                double value = (double) z;
                                if (layer.CurrentRotationZ != value)
                                {
                                    layer.CurrentRotationZ = value;
                                    modified = true;
                                }
                            }
                        }
                    }

                    {
                        ulong sizeHandle = await Pixera.Request<ulong>("Pixera.Timelines.Layer.getNodeWithName",
                            new
                            {
                                handle = layerHandle,
                                name = "Size"
                            });

                        {
                            ulong wHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                            {
                                handle = sizeHandle,
                                name = "w",
                            });

                            double? w = await Pixera.RequestOr<double?>("Pixera.Timelines.Param.getValue", new
                            {
                                handle = wHandle,
                            }, null);

                            if (w != null)
                            {
                                double value = (double) w;
                                if (layer.CurrentSizeW != value)
                                {
                                    layer.CurrentSizeW = value;
                                    modified = true;
                                }
                            }
                        }

                        {
                            ulong hHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                            {
                                handle = sizeHandle,
                                name = "h",
                            });

                            double? h = await Pixera.RequestOr<double?>("Pixera.Timelines.Param.getValue", new
                            {
                                handle = hHandle,
                            }, null);

                            if (h != null)
                            {
                                double value = (double) h;
                                if (layer.CurrentSizeH != value)
                                {
                                    layer.CurrentSizeH = value;
                                    modified = true;
                                }
                            }
                        }

                        {
                            ulong dHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                            {
                                handle = sizeHandle,
                                name = "d",
                            });

                            double? d = await Pixera.RequestOr<double?>("Pixera.Timelines.Param.getValue", new
                            {
                                handle = dHandle,
                            }, null);

                            if (d != null)
                            {
                                double value = (double) d;
                                if (layer.CurrentSizeD != value)
                                {
                                    layer.CurrentSizeD = value;
                                    modified = true;
                                }
                            }
                        }
                    }
                    return modified;
                }

                /// <summary>
                /// Mirrors one remote cue as a port with a trigger channel at number 10 and an
                /// applied channel at number 20. Its label is the cue name or, when the name is
                /// empty, Cue # followed by its index, and changes to either one are applied
                /// through the task scheduler. The port can be moved to another address with its
                /// channels kept, which MapCue does when a cue's number changes under the new
                /// scheme.
                /// </summary>
                public class Cue
                {
                    private ulong mHandle;
                    private IChannel mChannelTrigger;
                    private IPort mPort;
                    private string mCueName;
                    private int mCueIndex;
                    private Timeline mTimeline;

                    /// <summary>
                    /// channelAddress is the port address chosen by MapCue; the channel numbers 10
                    /// and 20 are what the Name setter and the cueApplied event handler look up.
                    /// </summary>
                    public Cue(Timeline timeline, ulong handle, ushort channelAddress)
                    {
                        mTimeline = timeline;
                        mHandle = handle;
                        mPort = Zalneria.CreatePort("Cue", channelAddress, ZalneriaDatatype.Int32Signed);
                        mChannelTrigger = Zalneria.CreateChannel("Trigger", 10);
                        mChannelTrigger.Min = 0;
                        mChannelTrigger.Max = 1;
                        mChannelTrigger.ValueSet += triggerCue;
                        mPort.Add(mChannelTrigger);
                        mChannelTrigger = Zalneria.CreateChannel("Applied", 20);
                        mChannelTrigger.Min = 0;
                        mChannelTrigger.Max = 1;
                        mPort.Add(mChannelTrigger);
                    }

                    public Pixera Pixera => mTimeline.Pixera;

                    public Timeline Timeline => mTimeline;

                    /// <summary>
                    /// Applies the cue for any positive int without checking ValueChanged, so
                    /// writing 1 again applies it again whenever ValueSet is raised for that write.
                    /// </summary>
                    private async void triggerCue(object sender, ValueSetEventArgs args)
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, "TriggeringCue");
                        if (args.Value is int && Convert.ToInt32(args.Value) > 0)
                        {
                            await Pixera.Request<object>("Pixera.Timelines.Cue.apply", new
                            {
                                handle = mHandle,
                            });
                        }
                    }

                    /// <summary>
                    /// Set by RefreshCues and reset to null by MapCue when the address moves; a
                    /// change schedules RefreshCueName instead of relabelling inline.
                    /// </summary>
                    public string CueName
                    {
                        get { return mCueName; }
                        set
                        {
                            if (mCueName != value)
                            {
                                mCueName = value;
                                gTaskScheduler.Schedule(RefreshCueName);
                            }
                        }
                    }

                    /// <summary>
                    /// Used for the label only when the name is empty; a change schedules the same
                    /// refresh as CueName.
                    /// </summary>
                    public int CueIndex
                    {
                        get { return mCueIndex; }
                        set
                        {
                            if (mCueIndex != value)
                            {
                                mCueIndex = value;
                                gTaskScheduler.Schedule(RefreshCueName);
                            }
                        }
                    }

                    /// <summary>
                    /// Picks the label: the cue name when it has at least one character, otherwise
                    /// Cue # and the index, for example Cue #4.
                    /// </summary>
                    protected void RefreshCueName()
                    {
                        if (CueName != null && CueName.Any())
                        {
                            Name = CueName;
                        }
                        else
                        {
                            Name = "Cue #" + CueIndex;
                        }
                    }


                    /// <summary>
                    /// A rename also relabels the two channels as Execute &lt;name&gt; and
                    /// &lt;name&gt; executed, then calls Reset and Save when the port is attached,
                    /// so the new label is persisted. The setter is protected, so outside code
                    /// changes the label through CueName and CueIndex.
                    /// </summary>
                    public string Name
                    {
                        get { return mPort.Name; }
                        protected set
                        {
                            if (mPort.Name != value)
                            {
                                mPort.Name = value;
                                try
                                {
                                    mPort.FindChannel(10).Name = "Execute " +
                                                                 value;
                                    mPort.FindChannel(20).Name = value +
                                                                 " executed";
                                }
                                catch (NullReferenceException)
                                {
                                    // For some reason accesing FindChannel results in NullReferenceExceptions always after some time
                                }

                                if (mPort.IsAttachedToZalneria)
                                {
                                    mPort.Reset();
                                    Zalneria.Save();
                                }
                            }
                        }
                    }

                    /// <summary>
                    /// Moving builds a new port at the new address with the old name and datatype,
                    /// moves every channel across, and, if the old port was attached, swaps the
                    /// ports inside the timeline's cue port. The channel list is copied with ToList
                    /// first because channels are removed from the old port inside the loop. The
                    /// cue keeps its handle, so its entry in gMappedCues stays valid.
                    /// </summary>
                    public uint Address
                    {
                        get { return mPort.Address; }
                        set
                        {
                            IPort oldPort = mPort;
                            bool wasAttached = oldPort.IsAttachedToZalneria;
                            mPort = Zalneria.CreatePort(oldPort.Name, (ushort) value, oldPort.Datatype);
                            foreach (var channel in oldPort.Channels.ToList())
                            {
                                oldPort.Remove(channel);
                                mPort.Add(channel);
                            }

                            if (wasAttached)
                            {
                                mTimeline.mPortCues.Remove(oldPort);
                                mTimeline.mPortCues.Add(mPort);
                            }
                        }
                    }

                    public IPort Port => mPort;
                }

                /// <summary>
                /// Mirrors one remote layer as a port of float channels for opacity, position,
                /// rotation and size. Each channel write finds the matching node and parameter on
                /// the server and sets it. The label is the layer name or, when there is no name,
                /// Layer # and the layer's one-based position.
                /// </summary>
                public class Layer
                {
                    private ulong mHandle;
                    private IPort mPort;
                    private Timeline mTimeline;
                    private IChannel mChannelOpacity;
                    private IChannel mChannelCurrentOpacity;
                    private IChannel mChannelPositionX;
                    private IChannel mChannelCurrentPositionX;
                    private IChannel mChannelPositionY;
                    private IChannel mChannelCurrentPositionY;
                    private IChannel mChannelPositionZ;
                    private IChannel mChannelCurrentPositionZ;
                    private IChannel mChannelRotationX;
                    private IChannel mChannelCurrentRotationX;
                    private IChannel mChannelRotationY;
                    private IChannel mChannelCurrentRotationY;
                    private IChannel mChannelRotationZ;
                    private IChannel mChannelCurrentRotationZ;
                    private IChannel mChannelSizeW;
                    private IChannel mChannelCurrentSizeW;
                    private IChannel mChannelSizeH;
                    private IChannel mChannelCurrentSizeH;
                    private IChannel mChannelSizeD;
                    private IChannel mChannelCurrentSizeD;
                    private string mName;
                    /// <summary>
                    /// Int32.MinValue marks an index that was never set, so the first real index, 0
                    /// included, counts as a change in RefreshLayers and schedules a name refresh.
                    /// </summary>
                    private int mIndex = Int32.MinValue;
                    
                    public Layer(Timeline timeline, ulong handle, ushort portAddress)
                    {
                        mTimeline = timeline;
                        mHandle = handle;
                        mPort = Zalneria.CreatePort("Layer", portAddress, ZalneriaDatatype.Int32Signed);
                        // The port is created as Int32Signed and then switched to Float; the
                        // handlers below unbox args.Value as float.
                        mPort.Datatype = ZalneriaDatatype.Float;
                        mChannelOpacity = Zalneria.CreateChannel("Opacity", 10);
                        mChannelOpacity.Unit = "%";
                        mChannelOpacity.Min = 0;
                        mChannelOpacity.Max = 100;
                        mChannelOpacity.ValueSet += ChannelOpacityValueSet;
                        mPort.Add(mChannelOpacity);
							
                        mChannelPositionX = Zalneria.CreateChannel("Position X", 20);
                        // Position channels are limited to -20000 to 20000, rotation to -360 to
                        // 360, and size to 0 up to Int32.MaxValue.
                        mChannelPositionX.Min = -20000;
                        mChannelPositionX.Max = 20000;
                        mChannelPositionX.ValueSet += ChannelPositionXValueSet;
                        mPort.Add(mChannelPositionX);
							
                        mChannelPositionY = Zalneria.CreateChannel("Position Y", 30);
                        mChannelPositionY.Min = -20000;
                        mChannelPositionY.Max = 20000;
                        mChannelPositionY.ValueSet += ChannelPositionYValueSet;
                        mPort.Add(mChannelPositionY);
							
                        mChannelPositionZ = Zalneria.CreateChannel("Position Z", 40);
                        mChannelPositionZ.Min = -20000;
                        mChannelPositionZ.Max = 20000;
                        mChannelPositionZ.ValueSet += ChannelPositionZValueSet;
                        mPort.Add(mChannelPositionZ);

                        mChannelRotationX = Zalneria.CreateChannel("Rotation X", 50);
                        mChannelRotationX.Min = -360;
                        mChannelRotationX.Max = 360;
                        mChannelRotationX.ValueSet += ChannelRotationXValueSet;
                        mPort.Add(mChannelRotationX);
							
                        mChannelRotationY = Zalneria.CreateChannel("Rotation Y", 60);
                        mChannelRotationY.Min = -360;
                        mChannelRotationY.Max = 360;
                        mChannelRotationY.ValueSet += ChannelRotationYValueSet;
                        mPort.Add(mChannelRotationY);
							
                        mChannelRotationZ = Zalneria.CreateChannel("Rotation Z", 70);
                        mChannelRotationZ.Min = -360;
                        mChannelRotationZ.Max = 360;
                        mChannelRotationZ.ValueSet += ChannelRotationZValueSet;
                        mPort.Add(mChannelRotationZ);
                        
                        mChannelSizeW = Zalneria.CreateChannel("Size W", 80);
                        mChannelSizeW.Min = 0;
                        mChannelSizeW.Max = Int32.MaxValue;
                        mChannelSizeW.ValueSet += ChannelSizeWValueSet;
                        mPort.Add(mChannelSizeW);
							
                        mChannelSizeH = Zalneria.CreateChannel("Size H", 90);
                        mChannelSizeH.Min = 0;
                        mChannelSizeH.Max = Int32.MaxValue;
                        mChannelSizeH.ValueSet += ChannelSizeHValueSet;
                        mPort.Add(mChannelSizeH);
							
                        mChannelSizeD = Zalneria.CreateChannel("Size D", 100);
                        mChannelSizeD.Min = 0;
                        mChannelSizeD.Max = Int32.MaxValue;
                        mChannelSizeD.ValueSet += ChannelSizeDValueSet;
                        mPort.Add(mChannelSizeD);
                    }

                    /// <summary>
                    /// Divides the 0 to 100 channel by 100, so 50 becomes 0.5. The (float) cast
                    /// unboxes, so args.Value must be a boxed float, or InvalidCastException is
                    /// thrown before any request is sent.
                    /// </summary>
                    private async void ChannelOpacityValueSet(object sender, ValueSetEventArgs args)
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, "ChannelOpacityValueSetting");
                        double opacity = (float) args.Value / 100d;
                        await Pixera.Request<object>("Pixera.Timelines.Layer.setOpacity", new
                        {
                            handle = mHandle,
                            value = opacity,
                        });
                    }

                    /// <summary>
                    /// Finds this layer's Position node, then its x parameter, and sets that
                    /// parameter to the channel value. Both lookups run on every change, so no node
                    /// or parameter handle is cached between writes.
                    /// </summary>
                    private async void ChannelPositionXValueSet(object sender, ValueSetEventArgs args)
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, "ChannelPositionXValueSetting");
                        ulong positionHandle = await Pixera.Request<ulong>("Pixera.Timelines.Layer.getNodeWithName", new
                        {
                            handle = mHandle,
                            name = "Position",
                        });

                        ulong xHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                        {
                            handle = positionHandle,
                            name = "x",
                        });

                        double value = (float) args.Value;


                        await Pixera.Request<object>("Pixera.Timelines.Param.setValue", new
                        {
                            handle = xHandle,
                            value = value,
                        });
                    }
                    /// <summary>
                    /// Same steps as the X handler, on the y parameter of the Position node.
                    /// </summary>
                    private async void ChannelPositionYValueSet(object sender, ValueSetEventArgs args)
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, "ChannelPositionYValueSetting");
                        ulong positionHandle = await Pixera.Request<ulong>("Pixera.Timelines.Layer.getNodeWithName", new
                        {
                            handle = mHandle,
                            name = "Position",
                        });

                        ulong yHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                        {
                            handle = positionHandle,
                            name = "y",
                        });

                        double value = (float) args.Value;

                        await Pixera.Request<object>("Pixera.Timelines.Param.setValue", new
                        {
                            handle = yHandle,
                            value = value,
                        });
                    }
                    /// <summary>
                    /// Same steps as the X handler, on the z parameter of the Position node.
                    /// </summary>
                    private async void ChannelPositionZValueSet(object sender, ValueSetEventArgs args)
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, "ChannelPositionZValueSetting");
                        ulong positionHandle = await Pixera.Request<ulong>("Pixera.Timelines.Layer.getNodeWithName", new
                        {
                            handle = mHandle,
                            name = "Position",
                        });

                        ulong zHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                        {
                            handle = positionHandle,
                            name = "z",
                        });

                        double value = (float) args.Value;

                        await Pixera.Request<object>("Pixera.Timelines.Param.setValue", new
                        {
                            handle = zHandle,
                            value = value,
                        });
                    }
                    /// <summary>
                    /// Same steps as the position handlers, on the x parameter of the Rotation
                    /// node, with the channel limited to -360 to 360.
                    /// </summary>
                    private async void ChannelRotationXValueSet(object sender, ValueSetEventArgs args)
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, "ChannelRotationXValueSetting");
                        ulong rotationHandle = await Pixera.Request<ulong>("Pixera.Timelines.Layer.getNodeWithName", new
                        {
                            handle = mHandle,
                            name = "Rotation",
                        });

                        ulong xHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                        {
                            handle = rotationHandle,
                            name = "x",
                        });

                        double value = (float) args.Value;

                        await Pixera.Request<object>("Pixera.Timelines.Param.setValue", new
                        {
                            handle = xHandle,
                            value = value,
                        });
                    }
                    /// <summary>
                    /// Same steps, on the y parameter of the Rotation node.
                    /// </summary>
                    private async void ChannelRotationYValueSet(object sender, ValueSetEventArgs args)
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, "ChannelRotationYValueSetting");
                        ulong rotationHandle = await Pixera.Request<ulong>("Pixera.Timelines.Layer.getNodeWithName", new
                        {
                            handle = mHandle,
                            name = "Rotation",
                        });

                        ulong yHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                        {
                            handle = rotationHandle,
                            name = "y",
                        });

                        double value = (float) args.Value;

                        await Pixera.Request<object>("Pixera.Timelines.Param.setValue", new
                        {
                            handle = yHandle,
                            value = value,
                        });
                    }
                    /// <summary>
                    /// Same steps, on the w parameter of the Size node.
                    /// </summary>
                    private async void ChannelSizeWValueSet(object sender, ValueSetEventArgs args)
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, "ChannelSizeWValueSetting");
                        ulong sizeHandle = await Pixera.Request<ulong>("Pixera.Timelines.Layer.getNodeWithName", new
                        {
                            handle = mHandle,
                            name = "Size",
                        });

                        ulong wHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                        {
                            handle = sizeHandle,
                            name = "w",
                        });

                        double value = (float) args.Value;

                        await Pixera.Request<object>("Pixera.Timelines.Param.setValue", new
                        {
                            handle = wHandle,
                            value = value,
                        });
                    }
                    /// <summary>
                    /// Same steps, on the h parameter of the Size node.
                    /// </summary>
                    private async void ChannelSizeHValueSet(object sender, ValueSetEventArgs args)
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, "ChannelSizeHValueSetting");
                        ulong sizeHandle = await Pixera.Request<ulong>("Pixera.Timelines.Layer.getNodeWithName", new
                        {
                            handle = mHandle,
                            name = "Size",
                        });

                        ulong hHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                        {
                            handle = sizeHandle,
                            name = "h",
                        });

                        double value = (float) args.Value;

                        await Pixera.Request<object>("Pixera.Timelines.Param.setValue", new
                        {
                            handle = hHandle,
                            value = value,
                        });
                    }
                    /// <summary>
                    /// Same steps, on the d parameter of the Size node.
                    /// </summary>
                    private async void ChannelSizeDValueSet(object sender, ValueSetEventArgs args)
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, "ChannelSizeDValueSetting");
                        ulong sizeHandle = await Pixera.Request<ulong>("Pixera.Timelines.Layer.getNodeWithName", new
                        {
                            handle = mHandle,
                            name = "Size",
                        });

                        ulong dHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                        {
                            handle = sizeHandle,
                            name = "d",
                        });

                        double value = (float) args.Value;

                        await Pixera.Request<object>("Pixera.Timelines.Param.setValue", new
                        {
                            handle = dHandle,
                            value = value,
                        });
                    }
                    /// <summary>
                    /// Same steps, on the z parameter of the Rotation node.
                    /// </summary>
                    private async void ChannelRotationZValueSet(object sender, ValueSetEventArgs args)
                    {
                        Logger.Log(LogLevel.Debug, LOG_TAG, "ChannelRotationZValueSetting");
                        ulong rotationHandle = await Pixera.Request<ulong>("Pixera.Timelines.Layer.getNodeWithName", new
                        {
                            handle = mHandle,
                            name = "Rotation",
                        });

                        ulong zHandle = await Pixera.Request<ulong>("Pixera.Timelines.Node.getParamWithName", new
                        {
                            handle = rotationHandle,
                            name = "z",
                        });
                        
                        double value = (float) args.Value;

                        await Pixera.Request<object>("Pixera.Timelines.Param.setValue", new
                        {
                            handle = zHandle,
                            value = value,
                        });
                    }

                    public ushort Address => mPort.Address;

                    public IPort Port => mPort;

                    public Pixera Pixera => mTimeline.Pixera;

                    public Timeline Timeline => mTimeline;

                    /// <summary>
                    /// A change schedules RefreshName, so an unnamed layer shows its new number
                    /// once the pump reaches it.
                    /// </summary>
                    public int Index
                    {
                        get { return mIndex; }
                        set
                        {
                            if (value != mIndex)
                            {
                                mIndex = value;
                                gTaskScheduler.Schedule(RefreshName);
                            }
                        }
                    }

                    /// <summary>
                    /// The getter never returns an empty string: with no name it returns Layer #
                    /// and the index plus one, so index 0 shows as Layer #1. The setter refreshes
                    /// the port label right away instead of going through the scheduler.
                    /// </summary>
                    public string Name
                    {
                        get
                        {
                            if(mName == null || mName == "")
                            {
                              return "Layer #" + (Index + 1);
                            }
                            return mName;
                        }
                        set
                        {
                            if (mName != value)
                            {
                                mName = value;
                                RefreshName();
                            }
                        }
                    }

                    /// <summary>
                    /// Copies Name to the port only when they differ, and calls Reset and Save when
                    /// the port is attached, so an unchanged label costs nothing.
                    /// </summary>
                    private void RefreshName()
                    {
                        string name = Name;
                        if (Port.Name != name)
                        {
                            Port.Name = name;
                            if (Port.IsAttachedToZalneria)
                            {
                                Port.Reset();
                                Zalneria.Save();
                            }
                        }
                    }

                    public double CurrentSizeW
                    {
                        get => 0;
                        set
                        {
                        }
                    }

                    public double CurrentSizeH
                    {
                        get => 0;
                        set
                        {
                        }
                    }

                    public double CurrentSizeD
                    {
                        get => 0;
                        set
                        {
                        }
                    }

                    public double CurrentRotationX
                    {
                        get => 0;
                        set
                        {
                        }
                    }

                    public double CurrentRotationY
                    {
                        get => 0;
                        set
                        {
                        }
                    }

                    public double CurrentRotationZ
                    {
                        get => 0;
                        set
                        {
                        }
                    }

                    public double CurrentPositionX
                    {
                        get => 0;
                        set
                        {
                        }
                    }

                    public double CurrentPositionY
                    {
                        get => 0;
                        set
                        {
                        }
                    }

                    public double CurrentPositionZ
                    {
                        get => 0;
                        set
                        {
                        }
                    }

                    public double CurrentOpacity
                    {
                        get => 0;
                        set
                        {
                        }
                    }
                }

                /// <summary>
                /// These numeric values are what the transport-mode calls send and receive; Unknown
                /// (0) is a state that RefreshPlayPauseStop leaves untouched.
                /// </summary>
                private enum TransportMode
                {
                    Unknown = 0,
                    Play = 1,
                    Pause = 2,
                    Stop = 3,
                }
            }

            /// <summary>
            /// Mirrors one remote screen as a port of calibration channels. Two string channels
            /// take lists of warp file names, and two trigger channels clear the warp or run an
            /// automatic recalibration. Each handler resets its channel to an empty string or to 0
            /// once its requests have completed.
            /// </summary>
            public class Screen
            {
                private Pixera mPixera;
                private IPort mPort;
                private ulong mHandle;
                private IChannel mChannelLoadCalibration;
                private IChannel mChannelAddCalibration;
                private IChannel mChannelClearCalibration;
                private IChannel mChannelAutoReCalibration;

                public Screen(Pixera pixera, ulong handle, ushort portAddress)
                {
                    mPixera = pixera;
                    mHandle = handle;
                    mPort = Zalneria.CreatePort("Screen", portAddress, ZalneriaDatatype.Int32Signed);
                    mChannelLoadCalibration = Zalneria.CreateChannel("Load Calibration", 10);
                    mChannelLoadCalibration.Datatype = ZalneriaDatatype.String;
                    mChannelLoadCalibration.ValueSet += OnChannelLoadCalibrationSet;
                    mPort.Add(mChannelLoadCalibration);
                    mChannelAddCalibration = Zalneria.CreateChannel("Add Calibration", 20);
                    mChannelAddCalibration.Datatype = ZalneriaDatatype.String;
                    mChannelAddCalibration.ValueSet += OnChannelAddCalibrationSet;
                    mPort.Add(mChannelAddCalibration);
                    mChannelClearCalibration = Zalneria.CreateChannel("Clear Calibration", 30);
                    mChannelClearCalibration.Min = 0;
                    mChannelClearCalibration.Max = 1;
                    mChannelClearCalibration.ValueSet += OnChannelClearCalibrationSet;
                    mPort.Add(mChannelClearCalibration);
                    mChannelAutoReCalibration = Zalneria.CreateChannel("Auto Re-Calibration", 40);
                    mChannelAutoReCalibration.Min = 0;
                    mChannelAutoReCalibration.Max = 1;
                    mChannelAutoReCalibration.ValueSet += OnAutoReCalibrationSet;
                    mPort.Add(mChannelAutoReCalibration);
                }

                public ulong Handle => mHandle;

                public Pixera Pixera => mPixera;

                public IPort Port => mPort;

                public ushort Address => mPort.Address;

                /// <summary>
                /// Like Timeline.Name: only an actual change renames the port, and Reset runs only
                /// on an attached port.
                /// </summary>
                public string Name
                {
                    get => mPort.Name;

                    set
                    {
                        if (mPort.Name != value)
                        {
                            mPort.Name = value;
                            if (mPort.IsAttachedToZalneria)
                            {
                                mPort.Reset();
                            }
                        }
                    }
                }

                /// <summary>
                /// Takes file names separated by commas or semicolons. The first one replaces the
                /// screen's warp files and the rest are added in order, so a.xml;b.xml loads a.xml
                /// and then adds b.xml. The requests run one after another.
                /// </summary>
                private async void OnChannelLoadCalibrationSet(object sender, ValueSetEventArgs args)
                {
                    string value = (string) args.Value;

                    // Clearing the channel to an empty string later makes this handler a no-op if
                    // that write raises ValueSet again.
                    if (value != "")
                    {
                        string[] filenames = value.Split(new[] {',', ';'});
                        bool first = true;
                        foreach (string filename in filenames)
                        {
                            string apiFunc = "Pixera.Screens.Screen.";
                            if (first)
                            {
                                first = false;
                                apiFunc += "load";
                            }
                            else
                            {
                                apiFunc += "add";
                            }

                            await Pixera.Request<object>(apiFunc + "WarpFile",
                                new
                                {
                                    screenHandle = Handle,
                                    WarpFile = filename,
                                });
                        }

                        // Cleared only after every file has been sent; if a request throws, the
                        // list stays on the channel.
                        mChannelLoadCalibration.Value = "";
                    }
                }

                /// <summary>
                /// Adds every listed file, so unlike the load channel it never replaces the files
                /// the screen already has.
                /// </summary>
                private async void OnChannelAddCalibrationSet(object sender, ValueSetEventArgs args)
                {
                    string value = (string) args.Value;

                    if (value != "")
                    {
                        string[] filenames = value.Split(new[] {',', ';'});

                        foreach (string filename in filenames)
                        {
                            await Pixera.Request<object>("Pixera.Screens.Screen.addWarpFile",
                                new
                                {
                                    screenHandle = Handle,
                                    WarpFile = filename,
                                });
                        }

                        mChannelAddCalibration.Value = "";
                    }
                }

                /// <summary>
                /// Any value of 1 or more resets the warp with an empty path and then writes 0
                /// back, so the channel acts as a button; the write of 0 fails the check and sends
                /// nothing.
                /// </summary>
                private async void OnChannelClearCalibrationSet(object sender, ValueSetEventArgs args)
                {
                    if (Convert.ToInt32(args.Value) >= 1)
                    {
                        await Pixera.Request<object>("Pixera.Screens.Screen.resetWarpFile",
                            new
                            {
                                screenHandle = Handle,
                                path = "",
                            });
                        mChannelClearCalibration.Value = 0;
                    }
                }

                /// <summary>
                /// Same button behaviour as the clear channel, running the autoRecalib calibration
                /// type with an empty path.
                /// </summary>
                private async void OnAutoReCalibrationSet(object sender, ValueSetEventArgs args)
                {
                    if (Convert.ToInt32(args.Value) >= 1)
                    {
                        await Pixera.Request<object>("Pixera.Screens.Screen.runCalibration",
                            new
                            {
                                screenHandle = Handle,
                                calibrationType = "autoRecalib",
                                path = "",
                            });
                        mChannelAutoReCalibration.Value = 0;
                    }
                }
            }
        }

#endregion

#region Helpers
        /// <summary>
        /// A port address is split into a type nibble (mask 0xF000), a nibble that new-scheme cue
        /// addresses use for the timeline number (0x0F00), and a low value byte (0x00FF).
        /// INVALID_PORT_ADDRESS is the placeholder port's address and marks a timeline that got no
        /// valid address.
        /// </summary>
        const ushort INVALID_PORT_ADDRESS = 0x1;
        const ushort TYPE_MASK = 0xF000;
        const ushort VALUE_MASK = 0x00FF;
        const ushort PUFFER_MASK = 0x0F00;

        /// <summary>
        /// Type nibbles; for example, a layer whose value byte is 0x34 gets address 0x4034.
        /// </summary>
        const ushort NOT_DEFINED = 0x1000;
        const ushort TIMELINE = 0x2000;
        const ushort CUE = 0x3000;
        const ushort LAYER = 0x4000;
        const ushort SCREEN = 0x5000;

        /// <summary>
        /// ORed into a timeline address to give the addresses of its cue and layer sub-ports.
        /// </summary>
        const ushort TIMELINE_CUES = 0x0100;
        const ushort TIMELINE_LAYERS = 0x0200;
#endregion

        public const uint CURRENT_REFRESH_INTERVAL = 0;
        const string LOG_TAG = "CustomScript";

        /// <summary>
        /// Selects how timeline and cue addresses are made. When false, addresses are probed from
        /// the handle. When true, the timeline number is read from brackets in the timeline name,
        /// and cue addresses are built from that number and the cue number. RefreshTimelines sets
        /// the flag from the current names and rebuilds all mappings whenever it flips.
        /// </summary>
        private static bool gUsingNewAddressSheme = false; // 1.1.0 new

        private Pixera mPixera;

        /// <summary>
        /// Token of the task scheduler; canceling it ends the pump loop in Main and makes later
        /// QueueTask calls drop their tasks.
        /// </summary>
        public static CancellationTokenSource gCtsTaskScheduler = new CancellationTokenSource();

        /// <summary>
        /// Shared port at INVALID_PORT_ADDRESS that every timeline without a valid address points
        /// to, so such timelines never create a port of their own.
        /// </summary>
        static IPort gPortInvalid;

        /// <summary>
        /// Mapped screens keyed by remote handle. They are not cleared when the address scheme
        /// flips, because screen addresses are always probed from the handle.
        /// </summary>
        static Dictionary<ulong, Pixera.Screen> gMappedScreens = new Dictionary<ulong, Pixera.Screen>();

        /// <summary>
        /// Top-level ports: Timelines at 10 and Screens at 20 hold the mapped ports, and Pixera at
        /// 30 holds the command channels created in Main.
        /// </summary>
        IPort mPortTimelines;
        IPort mPortScreens;
        IPort mPortPixera;
        IChannel mChannelRefresh;
        IChannel mChannelCloseAndSave;
        IChannel mChannelCloseWithoutSave;
        IChannel mChannelLoadProject;
        IChannel mChannelSaveProject;
        IChannel mChannelSaveProjectAs;
        IChannel mChannelAddResourceToFolder;
        IChannel mChannelAssignResourceToLayer;
        IChannel mChannelSetTransportModeOnLayer;
        IChannel mChannelSetTransportModeOnTimeline;
        /// <summary>
        /// Channels named In and Out work in pairs: writing a key to the In channel runs a query,
        /// the answer lands on the Out channel, and the In channel is then cleared.
        /// </summary>
        IChannel mChannelGetTransportModeOnTimelineIn;
        IChannel mChannelGetTransportModeOnTimelineOut;
        IChannel mChannelSetOpacityOnTimeline;
        IChannel mChannelGetOpacityOnTimelineIn;
        IChannel mChannelGetOpacityOnTimelineOut;
        IChannel mChannelGetTransportModeOnLayerIn;
        IChannel mChannelGetTransportModeOnLayerOut;
        IChannel mChannelGetResourceAssignedToLayerIn;
        IChannel mChannelGetResourceAssignedToLayerOut;
        IChannel mChannelSetCurrentTimeOfTimeline;
        IChannel mChannelSetCurrentTimeOfTimelineInSeconds;
        IChannel mChannelSetCurrentTimeAndTransportModeOfTimelineInSeconds;
        IChannel mChannelGetFpsOfTimelineIn;
        IChannel mChannelGetFpsOfTimelineOut;
        IChannel mChannelGetCurrentTimeOfTimelineIn;
        IChannel mChannelGetCurrentTimeOfTimelineOut;
        IChannel mChannelGetCurrentTimeOfTimelineInSecondsIn;
        IChannel mChannelGetCurrentTimeOfTimelineInSecondsOut;
        IChannel mChannelGetCurrentHMSFOfTimelineIn;
        IChannel mChannelGetCurrentHMSFOfTimelineOut;
        IChannel mChannelCreateClipOnLayerAtTimeWithResource;
        IChannel mChannelRemoveClipOnLayerWithIndex;
        IChannel mChannelRemoveAllClipsOnLayer;
        IChannel mChannelGetClipDurationInSecondsWithIndexIn;
        IChannel mChannelGetClipDurationInSecondsWithIndexOut;
        IChannel mChannelGetClipDurationInFramesWithIndexIn;
        IChannel mChannelGetClipDurationInFramesWithIndexOut;
        IChannel mChannelGetClipTimeInSecondsWithIndexIn;
        IChannel mChannelGetClipTimeInSecondsWithIndexOut;
        IChannel mChannelGetClipEndTimeInSecondsWithIndexIn;
        IChannel mChannelGetClipEndTimeInSecondsWithIndexOut;
        IChannel mChannelGetResourceDurationInSecondsIn;
        IChannel mChannelGetResourceDurationInSecondsOut;
        IChannel mChannelSetParamValue;
        IChannel mChannelGetParamValueIn;
        IChannel mChannelGetParamValueOut;

        public string ZalneriaName => "Pixera";

        public string ZalneriaType => "Pixera";

        public string ZalneriaDescription => "The glue between Zalneria and Pixera";

        /// <summary>
        /// Mapped timelines, cues and layers keyed by remote handle. FindByHandle searches them,
        /// the Map methods add to them, and the scheme switch in RefreshTimelines clears all three.
        /// </summary>
        static Dictionary<ulong, Pixera.Timeline> gMappedTimelines = new Dictionary<ulong, Pixera.Timeline>();

        static Dictionary<ulong, Pixera.Timeline.Cue> gMappedCues = new Dictionary<ulong, Pixera.Timeline.Cue>();

        static Dictionary<ulong, Pixera.Timeline.Layer> gMappedLayers = new Dictionary<ulong, Pixera.Timeline.Layer>();

        /// <summary>
        /// Created first thing in Main, before anything can schedule on it; cue and layer label
        /// refreshes and monitoring callbacks all run through it.
        /// </summary>
        public static SingleThreadTaskScheduler gTaskScheduler;

        /// <summary>
        /// Waits the given delay and then writes the value, or 0 when no value is given. It is used
        /// to turn the Applied channel back off one second after a cue event, and since that caller
        /// does not await it, the reset happens in the background.
        /// </summary>
        public async Task ResetChannel(IChannel channel, object value = null, int delayInMilliseconds = 1000)
        {
            if (value == null)
                value = 0;
            // Reset the channel 
            await Task.Delay(delayInMilliseconds);
            channel.Value = value;
        }

        /// <summary>
        /// Start-up, in an order that matters. The scheduler must exist before refreshes and event
        /// handlers schedule work on it. A first request tests the connection before any port is
        /// built. The event subscription comes after the initial refresh, so events find the maps
        /// already filled. The last call blocks this thread as the scheduler pump, so the returned
        /// task does not complete while the pump is running.
        /// </summary>
        public async Task Main(string[] args)
        {
            gTaskScheduler = new SingleThreadTaskScheduler(gCtsTaskScheduler.Token);

            // The first argument, if given, replaces the default port 1401; a non-numeric argument
            // makes ushort.Parse throw.
            ushort port = 1401;
            if (args != null && args.Length >= 1)
            {
                port = ushort.Parse(args[0]);
            }

            // Probes loopback and each local IPv4 address on that port; null, meaning nothing
            // answered, falls back to loopback on the next line.
            string ip = await DeterminePixeraIp(port);
            mPixera = new Pixera(ip ?? "127.0.0.1", port);

            // This first request opens the connection and starts the receiver thread; if it fails,
            // Main ends before any port is created.
            int apiRevision = await mPixera.Request<int>("Pixera.Utility.getApiRevision", null);
            Logger.Log(LogLevel.Info, LOG_TAG, "Pixera API Revision is " + apiRevision);

            // 1.2.1 Add invalid port to remove Loading Error on empty Port (Name Port was empty), Port bug fix
            gPortInvalid = Zalneria.CreatePort(" ", INVALID_PORT_ADDRESS, ZalneriaDatatype.Int32Signed); 
            // Added to Zalneria like the real ports, so timelines that point at it refer to an
            // attached port.
            Zalneria.Add(gPortInvalid);
            mPortTimelines = Zalneria.CreatePort("Timelines", 10, ZalneriaDatatype.Int32Signed);
            Zalneria.Add(mPortTimelines);
            mPortScreens = Zalneria.CreatePort("Screens", 20, ZalneriaDatatype.Int32Signed);
            Zalneria.Add(mPortScreens);
            // This port is added to Zalneria only after all of its channels have been created,
            // just before the first Save.
            mPortPixera = Zalneria.CreatePort("Pixera", 30, ZalneriaDatatype.Float);

            // The command channels follow one pattern. Numeric channels with a range of 0 to 1 act
            // as buttons, and string channels take arguments separated by commas or semicolons.
            // Each handler clears or zeroes its channel when it is done. Channel numbers go up in
            // steps of 10, with 321, 341 and 342 slotted in between.
            mChannelRefresh = Zalneria.CreateChannel("Refresh", 10);
            mChannelRefresh.Min = 0;
            mChannelRefresh.Max = 1;
            mChannelRefresh.ValueSet += OnChannelRefreshSet;
            mPortPixera.Add(mChannelRefresh);

            mChannelCloseAndSave = Zalneria.CreateChannel("Close and Save", 20);
            mChannelCloseAndSave.Min = 0;
            mChannelCloseAndSave.Max = 1;
            mChannelCloseAndSave.ValueSet += OnChannelCloseAndSaveSet;
            mPortPixera.Add(mChannelCloseAndSave);

            mChannelCloseWithoutSave = Zalneria.CreateChannel("Close without Save", 30);
            mChannelCloseWithoutSave.Min = 0;
            mChannelCloseWithoutSave.Max = 1;
            mChannelCloseWithoutSave.ValueSet += OnChannelCloseWithoutSaveSet;
            mPortPixera.Add(mChannelCloseWithoutSave);

            mChannelLoadProject = Zalneria.CreateChannel("Load Project", 40);
            mChannelLoadProject.Datatype = ZalneriaDatatype.String;
            mChannelLoadProject.ValueSet += OnChannelLoadProjectSet;
            mPortPixera.Add(mChannelLoadProject);

            mChannelSaveProject = Zalneria.CreateChannel("Save", 50);
            mChannelSaveProject.Min = 0;
            mChannelSaveProject.Max = 1;
            mChannelSaveProject.ValueSet += OnChannelSaveProjectSet;
            mPortPixera.Add(mChannelSaveProject);

            mChannelSaveProjectAs = Zalneria.CreateChannel("Save As", 60);
            mChannelSaveProjectAs.Datatype = ZalneriaDatatype.String;
            mChannelSaveProjectAs.ValueSet += OnChannelSaveProjectAsSet;
            mPortPixera.Add(mChannelSaveProjectAs);

            mChannelAddResourceToFolder = Zalneria.CreateChannel("Add Resource to Folder", 70);
            mChannelAddResourceToFolder.Datatype = ZalneriaDatatype.String;
            mChannelAddResourceToFolder.ValueSet += OnChannelAddResourceToFolderSet;
            mPortPixera.Add(mChannelAddResourceToFolder);

            mChannelAssignResourceToLayer = Zalneria.CreateChannel("Assign Resource to Layer", 80);
            mChannelAssignResourceToLayer.Datatype = ZalneriaDatatype.String;
            mChannelAssignResourceToLayer.ValueSet += OnChannelAssignResourceToLayerSet;
            mPortPixera.Add(mChannelAssignResourceToLayer);

            mChannelSetTransportModeOnLayer = Zalneria.CreateChannel("Set Transport Mode on Layer", 90);
            mChannelSetTransportModeOnLayer.Datatype = ZalneriaDatatype.String;
            mChannelSetTransportModeOnLayer.ValueSet += OnChannelSetTransportModeOnLayer;
            mPortPixera.Add(mChannelSetTransportModeOnLayer);

            mChannelSetTransportModeOnTimeline = Zalneria.CreateChannel("Set Transport Mode On Timeline", 100);
            mChannelSetTransportModeOnTimeline.Datatype = ZalneriaDatatype.String;
            mChannelSetTransportModeOnTimeline.ValueSet += OnChannelSetTransportModeOnTimelineSet;
            mPortPixera.Add(mChannelSetTransportModeOnTimeline);

            mChannelGetTransportModeOnTimelineIn = Zalneria.CreateChannel("Get Transport Mode On Timeline In", 110);
            mChannelGetTransportModeOnTimelineIn.Datatype = ZalneriaDatatype.String;
            mChannelGetTransportModeOnTimelineIn.ValueSet += OnChannelGetTransportModeOnTimelineInSet;
            mPortPixera.Add(mChannelGetTransportModeOnTimelineIn);

            mChannelGetTransportModeOnTimelineOut = Zalneria.CreateChannel("Get Transport Mode On Timeline Out", 120);
            mChannelGetTransportModeOnTimelineOut.Min = 0;
            mChannelGetTransportModeOnTimelineOut.Max = int.MaxValue;
            mPortPixera.Add(mChannelGetTransportModeOnTimelineOut);

            mChannelSetOpacityOnTimeline = Zalneria.CreateChannel("Set Opacity On Timeline", 130);
            mChannelSetOpacityOnTimeline.Datatype = ZalneriaDatatype.String;
            mChannelSetOpacityOnTimeline.ValueSet += OnChannelSetOpacityOnTimelineSet;
            mPortPixera.Add(mChannelSetOpacityOnTimeline);

            mChannelGetOpacityOnTimelineIn = Zalneria.CreateChannel("Get Opacity On Timeline In", 140);
            mChannelGetOpacityOnTimelineIn.Datatype = ZalneriaDatatype.String;
            mChannelGetOpacityOnTimelineIn.ValueSet += OnChannelGetOpacityOnTimelineInSet;
            mPortPixera.Add(mChannelGetOpacityOnTimelineIn);

            mChannelGetOpacityOnTimelineOut = Zalneria.CreateChannel("Get Opacity On Timeline Out", 150);
            mChannelGetOpacityOnTimelineOut.Min = 0;
            mChannelGetOpacityOnTimelineOut.Max = int.MaxValue;
            mPortPixera.Add(mChannelGetOpacityOnTimelineOut);

            mChannelGetTransportModeOnLayerIn = Zalneria.CreateChannel("Get Transport Mode On Layer In", 160);
            mChannelGetTransportModeOnLayerIn.Datatype = ZalneriaDatatype.String;
            mChannelGetTransportModeOnLayerIn.ValueSet += OnChannelGetTransportModeOnLayerInSet;
            mPortPixera.Add(mChannelGetTransportModeOnLayerIn);

            mChannelGetTransportModeOnLayerOut = Zalneria.CreateChannel("Get Transport Mode On Layer Out", 170);
            mChannelGetTransportModeOnLayerOut.Min = 0;
            mChannelGetTransportModeOnLayerOut.Max = int.MaxValue;
            mPortPixera.Add(mChannelGetTransportModeOnLayerOut);

            mChannelGetResourceAssignedToLayerIn = Zalneria.CreateChannel("Get Resource Assigned To Layer In", 180);
            mChannelGetResourceAssignedToLayerIn.Datatype = ZalneriaDatatype.String;
            mChannelGetResourceAssignedToLayerIn.ValueSet += OnChannelGetResourceAssignedToLayerInSet;
            mPortPixera.Add(mChannelGetResourceAssignedToLayerIn);

            mChannelGetResourceAssignedToLayerOut = Zalneria.CreateChannel("Get Resource Assigned To Layer Out", 190);
            mChannelGetResourceAssignedToLayerOut.Datatype = ZalneriaDatatype.String;
            mPortPixera.Add(mChannelGetResourceAssignedToLayerOut);

            mChannelSetCurrentTimeOfTimeline = Zalneria.CreateChannel("Set Current Time Of Timeline", 200);
            mChannelSetCurrentTimeOfTimeline.Datatype = ZalneriaDatatype.String;
            mChannelSetCurrentTimeOfTimeline.ValueSet += OnChannelSetCurrentTimeOfTimelineSet;
            mPortPixera.Add(mChannelSetCurrentTimeOfTimeline);

            mChannelSetCurrentTimeOfTimelineInSeconds = Zalneria.CreateChannel("Set Current Time Of Timeline In Seconds", 210);
            mChannelSetCurrentTimeOfTimelineInSeconds.Datatype = ZalneriaDatatype.String;
            mChannelSetCurrentTimeOfTimelineInSeconds.ValueSet += OnChannelSetCurrentTimeOfTimelineInSecondsSet;
            mPortPixera.Add(mChannelSetCurrentTimeOfTimelineInSeconds);

            mChannelSetCurrentTimeAndTransportModeOfTimelineInSeconds =
                Zalneria.CreateChannel("Set Current Time And Transport Mode Of Timeline In Seconds", 220);
            mChannelSetCurrentTimeAndTransportModeOfTimelineInSeconds.Datatype = ZalneriaDatatype.String;
            mChannelSetCurrentTimeAndTransportModeOfTimelineInSeconds.ValueSet +=
                OnChannelSetCurrentTimeAndTransportModeOfTimelineInSecondsSet;
            mPortPixera.Add(mChannelSetCurrentTimeAndTransportModeOfTimelineInSeconds);

            mChannelGetFpsOfTimelineIn = Zalneria.CreateChannel("Get Fps Of Timeline In", 230);
            mChannelGetFpsOfTimelineIn.Datatype = ZalneriaDatatype.String;
            mChannelGetFpsOfTimelineIn.ValueSet += OnChannelGetFpsOfTimelineInSet;
            mPortPixera.Add(mChannelGetFpsOfTimelineIn);

            mChannelGetFpsOfTimelineOut = Zalneria.CreateChannel("Get Fps Of Timeline Out", 240);
            mChannelGetFpsOfTimelineOut.Min = 0;
            mChannelGetFpsOfTimelineOut.Max = int.MaxValue;
            mPortPixera.Add(mChannelGetFpsOfTimelineOut);

            mChannelGetCurrentTimeOfTimelineIn = Zalneria.CreateChannel("Get Current Time Of Timeline In", 250);
            mChannelGetCurrentTimeOfTimelineIn.Datatype = ZalneriaDatatype.String;
            mChannelGetCurrentTimeOfTimelineIn.ValueSet += OnChannelGetCurrentTimeOfTimelineIn;
            mPortPixera.Add(mChannelGetCurrentTimeOfTimelineIn);

            mChannelGetCurrentTimeOfTimelineOut = Zalneria.CreateChannel("Get Current Time Of Timeline Out", 260);
            mChannelGetCurrentTimeOfTimelineOut.Min = 0;
            mChannelGetCurrentTimeOfTimelineOut.Max = int.MaxValue;
            mPortPixera.Add(mChannelGetCurrentTimeOfTimelineOut);

            mChannelGetCurrentTimeOfTimelineInSecondsIn =
                Zalneria.CreateChannel("Get Current Time Of Timeline In Seconds In", 270);
            mChannelGetCurrentTimeOfTimelineInSecondsIn.Datatype = ZalneriaDatatype.String;
            mChannelGetCurrentTimeOfTimelineInSecondsIn.ValueSet += OnChannelGetCurrentTimeOfTimelineInSecondsIn;
            mPortPixera.Add(mChannelGetCurrentTimeOfTimelineInSecondsIn);

            mChannelGetCurrentTimeOfTimelineInSecondsOut =
                Zalneria.CreateChannel("Get Current Time Of Timeline In Seconds Out", 280);
            mChannelGetCurrentTimeOfTimelineInSecondsOut.Min = 0;
            mChannelGetCurrentTimeOfTimelineInSecondsOut.Max = int.MaxValue;
            mPortPixera.Add(mChannelGetCurrentTimeOfTimelineInSecondsOut);

            mChannelGetCurrentHMSFOfTimelineIn = Zalneria.CreateChannel("Get Current HMSF Of Timeline In", 290);
            mChannelGetCurrentHMSFOfTimelineIn.Datatype = ZalneriaDatatype.String;
            mChannelGetCurrentHMSFOfTimelineIn.ValueSet += OnChannelGetCurrentHMSFOfTimelineInSet;
            mPortPixera.Add(mChannelGetCurrentHMSFOfTimelineIn);

            mChannelGetCurrentHMSFOfTimelineOut = Zalneria.CreateChannel("Get Current HMSF Of Timeline Out", 300);
            mChannelGetCurrentHMSFOfTimelineOut.Datatype = ZalneriaDatatype.String;
            mPortPixera.Add(mChannelGetCurrentHMSFOfTimelineOut);

            mChannelCreateClipOnLayerAtTimeWithResource =
                Zalneria.CreateChannel("Create Clip on Layer at Time with Resource", 310);
            mChannelCreateClipOnLayerAtTimeWithResource.Datatype = ZalneriaDatatype.String;
            mChannelCreateClipOnLayerAtTimeWithResource.ValueSet += OnChannelCreateClipOnLayerAtTimeWithResourceSet;
            mPortPixera.Add(mChannelCreateClipOnLayerAtTimeWithResource);

            mChannelRemoveClipOnLayerWithIndex = Zalneria.CreateChannel("Remove Clip On Layer With Index", 320);
            mChannelRemoveClipOnLayerWithIndex.Datatype = ZalneriaDatatype.String;
            mChannelRemoveClipOnLayerWithIndex.ValueSet += OnChannelRemoveClipOnLayerWithIndexSet;
            mPortPixera.Add(mChannelRemoveClipOnLayerWithIndex);

            mChannelRemoveAllClipsOnLayer = Zalneria.CreateChannel("Remove All Clips On Layer", 321);
            mChannelRemoveAllClipsOnLayer.Datatype = ZalneriaDatatype.String;
            mChannelRemoveAllClipsOnLayer.ValueSet += OnChannelRemoveAllClipsOnLayerSet;
            mPortPixera.Add(mChannelRemoveAllClipsOnLayer);

            mChannelGetClipDurationInSecondsWithIndexIn =
                Zalneria.CreateChannel("Get Clip Duration In Seconds With Index In", 330);
            mChannelGetClipDurationInSecondsWithIndexIn.Datatype = ZalneriaDatatype.String;
            mChannelGetClipDurationInSecondsWithIndexIn.ValueSet += OnChannelGetClipDurationInSecondsWithIndexInSet;
            mPortPixera.Add(mChannelGetClipDurationInSecondsWithIndexIn);

            mChannelGetClipDurationInSecondsWithIndexOut =
                Zalneria.CreateChannel("Get Clip Duration In Seconds With Index Out", 340);
            mChannelGetClipDurationInSecondsWithIndexOut.Min = 0;
            mChannelGetClipDurationInSecondsWithIndexOut.Max = int.MaxValue;
            mPortPixera.Add(mChannelGetClipDurationInSecondsWithIndexOut);

            mChannelGetClipDurationInFramesWithIndexIn =
                Zalneria.CreateChannel("Get Clip Duration In Frames With Index In", 341);
            mChannelGetClipDurationInFramesWithIndexIn.Datatype = ZalneriaDatatype.String;
            mChannelGetClipDurationInFramesWithIndexIn.ValueSet += OnChannelGetClipDurationInFramesWithIndexInSet;
            mPortPixera.Add(mChannelGetClipDurationInFramesWithIndexIn);

            mChannelGetClipDurationInFramesWithIndexOut =
                Zalneria.CreateChannel("Get Clip Duration In Frames With Index Out", 342);
            mChannelGetClipDurationInFramesWithIndexOut.Min = 0;
            mChannelGetClipDurationInFramesWithIndexOut.Max = int.MaxValue;
            mPortPixera.Add(mChannelGetClipDurationInFramesWithIndexOut);

            mChannelGetClipTimeInSecondsWithIndexIn = Zalneria.CreateChannel("Get Clip Time In Seconds With Index In", 350);
            mChannelGetClipTimeInSecondsWithIndexIn.Datatype = ZalneriaDatatype.String;
            mChannelGetClipTimeInSecondsWithIndexIn.ValueSet += OnChannelGetClipTimeInSecondsWithIndexInSet;
            mPortPixera.Add(mChannelGetClipTimeInSecondsWithIndexIn);

            mChannelGetClipTimeInSecondsWithIndexOut =
                Zalneria.CreateChannel("Get Clip Time In Seconds With Index Out", 360);
            mChannelGetClipTimeInSecondsWithIndexOut.Min = 0;
            mChannelGetClipTimeInSecondsWithIndexOut.Max = int.MaxValue;
            mPortPixera.Add(mChannelGetClipTimeInSecondsWithIndexOut);

            mChannelGetClipEndTimeInSecondsWithIndexIn =
                Zalneria.CreateChannel("Get Clip End Time In Seconds With Index In", 370);
            mChannelGetClipEndTimeInSecondsWithIndexIn.Datatype = ZalneriaDatatype.String;
            mChannelGetClipEndTimeInSecondsWithIndexIn.ValueSet += OnChannelGetClipEndTimeInSecondsWithIndexInSet;
            mPortPixera.Add(mChannelGetClipEndTimeInSecondsWithIndexIn);

            mChannelGetClipEndTimeInSecondsWithIndexOut =
                Zalneria.CreateChannel("Get Clip End Time In Seconds With Index Out", 380);
            mChannelGetClipEndTimeInSecondsWithIndexOut.Min = 0;
            mChannelGetClipEndTimeInSecondsWithIndexOut.Max = int.MaxValue;
            mPortPixera.Add(mChannelGetClipEndTimeInSecondsWithIndexOut);

            mChannelGetResourceDurationInSecondsIn = Zalneria.CreateChannel("Get Resource Duration In Seconds In", 390);
            mChannelGetResourceDurationInSecondsIn.Datatype = ZalneriaDatatype.String;
            mChannelGetResourceDurationInSecondsIn.ValueSet += OnChannelGetResourceDurationInSecondsInSet;
            mPortPixera.Add(mChannelGetResourceDurationInSecondsIn);

            mChannelGetResourceDurationInSecondsOut = Zalneria.CreateChannel("Get Resource Duration In Seconds Out", 400);
            mChannelGetResourceDurationInSecondsOut.Min = 0;
            mChannelGetResourceDurationInSecondsOut.Max = int.MaxValue;
            mPortPixera.Add(mChannelGetResourceDurationInSecondsOut);

            mChannelSetParamValue = Zalneria.CreateChannel("Set Param Value", 410);
            mChannelSetParamValue.Datatype = ZalneriaDatatype.String;
            mChannelSetParamValue.ValueSet += OnChannelSetParamValueSet;
            mPortPixera.Add(mChannelSetParamValue);

            mChannelGetParamValueIn = Zalneria.CreateChannel("Get Param Value In", 420);
            mChannelGetParamValueIn.Datatype = ZalneriaDatatype.String;
            mChannelGetParamValueIn.ValueSet += OnChannelGetParamValueInSet;
            mPortPixera.Add(mChannelGetParamValueIn);

            mChannelGetParamValueOut = Zalneria.CreateChannel("Get Param Value Out", 430);
            // Unlike the other Out channels, this one's range includes negative values.
            mChannelGetParamValueOut.Min = int.MinValue;
            mChannelGetParamValueOut.Max = int.MaxValue;
            mPortPixera.Add(mChannelGetParamValueOut);

            Zalneria.Add(mPortPixera);
            // Saves the control ports before the refresh, which saves again only if it changes
            // something.
            Zalneria.Save();

            // Maps every timeline, cue, layer and screen before monitoring events are switched on.
            await RefreshAll();

            // The callback runs on the scheduler pump. Event names are checked from the most
            // specific: timelinePositions and cueApplied get their own handling, other timeline
            // events reload the whole timeline list, and other cue or layer events refresh only
            // the timelines that own the affected handles.
            await mPixera.SetMonitoringEventMode("all", async (JObject monitoringEvent) =>
            {
                string eventName = monitoringEvent["name"]?.ToString();
                // Flattens the handles arrays of all entries. LINQ defers this, so it is evaluated
                // only by branches that enumerate it, and timelinePositions entries, which carry a
                // single handle field, never touch it.
                IEnumerable<ulong> handles = monitoringEvent["entries"]
                    .Select(entry => entry["handles"].Select(x => (ulong) x)).SelectMany(x => x);

                // Countdown events are matched here so the generic timeline branch below does not
                // reload on them; they do nothing.
                if (eventName == "timelineCountdowns")
                {
                }
                else if (eventName == "timelinePositions")
                {
                    // Each entry holds a handle and a time value, which RefreshCurrentTime treats
                    // as a frame count; only mapped timelines are updated, and the fps is still
                    // fetched inside RefreshCurrentTime.
                    foreach (JToken entry in monitoringEvent["entries"])
                    {
                        ulong handle = (ulong) entry["handle"];
                        long time = (long) entry["value"];

                        object timelineObj = mPixera.FindByHandle(handle);
                        if (timelineObj is Pixera.Timeline)
                        {
                            await ((Pixera.Timeline) timelineObj).RefreshCurrentTime(time);
                        }
                    }
                }
                else if (eventName == "cueApplied")
                {
                    // Pixera is not always sending this "cueApplied" event but when it doesn't it will always that event later with all of the handles at once
                    // This is pretty stupid of pixera as it could already be interpreted as finished, anyway, we just handle it, when we can
                    foreach (Pixera.Timeline.Cue cue in handles.Select(x => mPixera.FindByHandle(x) as Pixera.Timeline.Cue)
                        .Where(x => x != null))
                    {
                        // Channel 20 is the Applied channel. It is set to 1 now and back to 0 one
                        // second later through ResetChannel, which is not awaited, so the loop
                        // moves on. The timeline's transport state is also refreshed, on the
                        // scheduler.
                        IChannel channel = cue.Port.FindChannel(20);
                        channel.Value = 1;
                        Logger.Log(LogLevel.Debug, LOG_TAG, "Cue applied");
                        ResetChannel(channel);
                        gTaskScheduler.Schedule(() => cue.Timeline.RefreshPlayPauseStop());
                    }
                }
                else if (eventName.StartsWith("timeline"))
                {
                    // Any other event whose name starts with timeline reloads the whole timeline
                    // list on a later pump turn.
                    gTaskScheduler.Schedule(() => RefreshTimelines());
                }
                else if (eventName.StartsWith("cue") || eventName.StartsWith("layer"))
                {
                    // type becomes part of the remote method name for the owner lookup, for
                    // example Pixera.Timelines.Layer.getTimeline; cueApplied was handled above, so
                    // cue here means any other cue event.
                    var type = "Unknown";
                    if (eventName.StartsWith("layer")) type = "Layer";
                    if (eventName.StartsWith("cue")) type = "Cue";

                    var timelineTasks = handles.Select(async x =>
                    {
                        // A handle that is already mapped as the expected kind resolves to its
                        // timeline locally. An unmapped handle, or one mapped as the other kind
                        // after the warning, is looked up on the server instead.
                        object resultObj = mPixera.FindByHandle(x);

                        if (resultObj != null)
                        {
                            if (type == "Cue" && resultObj is Pixera.Timeline.Cue)
                            {
                                var cue = resultObj as Pixera.Timeline.Cue;
                                return cue.Timeline.Handle;
                            }
                            else if (type == "Layer" && resultObj is Pixera.Timeline.Layer)
                            {
                                var layer = resultObj as Pixera.Timeline.Layer;
                                return layer.Timeline.Handle;
                            }
                            else
                            {
                                Logger.Log(LogLevel.Warning, LOG_TAG, "Unknown type: " + type);
                            }
                        }
                        
                        return await mPixera.Request<ulong>("Pixera.Timelines." + type + ".getTimeline", new
                        {
                            handle = x
                        });
                    }).Select(async x =>
                    {
                        var resultHandle = await x;
                        // An owner timeline that is not mapped comes back as null and is dropped
                        // below, so these events never refresh a timeline that has not been mapped
                        // yet.
                        return mPixera.FindByHandle(resultHandle) as Pixera.Timeline;
                    });

                    var distinctSet = new HashSet<Pixera.Timeline>();
                    // The Select is lazy, so each lookup starts only when this loop reaches it and
                    // the lookups run one after another. The set removes duplicates, so a timeline
                    // touched by several handles is refreshed only once.
                    foreach (var timelineTask in timelineTasks)
                    {
                        distinctSet.Add(await timelineTask);
                    }
                    distinctSet.Remove(null);

                    bool modified = false;
                    foreach (var timeline in distinctSet)
                    {
                        var timelineModified = await RefreshTimeline(timeline.Handle);
                        modified |= timelineModified;
                    }

                    // Saved once for the whole event rather than once per timeline.
                    if (modified)
                    {
                        Zalneria.Save();
                    }
                }
            });

            // Blocks here running scheduled tasks, including those queued during the refresh
            // above, until the scheduler is canceled or completed.
            gTaskScheduler.RunOnCurrentThread();
        }

        /// <summary>
        /// Timelines first, then screens; each of them saves its own changes.
        /// </summary>
        public async Task RefreshAll()
        {
            await RefreshTimelines();
            await RefreshScreens();
        }

        /// <summary>
        /// Same pattern as RefreshTimelines: take a snapshot of the mapped handles, refresh each
        /// screen the server lists, unmap and detach whatever is left, then save once if anything
        /// changed.
        /// </summary>
        public async Task RefreshScreens()
        {
            Logger.Log(LogLevel.Debug, LOG_TAG, $"Refreshing Screens");

            bool modifiedZalneria = false;
            HashSet<ulong> oldHandles = new HashSet<ulong>(GetMappedScreenKeys());
            var remoteScreens = await mPixera.Request<IEnumerable<ulong>>("Pixera.Screens.getScreens", null);
			System.Console.WriteLine("SCREENS: " + remoteScreens.Count());
            foreach (ulong screenHandle in remoteScreens)
            {
                oldHandles.Remove(screenHandle);
                // RefreshScreen is awaited before the ||, so it runs for every screen even after
                // modifiedZalneria has become true.
                modifiedZalneria = await RefreshScreen(screenHandle) || modifiedZalneria;
            }

            foreach (ulong screenHandle in oldHandles)
            {
                Pixera.Screen screen = UnmapScreen(screenHandle);
                if (screen != null)
                {
                    mPortScreens.Remove(screen.Port);
                    modifiedZalneria = true;
                }
            }

            if (modifiedZalneria)
            {
                Zalneria.Save();
            }
        }

        /// <summary>
        /// Maps the screen if it is new, brings its name up to date, and attaches its port under
        /// the Screens port; returns true if either step changed something.
        /// </summary>
        public async Task<bool> RefreshScreen(ulong screenHandle)
        {
            bool modifiedZalneria = false;
            Logger.Log(LogLevel.Debug, LOG_TAG, $"Refreshing Screen {screenHandle}");
            Pixera.Screen screen = MapScreen(screenHandle, mPixera);
            string remoteName = await mPixera.Request<string>("Pixera.Screens.Screen.getName", new
            {
                handle = screenHandle
            });

            if (screen.Name != remoteName)
            {
                screen.Name = remoteName;
                modifiedZalneria = true;
            }

            // The lock on the parent port keeps the check and the add together, so two refreshes
            // cannot both add the same port.
            lock (mPortScreens)
            {
                if (!screen.Port.IsAttachedToZalneria)
                {
                    mPortScreens.Add(screen.Port);
                    modifiedZalneria = true;
                }
            }

            return modifiedZalneria;
        }

        /// <summary>
        /// Brings one timeline, its cues and layers, and its transport state up to date, and
        /// returns true if anything needs saving. A timeline that gets the placeholder address
        /// returns false without being mapped, so a later refresh tries again.
        /// </summary>
        public async Task<bool> RefreshTimeline(ulong timelineHandle)
        {
            bool modifiedZalneria = false;
            Logger.Log(LogLevel.Debug, LOG_TAG, $"Refreshing Timeline {timelineHandle}");

            string remoteTimelineName = await mPixera.Request<string>("Pixera.Timelines.Timeline.getName", new
            {
                handle = timelineHandle
            });

            // Returns the mapped timeline if the handle is known; otherwise it builds one, and
            // under the new scheme it needs the name to compute the address.
            Pixera.Timeline tl = MapTimeline(timelineHandle, remoteTimelineName, mPixera);

            // This timeline has a wrong address, wait for another refresh to happen, don't do anything here, especially not save the current zalneria configuration!
            if (tl.Address == INVALID_PORT_ADDRESS)
            {
                return false;
            }

            if(tl.Name != remoteTimelineName)
            {
                // Only on new address scheme, we need to check the timeline index in the name.
                // We should store the address or even better the script on the timeline, so we wouldn't need to
                // Renaming on the timeline is then propagated faster, for now we just remove, unmap and map again.
                if (gUsingNewAddressSheme)
                {
                    // Under the new scheme the address comes from the name, so a rename can change
                    // it. The old port is detached, the timeline and its cues and layers are
                    // unmapped, and mapping again computes the address from the new name.
                    if (tl.Port.IsAttachedToZalneria)
                       mPortTimelines.Remove(tl.Port);

                    UnmapTimeline(tl.Handle);
                    foreach (ulong cueHandle in GetMappedCueKeys(x => x.Value.Timeline == tl))
                        UnmapCue(cueHandle);
                    foreach (ulong layerHandle in GetMappedLayerKeys(x => x.Value.Timeline == tl))
                        UnmapLayer(layerHandle);
                    tl = MapTimeline(timelineHandle, remoteTimelineName, mPixera);
                    // When the new name has no valid number, the timeline stays unmapped; the
                    // method returns true because its port was just removed.
                    if (tl.Port.Address == INVALID_PORT_ADDRESS)
                    {
                       // Even more so as if it is invalid we would just loop over and over since the timeline index (TL[x] is not part of the name (new address scheme)
                       // So we would end up with an endless loop since we would never get to rename the timeline properly, as the new address sheme was "designed" by Pixera to our knowledge.
                       return true;
                    }
                }

                // The rename calls Reset on an attached port, and the returned flag lets the
                // caller save.
                tl.Name = remoteTimelineName;
                modifiedZalneria = true;
            }

            // Both refreshes run even when the flag is already true, because each call comes
            // before the ||.
            modifiedZalneria = await tl.RefreshCues() || modifiedZalneria;
            modifiedZalneria = await tl.RefreshLayers() || modifiedZalneria;

            lock (mPortTimelines)
            {
                if (!tl.Port.IsAttachedToZalneria)
                {
                    mPortTimelines.Add(tl.Port);
                    modifiedZalneria = true;
                }
            }

            // The transport state is refreshed on every call, whether or not anything else
            // changed, and it does not affect the return value.
            await tl.RefreshPlayPauseStop();

            return modifiedZalneria;
        }

        /// <summary>
        /// Reloads the timeline list, unmaps timelines the server no longer has, saves once if
        /// needed, and then checks which address scheme the current names call for. If it differs
        /// from the scheme in use, all timeline, cue and layer mappings and the Timelines port are
        /// cleared, and the method runs again under the other scheme.
        /// </summary>
        public async Task RefreshTimelines()
        {
            Logger.Log(LogLevel.Debug, LOG_TAG, $"Refreshing Timelines");
            bool modifiedZalneria = false;
            HashSet<ulong> oldHandles = new HashSet<ulong>(GetMappedTimelineKeys());
            var remoteTimelines = await mPixera.Request<IEnumerable<ulong>>("Pixera.Timelines.getTimelines", null);
            System.Console.WriteLine("TIMELINES: " + remoteTimelines.Count());
            foreach (ulong timelineHandle in remoteTimelines)
            {
                oldHandles.Remove(timelineHandle);
                modifiedZalneria = (await RefreshTimeline(timelineHandle)) || modifiedZalneria;
            }

            foreach (ulong timelineHandle in oldHandles)
            {
                // Timelines the server no longer lists are unmapped, and their ports are detached
                // from the Timelines port.
                Pixera.Timeline tl = UnmapTimeline(timelineHandle);
                if (tl != null)
                {
                    mPortTimelines.Remove(tl.Port);
                    modifiedZalneria = true;
                }
            }

            if (modifiedZalneria)
            {
                Zalneria.Save();
            }

            // The new scheme is chosen as soon as any mapped timeline name contains [, as in Show
            // [3].
            var useNewAddressScheme = false;
            foreach (var kv in gMappedTimelines)
            {
                if (kv.Value.Name.Contains('['))
                {
                    useNewAddressScheme = true;
                    break;
                }
            }

            if(useNewAddressScheme != gUsingNewAddressSheme)
            {
              // Every timeline and cue address depends on the scheme, and layer ports hang under
              // timeline ports, so all three maps are rebuilt.
              mPortTimelines.Clear();
              gMappedTimelines.Clear();
              gMappedCues.Clear();
              gMappedLayers.Clear();
              gUsingNewAddressSheme = useNewAddressScheme;

              await RefreshTimelines(); 
            }
        }

        /// <summary>
        /// Returns a copy of the keys, filtered by p when p is given, so callers can unmap entries
        /// while they loop over the result.
        /// </summary>
        public static HashSet<ulong> GetMappedScreenKeys(Predicate<KeyValuePair<ulong, Pixera.Screen>> p = null)
        {
            if (p == null)
                return new HashSet<ulong>(gMappedScreens.Keys);
            return new HashSet<ulong>(gMappedScreens.Where(x => p(x)).Select(x => x.Key));
        }

        /// <summary>
        /// Returns the existing screen for a known handle. Otherwise it probes for a free address:
        /// it starts at the handle's low byte and steps up until no mapped screen uses the address.
        /// For example, handle 0x1234 starts at 0x5034, and if that address is taken it tries
        /// 0x5035.
        /// </summary>
        public static Pixera.Screen MapScreen(ulong handle, Pixera pixera)
        {
            Logger.Log(LogLevel.Debug, LOG_TAG, $"MappingScreen {handle}");

            Pixera.Screen screen;
            if (gMappedScreens.TryGetValue(handle, out screen))
            {
                return screen;
            }

            const ushort Key_Type = SCREEN;
            byte startNumber = (byte) (handle % 256);
            ushort resultAddress = 0;
            while (true)
            {
                resultAddress = (ushort) (Key_Type | (startNumber & VALUE_MASK));
                if (!gMappedScreens.Values.Where(x => x.Address == resultAddress).Any())
                {
                    break;
                }

                try
                {
                    // startNumber is a byte, so stepping past 255 wraps to 0 and probing continues
                    // from the bottom.
                    startNumber++;
                }
                catch (OverflowException)
                {
                    startNumber = 0;
                }
            }

            // The screen's port is not attached here; RefreshScreen does that.
            Pixera.Screen result = new Pixera.Screen(pixera, handle, resultAddress);
            gMappedScreens[handle] = result;
            return result;
        }

        /// <summary>
        /// Only removes the map entry and returns the screen, or null; detaching its port is left
        /// to the caller.
        /// </summary>
        public static Pixera.Screen UnmapScreen(ulong handle)
        {
            Logger.Log(LogLevel.Debug, LOG_TAG, $"UnmappingScreen {handle}");

            Pixera.Screen result = null;
            if (gMappedScreens.TryGetValue(handle, out result))
            {
                gMappedScreens.Remove(handle);
            }

            return result;
        }

        public static HashSet<ulong> GetMappedTimelineKeys(Predicate<KeyValuePair<ulong, Pixera.Timeline>> p = null)
        {
            if (p == null)
                return new HashSet<ulong>(gMappedTimelines.Keys);
            return new HashSet<ulong>(gMappedTimelines.Where(x => p(x)).Select(x => x.Key));
        }
        
        /// <summary>
        /// Reads the number between the first [ and the ] that follows it and turns it into a
        /// timeline address, so Show [3] gives 0x2003. A name with no brackets, a non-numeric
        /// number, or a number above 15 gives INVALID_PORT_ADDRESS.
        /// </summary>
        public static ushort getTimelineAddressByName(string timelineName)
        {
            int i = timelineName.IndexOf('[');
            if (i < 0)
                return INVALID_PORT_ADDRESS;
            string tmpStr = timelineName.Substring(i + 1);
            i = tmpStr.IndexOf(']');
            if (i < 0)
                return INVALID_PORT_ADDRESS;
            tmpStr = tmpStr.Substring(0, i);
            ushort num;
            if (!ushort.TryParse(tmpStr, out num))
                return INVALID_PORT_ADDRESS;
            // The limit of 15 keeps the number within the one nibble that MapCue shifts into
            // PUFFER_MASK.
            if (num > 15)
                return INVALID_PORT_ADDRESS;
            return (ushort) (TIMELINE | (num & VALUE_MASK));
        }

        // New Address Sheme [H1][H2] how it actually works now and new timeline get the name now
        public static Pixera.Timeline MapTimeline(ulong handle, string timelineName, Pixera pixera)
        {
            // Returns the mapped timeline for a known handle. Otherwise the address comes from the
            // name under the new scheme, or from the same handle-based probing as screens under
            // the old one, where handle 0x1234 starts at 0x2034. Only a timeline with a valid
            // address is stored; one with the placeholder address is returned but not mapped, so
            // every call builds it anew.
            Logger.Log(LogLevel.Debug, LOG_TAG, $"MappingTimeline {handle}");

            Pixera.Timeline timeline;
            if (gMappedTimelines.TryGetValue(handle, out timeline))
            {
                return timeline;
            }

            ushort resultAddress = 0;
            if (gUsingNewAddressSheme)
            {
                resultAddress = getTimelineAddressByName(timelineName);
            }
            else
            {
                const ushort Key_Type = TIMELINE;
                byte startNumber = (byte)(handle % 256);
                while (true)
                {
                    resultAddress = (ushort)(Key_Type | (startNumber & VALUE_MASK));
                    if (!gMappedTimelines.Values.Where(x => x.Address == resultAddress).Any())
                    {
                        break;
                    }

                    try
                    {
                        startNumber++;
                    }
                    catch (OverflowException)
                    {
                        startNumber = 0;
                    }
                }
            }

            Pixera.Timeline result = new Pixera.Timeline(pixera, handle, resultAddress);
            if (result.Port.Address != INVALID_PORT_ADDRESS) // Only save if created properly
            {
                gMappedTimelines[handle] = result;
            }                    
            return result;
        }

        public static Pixera.Timeline UnmapTimeline(ulong handle)
        {
            Logger.Log(LogLevel.Debug, LOG_TAG, $"UnmappingTimeline {handle}");

            Pixera.Timeline result = null;
            if (gMappedTimelines.TryGetValue(handle, out result))
            {
                gMappedTimelines.Remove(handle);
            }

            return result;
        }

        public static HashSet<ulong> GetMappedCueKeys(Predicate<KeyValuePair<ulong, Pixera.Timeline.Cue>> p = null)
        {
            if (p == null)
                return new HashSet<ulong>(gMappedCues.Keys);
            return new HashSet<ulong>(gMappedCues.Where(x => p(x)).Select(x => x.Key));
        }

        /// <summary>
        /// Returns the cue for a handle, creating it when it is new and placing its port in the
        /// timeline's cue port. Under the new scheme the address encodes both the timeline and the
        /// cue number; under the old scheme it is probed from the handle's low byte, as for
        /// screens.
        /// </summary>
        public static Pixera.Timeline.Cue MapCue(ulong handle, Pixera.Timeline timeline, int number)
        {
            // New-scheme address: the timeline address's low nibble moves to bits 8 to 11, the low
            // byte of the cue number fills bits 0 to 7, and CUE sets the type. For timeline 0x2003
            // and cue number 5 this gives 0x0300 | 0x05 | 0x3000 = 0x3305. A cue number above 255
            // keeps only its low byte, so 261 maps the same as 5.
            ushort wantedAddress = 0;
            if (gUsingNewAddressSheme)
            {
                // Calculate address by number
                wantedAddress = (ushort)((timeline.Address << 8 & PUFFER_MASK) | (number & VALUE_MASK) | CUE);
            }

            Logger.Log(LogLevel.Debug, LOG_TAG, $"MappingCue {handle}");
            
            Pixera.Timeline.Cue cue;
            if (gMappedCues.TryGetValue(handle, out cue))
            {
                // A known cue whose number changed is moved to the new address, and its name is
                // reset so the next name comparison in RefreshCues sees a difference and relabels
                // it.
                if (gUsingNewAddressSheme && cue.Address != wantedAddress)
                {
                    cue.Address = wantedAddress;
                    cue.CueName = null;
                }
                return cue;
            }

            Pixera.Timeline.Cue result;
            if (gUsingNewAddressSheme)
            {
                var resultAddress = wantedAddress;
                // A collision steps the address up by one, so two cues numbered 5 on timeline
                // 0x2003 get 0x3305 and 0x3306.
                while (gMappedCues.Values.Where(x => x.Address == resultAddress).Any())
                {
                    resultAddress++;
                }
                result = new Pixera.Timeline.Cue(timeline,  handle, resultAddress);
            }
            else
            {
                byte startNumber = (byte)(handle % 256);
                ushort resultAddress = 0;
                while (true)
                {
                    resultAddress = (ushort)(CUE | (startNumber & VALUE_MASK));
                    if (!gMappedCues.Values.Where(x => x.Address == resultAddress).Any())
                    {
                        break;
                    }

                    try
                    {
                        startNumber++;
                    }
                    catch (OverflowException)
                    {
                        startNumber = 0;
                    }
                }
                result = new Pixera.Timeline.Cue(timeline,  handle, resultAddress);
            }

            // New cues are attached to the timeline's cue port right away, unlike screens and
            // timelines, whose ports are attached by their Refresh methods.
            timeline.PortCues.Add(result.Port);                   
            gMappedCues[handle] = result;
            return result;
        }

        public static Pixera.Timeline.Cue UnmapCue(ulong handle)
        {
            Logger.Log(LogLevel.Debug, LOG_TAG, $"UnmappingCue {handle}");

            Pixera.Timeline.Cue result = null;
            if (gMappedCues.TryGetValue(handle, out result))
            {
                gMappedCues.Remove(handle);
            }

            return result;
        }

        public static HashSet<ulong> GetMappedLayerKeys(Predicate<KeyValuePair<ulong, Pixera.Timeline.Layer>> p = null)
        {
            if (p == null)
                return new HashSet<ulong>(gMappedLayers.Keys);
            return new HashSet<ulong>(gMappedLayers.Where(x => p(x)).Select(x => x.Key));
        }

        /// <summary>
        /// Works like MapScreen with the LAYER type, so handle 0x1234 starts at 0x4034. Addresses
        /// are unique across all timelines, not only within one, and new layers go straight into
        /// their timeline's layer port.
        /// </summary>
        public static Pixera.Timeline.Layer MapLayer(ulong handle, Pixera.Timeline timeline)
        {
            Logger.Log(LogLevel.Debug, LOG_TAG, $"MappingLayer {handle}");

            Pixera.Timeline.Layer layer;
            if (gMappedLayers.TryGetValue(handle, out layer))
            {
                return layer;
            }

            const ushort Key_Type = LAYER;
            byte startNumber = (byte) (handle % 256);
            ushort resultAddress = 0;
            while (true)
            {
                resultAddress = (ushort) (Key_Type | (startNumber & VALUE_MASK));
                if (!gMappedLayers.Values.Where(x => x.Address == resultAddress).Any())
                {
                    break;
                }

                try
                {
                    startNumber++;
                }
                catch (OverflowException)
                {
                    startNumber = 0;
                }
            }

            Pixera.Timeline.Layer result = new Pixera.Timeline.Layer(timeline, handle, resultAddress);
            timeline.PortLayers.Add(result.Port);
            gMappedLayers[handle] = result;
            return result;
        }

        public static Pixera.Timeline.Layer UnmapLayer(ulong handle)
        {
            Logger.Log(LogLevel.Debug, LOG_TAG, $"UnmappingLayer {handle}");

            Pixera.Timeline.Layer result = null;
            if (gMappedLayers.TryGetValue(handle, out result))
            {
                gMappedLayers.Remove(handle);
            }

            return result;
        }

        /// <summary>
        /// Tries a TCP connection to ip on the given port and returns ip on success or null on any
        /// failure; the using block closes the test connection again.
        /// </summary>
        private static async Task<string> CheckConnection(string ip, ushort port)
        {
            string result = null;
            try
            {
                using (TcpClient test = new TcpClient())
                {
                    await test.ConnectAsync(ip, port);
                    if (test.Connected)
                    {
                        result = ip;
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Yields loopback first, then the IPv4 unicast addresses of Ethernet and Wi-Fi interfaces,
        /// printing the name of each such interface to the console. Other interface types and IPv6
        /// addresses are left out.
        /// </summary>
        private static IEnumerable<string> EnumerateLocalIps()
        {
            yield return "127.0.0.1";
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                    item.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    Console.WriteLine(item.Name);
                    foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            yield return ip.Address.ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// All probes start at once, because each CheckConnection call begins connecting as soon as
        /// it is called. The results are then awaited in list order, so loopback wins whenever it
        /// answers; otherwise the first answering address in interface order wins, not the fastest.
        /// Returns null when nothing answers.
        /// </summary>
        private static async Task<string> DeterminePixeraIp(ushort port)
        {
            List<Task<string>> checks = new List<Task<string>>();
            foreach (var ip in EnumerateLocalIps())
            {
                checks.Add(CheckConnection(ip, port));
            }

            foreach (var item in checks)
            {
                string result = await item;
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// StartNew with a function that returns a Task yields a Task&lt;Task&gt;; Unwrap gives one
        /// task that finishes when RefreshAll does, so the channel goes back to 0 only after the
        /// refresh is complete.
        /// </summary>
        private async void OnChannelRefreshSet(object sender, ValueSetEventArgs args)
        {
            if (Convert.ToInt32(args.Value) > 0)
            {
                // On the scheduler, as the monitoring events, which change the same mappings.
                await Task.Factory.StartNew<Task>(RefreshAll, gCtsTaskScheduler.Token, TaskCreationOptions.None, gTaskScheduler).Unwrap();
                mChannelRefresh.Value = 0;
            }
        }

        /// <summary>
        /// Any positive value asks the server to close and save the project, then writes 0 back, so
        /// the channel works as a button.
        /// </summary>
        private async void OnChannelCloseAndSaveSet(object sender, ValueSetEventArgs args)
        {
            if (Convert.ToInt32(args.Value) > 0)
            {
                await mPixera.Request<object>("Pixera.Session.closeApp",
                    new
                    {
                        saveProject = true,
                    });
                ((IChannel) sender).Value = 0;
            }
        }

        /// <summary>
        /// Same button behaviour, closing without saving.
        /// </summary>
        private async void OnChannelCloseWithoutSaveSet(object sender, ValueSetEventArgs args)
        {
            if (Convert.ToInt32(args.Value) > 0)
            {
                await mPixera.Request<object>("Pixera.Session.closeApp",
                    new
                    {
                        saveProject = false,
                    });
                ((IChannel) sender).Value = 0;
            }
        }

        /// <summary>
        /// A non-empty file name is sent to loadProject and the channel is cleared afterwards; the
        /// empty-string check makes that clearing write a no-op.
        /// </summary>
        private async void OnChannelLoadProjectSet(object sender, ValueSetEventArgs args)
        {
            string filename = (string) args.Value;
            if (filename != "")
            {
                await mPixera.Request<object>("Pixera.Session.loadProject",
                    new
                    {
                        filename = filename,
                    });
                ((IChannel) sender).Value = "";
            }
        }

        /// <summary>
        /// saveProject takes no arguments, so an empty object is sent as the parameters.
        /// </summary>
        private async void OnChannelSaveProjectSet(object sender, ValueSetEventArgs args)
        {
            if (Convert.ToInt32(args.Value) > 0)
            {
                await mPixera.Request<object>("Pixera.Session.saveProject",
                    new
                    {
                    });
                ((IChannel) sender).Value = 0;
            }
        }

        private async void OnChannelSaveProjectAsSet(object sender, ValueSetEventArgs args)
        {
            string filename = (string) args.Value;
            if (filename != "")
            {
                await mPixera.Request<object>("Pixera.Session.saveProjectAs",
                    new
                    {
                        filename = filename,
                    });
                ((IChannel) sender).Value = "";
            }
        }

        /// <summary>
        /// Expects exactly two fields, folder then resource, separated by a comma or semicolon, for
        /// example Media;clip.mov. Any other field count sends nothing and leaves the channel as it
        /// is.
        /// </summary>
        private async void OnChannelAddResourceToFolderSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                string[] values = value.Split(new[] {',', ';'});
                if (values.Length == 2)
                {
                    await mPixera.Request<object>("Pixera.Compound.addResourceToFolder",
                        new
                        {
                            folder = values[0],
                            resource = values[1],
                        });

                    mChannelAddResourceToFolder.Value = "";
                }
            }
        }

        /// <summary>
        /// Two fields, resource then layer, in the reverse order of the folder channel.
        /// </summary>
        private async void OnChannelAssignResourceToLayerSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                string[] values = value.Split(new[] {',', ';'});
                if (values.Length == 2)
                {
                    await mPixera.Request<object>("Pixera.Compound.assignResourceToLayer",
                        new
                        {
                            resource = values[0],
                            layer = values[1],
                        });

                    mChannelAssignResourceToLayer.Value = "";
                }
            }
        }

        //NEW
        private async void OnChannelSetTransportModeOnLayer(object sender, ValueSetEventArgs args)
        {
            // Takes layer;mode;loop, where mode and loop are optional: a layer name alone sends
            // mode 0 without loop, and L1;1;true sends mode 1 with loop. The catch also skips the
            // clearing, so a value that fails to parse or send stays on the channel.
            string value = (string) args.Value;
            if (value != "")
            {
                string[] values = value.Split(new[] {',', ';'});
                int transportMode = 0;
                bool loop = false;

                try
                {
                    if (values.Length != 0 && values.Length > 1)
                    {
                        transportMode = Int32.Parse(values[1]);

                        if (values.Length > 2)
                            loop = Boolean.Parse(values[2]);
                    }

                    await mPixera.Request<object>("Pixera.Compound.setTransportModeOnLayer",
                        new
                        {
                            layer = values[0],
                            transportMode = transportMode,
                            loop = loop
                        });

                    mChannelSetTransportModeOnLayer.Value = "";
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Two fields, the timeline and an integer mode; a non-integer mode makes Int32.Parse throw
        /// before any request is sent.
        /// </summary>
        private async void OnChannelSetTransportModeOnTimelineSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                string[] values = value.Split(new[] {',', ';'});
                if (values.Length == 2)
                {
                    int transportMode = Int32.Parse(values[1]);
                    await mPixera.Request<object>("Pixera.Compound.setTransportModeOnTimeline",
                        new
                        {
                            timeline = values[0],
                            transportMode = transportMode,
                        });

                    mChannelSetTransportModeOnTimeline.Value = "";
                }
            }
        }

        /// <summary>
        /// Writes the mode to the Out channel as a float and then clears the In channel.
        /// </summary>
        private async void OnChannelGetTransportModeOnTimelineInSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                int transportMode = await mPixera.Request<int>("Pixera.Compound.getTransportModeOnTimeline",
                    new
                    {
                        timeline = value,
                    });

                mChannelGetTransportModeOnTimelineOut.Value = (float) transportMode;
                mChannelGetTransportModeOnTimelineIn.Value = "";
            }
        }


        /// <summary>
        /// opacity01 is sent exactly as parsed, with no scaling, so this channel takes 0 to 1
        /// directly, unlike the 0 to 100 timeline opacity channel. Only digits and a point are
        /// accepted, for example 0.5; a sign makes Double.Parse throw, and a decimal comma splits
        /// into an extra field, so the value is ignored.
        /// </summary>
        private async void OnChannelSetOpacityOnTimelineSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                double opacity = 0;
                string[] values = value.Split(new[] {',', ';'});
                if (values.Length == 2)
                {
                    opacity = Double.Parse(values[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo);
                    await mPixera.Request<object>("Pixera.Compound.setOpacityOnTimeline",
                        new
                        {
                            timeline = values[0],
                            opacity01 = opacity,
                        });

                    mChannelSetOpacityOnTimeline.Value = "";
                }
            }
        }

        /// <summary>
        /// RequestOr turns a failed query into null, and then neither channel is written, so the
        /// timeline name stays on the In channel.
        /// </summary>
        private async void OnChannelGetOpacityOnTimelineInSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                double? opacity = await mPixera.RequestOr<double?>("Pixera.Compound.getOpacityOnTimeline",
                    new
                    {
                        timeline = value,
                    }, null);
                if (opacity != null)
                {
                    mChannelGetOpacityOnTimelineOut.Value = (float) opacity;
                    mChannelGetOpacityOnTimelineIn.Value = "";
                }
            }
        }

        //NEW
        private async void OnChannelGetTransportModeOnLayerInSet(object sender, ValueSetEventArgs args)
        {
            // Same pattern as the timeline transport query, but for a layer.
            string value = (string) args.Value;
            if (value != "")
            {
                int transportMode = await mPixera.Request<int>("Pixera.Compound.getTransportModeOnLayer",
                new
                {
                    layer = value,
                });

                mChannelGetTransportModeOnLayerOut.Value = (float) transportMode;
                mChannelGetTransportModeOnLayerIn.Value = "";
            }
        }

        //NEW
        private async void OnChannelGetResourceAssignedToLayerInSet(object sender, ValueSetEventArgs args)
        {
            // Writes the resource text to a string Out channel; a reply without a result writes
            // null there.
            string value = (string) args.Value;
            if (value != "")
            {
                string resource = await mPixera.Request<string>("Pixera.Compound.getResourceAssignedToLayer",
                    new
                    {
                        layer = value,
                    });

                mChannelGetResourceAssignedToLayerOut.Value = resource;
                mChannelGetResourceAssignedToLayerIn.Value = "";
            }
        }

        /// <summary>
        /// Two fields: the timeline and an integer frame number.
        /// </summary>
        private async void OnChannelSetCurrentTimeOfTimelineSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                int frame = 0;
                string[] values = value.Split(new[] {',', ';'});
                if (values.Length == 2)
                {
                    frame = Int32.Parse(values[1]);
                    await mPixera.Request<object>("Pixera.Compound.setCurrentTimeOfTimeline",
                        new
                        {
                            timeline = values[0],
                            time = frame,
                        });

                    mChannelSetCurrentTimeOfTimeline.Value = "";
                }
            }
        }

        /// <summary>
        /// Two fields: the timeline and a time in seconds, parsed with the invariant rules above,
        /// so 12.5 means twelve and a half seconds.
        /// </summary>
        private async void OnChannelSetCurrentTimeOfTimelineInSecondsSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                double time = 0;
                string[] values = value.Split(new[] {',', ';'});
                if (values.Length == 2)
                {
                    time = Double.Parse(values[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo);
                    await mPixera.Request<object>("Pixera.Compound.setCurrentTimeOfTimelineInSeconds",
                        new
                        {
                            timeline = values[0],
                            time = time,
                        });

                    mChannelSetCurrentTimeOfTimelineInSeconds.Value = "";
                }
            }
        }

        private async void OnChannelSetCurrentTimeAndTransportModeOfTimelineInSecondsSet(object sender,
            ValueSetEventArgs args)
        {
            // Exactly three fields: timeline, seconds and integer mode, for example Show;12.5;1.
            string value = (string) args.Value;
            if (value != "")
            {
                double time = 0;
                int transportMode = 0;
                string[] values = value.Split(new[] {',', ';'});
                if (values.Length == 3)
                {
                    time = Double.Parse(values[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo);
                    transportMode = Int32.Parse(values[2]);
                    await mPixera.Request<object>("Pixera.Compound.setCurrentTimeAndTransportModeOfTimelineInSeconds",
                        new
                        {
                            timeline = values[0],
                            timeInSeconds = time,
                            transportMode = transportMode,
                        });

                    mChannelSetCurrentTimeAndTransportModeOfTimelineInSeconds.Value = "";
                }
            }
        }

        /// <summary>
        /// Writes the answer to a float Out channel; a failed query leaves both channels unchanged.
        /// </summary>
        private async void OnChannelGetFpsOfTimelineInSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                double? fps = await mPixera.RequestOr<double?>("Pixera.Compound.getFpsOfTimeline", new
                {
                    timeline = value,
                }, null);

                if (fps != null)
                {
                    mChannelGetFpsOfTimelineOut.Value = (float) fps;
                    mChannelGetFpsOfTimelineIn.Value = "";
                }
            }
        }

        /// <summary>
        /// Writes the frame count to the Out channel as a float and then clears the In channel.
        /// </summary>
        private async void OnChannelGetCurrentTimeOfTimelineIn(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                int frame = await mPixera.Request<int>("Pixera.Compound.getCurrentTimeOfTimeline",
                    new
                    {
                        timeline = value,
                    });

                mChannelGetCurrentTimeOfTimelineOut.Value = (float) frame;
                mChannelGetCurrentTimeOfTimelineIn.Value = "";
            }
        }

        /// <summary>
        /// Seconds go to the Out channel as a float; a failed query gives null and leaves both
        /// channels unchanged.
        /// </summary>
        private async void OnChannelGetCurrentTimeOfTimelineInSecondsIn(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                double? seconds =
                    await mPixera.RequestOr<double?>("Pixera.Compound.getCurrentTimeOfTimelineInSeconds",
                        new
                        {
                            timeline = value,
                        }, null);
                if (seconds != null)
                {
                    mChannelGetCurrentTimeOfTimelineInSecondsOut.Value = (float) seconds;
                    mChannelGetCurrentTimeOfTimelineInSecondsIn.Value = "";
                }
            }
        }

        /// <summary>
        /// The timecode text is passed to the Out channel as the server returned it.
        /// </summary>
        private async void OnChannelGetCurrentHMSFOfTimelineInSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                string timeCode = await mPixera.Request<string>("Pixera.Compound.getCurrentHMSFOfTimeline",
                    new
                    {
                        timeline = value,
                    });

                mChannelGetCurrentHMSFOfTimelineOut.Value = timeCode;
                mChannelGetCurrentHMSFOfTimelineIn.Value = "";
            }
        }

        //NEW
        private async void OnChannelCreateClipOnLayerAtTimeWithResourceSet(object sender, ValueSetEventArgs args)
        {
            // Exactly three fields: layer, start time in seconds and resource, for example
            // L1;2.5;clip.mov.
            string value = (string) args.Value;
            if (value != "")
            {
                double timeInSeconds = 0;
                string[] values = value.Split(new[] {',', ';'});
                if (values.Length == 3)
                {
                    timeInSeconds = Double.Parse(values[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo);
                    await mPixera.Request<object>("Pixera.Compound.createClipOnLayerAtTimeWithResource",
                        new
                        {
                            layer = values[0],
                            timeInSeconds = timeInSeconds,
                            resource = values[2],
                        });

                    mChannelCreateClipOnLayerAtTimeWithResource.Value = "";
                }
            }
        }

        /// <summary>
        /// Two fields: the layer and an integer clip index.
        /// </summary>
        private async void OnChannelRemoveClipOnLayerWithIndexSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                int clipIndex = 0;
                string[] values = value.Split(new[] {',', ';'});
                if (values.Length == 2)
                {
                    clipIndex = Int32.Parse(values[1]);
                    await mPixera.Request<object>("Pixera.Compound.removeClipOnLayerWithIndex",
                        new
                        {
                            layer = values[0],
                            index = clipIndex,
                        });

                    mChannelRemoveClipOnLayerWithIndex.Value = "";
                }
            }
        }

        //New
        private async void OnChannelRemoveAllClipsOnLayerSet(object sender, ValueSetEventArgs args)
        {
            // The whole value is taken as the layer name, with no splitting.
            string value = (string) args.Value;
            if (value != "")
            {
                await mPixera.Request<object>("Pixera.Compound.removeAllClipsOnLayer",
                    new
                    {
                        layer = value,
                    });

                mChannelRemoveAllClipsOnLayer.Value = "";
            }
        }

        /// <summary>
        /// Takes layer or layer;index. A missing or non-numeric index falls back to 0 through
        /// TryParse, so L1 and L1;x both ask for clip 0.
        /// </summary>
        private async void OnChannelGetClipDurationInSecondsWithIndexInSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                string[] values = value.Split(new[] {',', ';'});
                string layer = values[0];
                int clipIndex = 0;
                if (values.Length > 1)
                {
                    Int32.TryParse(values[1], out clipIndex);
                }

                double? seconds = await mPixera.RequestOr<double?>(
                    "Pixera.Compound.getClipDurationInSecondsWithIndex",
                    new
                    {
                        layer = layer,
                        index = clipIndex
                    }, null);
                if (seconds != null)
                {
                    mChannelGetClipDurationInSecondsWithIndexOut.Value = (float) seconds;
                    mChannelGetClipDurationInSecondsWithIndexIn.Value = "";
                }
            }
        }

        /// <summary>
        /// Same input rules as the seconds variant; the answer is a frame count.
        /// </summary>
        private async void OnChannelGetClipDurationInFramesWithIndexInSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                string[] values = value.Split(new[] {',', ';'});
                string layer = values[0];
                int clipIndex = 0;
                if (values.Length > 1)
                {
                    Int32.TryParse(values[1], out clipIndex);
                }

                int frame = await mPixera.Request<int>("Pixera.Compound.getClipDurationInFramesWithIndex",
                    new
                    {
                        layer = layer,
                        index = clipIndex
                    });

                mChannelGetClipDurationInFramesWithIndexOut.Value = (float) frame;
                mChannelGetClipDurationInFramesWithIndexIn.Value = "";
            }
        }

        /// <summary>
        /// Same input rules; writes the clip time in seconds to its Out channel.
        /// </summary>
        private async void OnChannelGetClipTimeInSecondsWithIndexInSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                string[] values = value.Split(new[] {',', ';'});
                string layer = values[0];
                int clipIndex = 0;
                if (values.Length > 1)
                {
                    Int32.TryParse(values[1], out clipIndex);
                }

                double? seconds = await mPixera.RequestOr<double?>(
                    "Pixera.Compound.getClipTimeInSecondsWithIndex",
                    new
                    {
                        layer = layer,
                        index = clipIndex
                    }, null);
                if (seconds != null)
                {
                    mChannelGetClipTimeInSecondsWithIndexOut.Value = (float) seconds;
                    mChannelGetClipTimeInSecondsWithIndexIn.Value = "";
                }
            }
        }

        /// <summary>
        /// Same input rules; writes the clip end time in seconds to its Out channel.
        /// </summary>
        private async void OnChannelGetClipEndTimeInSecondsWithIndexInSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                string[] values = value.Split(new[] {',', ';'});
                string layer = values[0];
                int clipIndex = 0;
                if (values.Length > 1)
                {
                    Int32.TryParse(values[1], out clipIndex);
                }

                double? seconds = await mPixera.RequestOr<double?>(
                    "Pixera.Compound.getClipEndTimeInSecondsWithIndex",
                    new
                    {
                        layer = layer,
                        index = clipIndex
                    }, null);
                if (seconds != null)
                {
                    mChannelGetClipEndTimeInSecondsWithIndexOut.Value = (float) seconds;
                    mChannelGetClipEndTimeInSecondsWithIndexIn.Value = "";
                }
            }
        }

        /// <summary>
        /// The whole value names the resource; a failed query leaves both channels unchanged.
        /// </summary>
        private async void OnChannelGetResourceDurationInSecondsInSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                double? seconds = await mPixera.RequestOr<double?>(
                    "Pixera.Compound.getResourceDurationInSeconds",
                    new
                    {
                        resource = value
                    }, null);
                if (seconds != null)
                {
                    mChannelGetResourceDurationInSecondsOut.Value = (float) seconds;
                    mChannelGetResourceDurationInSecondsIn.Value = "";
                }
            }
        }

        /// <summary>
        /// Two fields: a parameter identifier and a value. The value follows the invariant parsing
        /// rules above, so a negative value makes Double.Parse throw.
        /// </summary>
        private async void OnChannelSetParamValueSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                double paramValue = 0;
                string[] values = value.Split(new[] {',', ';'});
                if (values.Length == 2)
                {
                    paramValue = Double.Parse(values[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.NumberFormatInfo.InvariantInfo);
                    await mPixera.Request<object>("Pixera.Compound.setParamValue",
                        new
                        {
                            param = values[0],
                            value = paramValue,
                        });

                    mChannelSetParamValue.Value = "";
                }
            }
        }

        /// <summary>
        /// Writes to a float Out channel whose range includes negative values; a failed query
        /// leaves both channels unchanged.
        /// </summary>
        private async void OnChannelGetParamValueInSet(object sender, ValueSetEventArgs args)
        {
            string value = (string) args.Value;
            if (value != "")
            {
                double? paramValue = await mPixera.RequestOr<double?>("Pixera.Compound.getParamValue",
                    new
                    {
                        param = value,
                    }, null);
                if (paramValue != null)
                {
                    mChannelGetParamValueOut.Value = (float) paramValue;
                    mChannelGetParamValueIn.Value = "";
                }
            }
        }
    }
}
