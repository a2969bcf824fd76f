/*
 * Channel is one addressed value inside a Port, mirrored into the native Zalneria tree through
 * ZalneriaDll. Outgoing values pass type checks in the Value setter, are encoded by SendValue and
 * written natively, then stored and reported through ValueSet. Incoming native buffers enter
 * through the length/buffer overload, are split into values and queued. A single static background
 * thread, started by the first channel constructed, drains that queue and stores each value on its
 * channel with ChangedExternally set. Native calls read the parent port's address, so a channel
 * needs a Parent before it is attached or sends.
 */
using LanraVik;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WelviRex
{
    public class Channel : IChannel
    {
        private const string LOG_TAG = "Channel";

        bool mAttachedToZalneria;
        Port mParent;

        #region IChannel Members

        string mName;
        uint mAddress;
        /// <summary>
        /// Address drawn from the parent port when no fixed address is set; reset to 0 whenever
        /// Parent changes, so a moved channel gets a new one on its next attach.
        /// </summary>
        uint mTmpAddress;
        /// <summary>
        /// Null means the channel follows its port's datatype.
        /// </summary>
        ZalneriaDatatype? mDatatype;
        int mMin;
        int mMax;

        public event ValueSetEvent ValueSet;

        /// <summary>
        /// The double-checked lock starts the shared dispatch thread once per process. It is a
        /// background thread, so it does not keep the process alive. An address of 0 means one is
        /// assigned on attach.
        /// </summary>
        public Channel(string name, uint address = 0)
        {
            if (onValueChangedThread == null)
            {
                lock (onValueChangedQueue)
                {
                    if (onValueChangedThread == null)
                    {
                        onValueChangedThread = new System.Threading.Thread(OnValueChangedRoutine);
                        onValueChangedThread.IsBackground = true;
                        onValueChangedThread.Start();
                    }
                }
            }

            mName = name;
            mAddress = address;
            Unit = "";
            Min = Int32.MinValue;
            Max = Int32.MaxValue;
        }

        /// <summary>
        /// A temporary address is drawn from the port's counter only when the fixed and temporary
        /// addresses are both 0 and doNotSetAddress is false; otherwise the current Address is
        /// reused. The override call is used when a datatype override is set.
        /// </summary>
        internal void AddToZalneria(bool doNotSetAddress = false)
        {
            if (IsAttachedToZalneria)
                throw new InvalidOperationException("The channel '" + Name + "' is already attached to the Zalneria port '" + mParent.Name + "'.");
            mAttachedToZalneria = true;
            if (!doNotSetAddress && mAddress == 0 && mTmpAddress == 0)
                mTmpAddress = mParent.GetNextChannelAddress();
            Logger.Log(LogLevel.Debug, LOG_TAG, "Attaching channel '" + Name + "':" + Address + " to Port '" + Parent.Name + "':" + Parent.Address + (doNotSetAddress ? " softly." : "."));
            if (mDatatype != null)
            {
                ZalneriaDll.add_channel_overrrideDatatype(mParent.Address, this.Address, Name, Unit, Min, Max, new LanraVik.ZalneriaDatatype((ZalneriaDatatypeKind)mDatatype.Value, false, false).Datatype);
            }
            else
                ZalneriaDll.add_channel(mParent.Address, this.Address, Name, Unit, Min, Max);
        }

        /// <summary>
        /// Throws when not attached. The native removal uses the parent's address, so it must run
        /// while Parent is still set, as Port.Remove does.
        /// </summary>
        internal void RemoveFromZalneria()
        {
            if (!IsAttachedToZalneria)
                throw new InvalidOperationException("The channel is not attached to the Zalneria tree!");
            Logger.Log(LogLevel.Debug, LOG_TAG, "Detaching channel '" + Name + "':" + Address + " from Port '" + Parent.Name + "':" + Parent.Address + ".");
            mAttachedToZalneria = false;
            ZalneriaDll.remove_channel(mParent.Address, Address, 0);
        }

        public Port Parent
        {
            get
            {
                return mParent;
            }
            internal set
            {
                if (value != mParent)
                {
                    mTmpAddress = 0;
                    mParent = value;
                }
            }
        }

        IPort IChannel.Parent
        {
            get
            {
                return Parent;
            }
        }
        #endregion


        #region IZalneriaElement
        public void Dispose()
        {
            IsDisposed = true;
            if (IsAttachedToZalneria)
                RemoveFromZalneria();
        }

        public bool IsDisposed
        {
            get;
            private set;
        }
        #endregion IZalneriaElement

        #region IZalneriaElement Members


        /// <summary>
        /// Re-registers the channel and writes its value again. The saved value goes back through
        /// the Value setter, so it is resent and ValueSet fires with ChangedExternally false.
        /// Throws if the channel is not attached.
        /// </summary>
        public void Reset()
        {
            var value = Value;
            RemoveFromZalneria();
            AddToZalneria(true);
            Value = value;
        }

        public string Name
        {
            get
            {
                return mName;
            }
            set
            {
                mName = value;
            }
        }

        public bool IsAttachedToZalneria
        {
            get
            {
                return mAttachedToZalneria;
            }
        }

        /// <summary>
        /// Fixed address when non-zero, otherwise the temporary one, which is 0 before the first
        /// attach.
        /// </summary>
        public uint Address
        {
            get
            {
                if (mAddress == 0)
                    return mTmpAddress;
                else
                    return mAddress;
            }
            set
            {
                mAddress = value;
            }
        }
        #endregion


        /// <summary>
        /// Decodes a native buffer with the effective datatype and spreads the values over this
        /// channel and the siblings after it, in the parent's channel order. A single value goes to
        /// this channel only. Example: parent channels [a, b, c, d], this is b, three values: b
        /// gets the first, c the second, d the third, and a gets nothing.
        /// </summary>
        internal void OnChannelValueChangedZalneria(ushort length, IntPtr buffer)
        {
            var type = new LanraVik.ZalneriaDatatype((ZalneriaDatatypeKind)GetDatatype(), false, false);
            int nrofBytes = type.NrOfBytes;
            int nrOfValues = 0;
            if (nrofBytes == 0)
                nrOfValues = length;
            else
                nrOfValues = length / nrofBytes;

            var values = LanraVik.HelperMethods.PointerToArray(length, buffer, type);
            if (nrOfValues <= 0)
                nrOfValues = 1;

            // For a type with no bit size and an empty buffer, the values become one empty string,
            // so the channel still gets one update.
            if (type.NrOfBits == 0 && length == 0)
                values = new object[] { "" };

            if (values.Length == 1)
            {
                OnChannelValueChangedZalneria(values[0]);
                return;
            }

            int valueCounter = 0;
            // Siblings before this channel are skipped; the loop returns once every value is
            // handed out.
            foreach (var ch in Parent.Channels)
            {
                if (valueCounter >= values.Length)
                {
                    return;
                }
                if (valueCounter == 0 && ch == this)
                {
                    //The first Channel will get its value from the C function
                    OnChannelValueChangedZalneria(values[valueCounter]);
                    valueCounter++;
                }
                else if (valueCounter > 0)
                {
                    //All the following values are sent from C++ and should be applied to the following channels.
                    ch.OnChannelValueChangedZalneria(values[valueCounter]);
                    valueCounter++;
                }
            }
        }

        /// <summary>
        /// Shared by all channels; each entry pairs a channel with an incoming value and is
        /// processed in arrival order.
        /// </summary>
        static Queue<Tuple<Channel, object>> onValueChangedQueue = new Queue<Tuple<Channel, object>>();
        /// <summary>
        /// Starts signalled, so the first wait returns at once. Several Set calls while the thread
        /// is busy collapse into one wake-up, which is enough because each wake-up drains the whole
        /// queue.
        /// </summary>
        static EventWaitHandle onValueChangedEventWaitHandle = new EventWaitHandle(true, EventResetMode.AutoReset);

        /// <summary>
        /// Only queues the value; storing it and raising ValueSet happen later on the dispatch
        /// thread.
        /// </summary>
        protected void OnChannelValueChangedZalneria(object value)
        {
            lock (onValueChangedThread)
            {
                onValueChangedQueue.Enqueue(new Tuple<Channel, object>(this, value));
                onValueChangedEventWaitHandle.Set();
            }
        }

        /// <summary>
        /// Runs on the dispatch thread, so handlers for external changes are raised there. The lock
        /// keeps the store from interleaving with the Value setter's send and store.
        /// </summary>
        protected void OnChannelValueChanged(object value)
        {
            object oldVal;
            lock (this)
            {
                oldVal = mValue;
                mValue = value;
            }
            NotifyValueSet(new ValueSetEventArgs() { OldValue = oldVal, Value = value, ChangedExternally = true });
        }

        static Thread onValueChangedThread = null;

        /// <summary>
        /// After each signal, entries are dequeued one at a time until the queue is empty. The
        /// handler call is made outside the lock, so slow handlers do not block enqueuing.
        /// </summary>
        protected void OnValueChangedRoutine()
        {
            while (true)
            {
                onValueChangedEventWaitHandle.WaitOne();

                while (true)
                {
                    Tuple<Channel, object> toProcess;
                    lock (onValueChangedThread)
                    {
                        if (!onValueChangedQueue.Any())
                            break;
                        toProcess = onValueChangedQueue.Dequeue();
                    }
                    toProcess.Item1.OnChannelValueChanged(toProcess.Item2);
                }
            }
        }

        /// <summary>
        /// The change is logged even when filtered. Filtering drops only changes made through
        /// Value, and only while FilterInternalChangeNotifications is set.
        /// </summary>
        protected void NotifyValueSet(ValueSetEventArgs args)
        {
            var filterEvent = FilterInternalChangeNotifications && !args.ChangedExternally;
            Logger.Log(LogLevel.Debug, LOG_TAG, "Channel value of '" + Parent.Name + "':" + Parent.Address + ".'" + Name + "':" + Address + " changed from {" + args.OldValue + "} to {" + args.Value + "}." + (filterEvent ? " Event filtered!" : ""));
            if (filterEvent)
                return;
            if (ValueSet != null)
                ValueSet(this, args);
        }

        /// <summary>
        /// Only null or String are accepted: a channel either follows its port's type or is a
        /// string channel.
        /// </summary>
        public ZalneriaDatatype? Datatype
        {
            get
            {
                return mDatatype;
            }
            set
            {
                if (value != null && value != ZalneriaDatatype.String)
                {
                    throw new ArgumentException("Channel types can only be changed to string!");
                }
                mDatatype = value;
            }
        }

        /// <summary>
        /// String channels report 0 without losing the stored limit, which returns once the
        /// override is cleared.
        /// </summary>
        public int Min
        {
            get
            {
                if (GetDatatype() == ZalneriaDatatype.String)
                    return 0;
                else
                    return mMin;
            }
            set
            {
                mMin = value;
            }
        }

        public int Max
        {
            get
            {
                if (GetDatatype() == ZalneriaDatatype.String)
                    return 0;
                else
                    return mMax;
            }
            set
            {
                mMax = value;
            }
        }
        public string Unit
        {
            get;
            set;
        }

        public bool FilterInternalChangeNotifications { get; set; }

        public override string ToString()
        {
            return "Channel:" + Address + "(" + Name + ")";
        }

        /// <summary>
        /// Without an override this reads the parent, so a Parent is required.
        /// </summary>
        protected ZalneriaDatatype GetDatatype()
        {
            if (Datatype != null)
                return Datatype.Value;
            else
                return mParent.Datatype;
        }

        object mValue;
        /// <summary>
        /// The setter rejects a string unless the effective type is String, any non-string when it
        /// is String, and float or double unless it is Float. Other values pass on to encoding.
        /// </summary>
        public object Value
        {
            get
            {
                return mValue;
            }
            set
            {
                if (value is string && GetDatatype() != ZalneriaDatatype.String)
                {
                    throw new ArgumentException("Invalid type. Expected string!");
                }
                if (!(value is string) && GetDatatype() == ZalneriaDatatype.String)
                {
                    throw new ArgumentException("Invalid type. Did not expect string!");
                }
                if (value is float || value is double)
                {
                    if (GetDatatype() != ZalneriaDatatype.Float)
                    {
                        throw new ArgumentException("Invalid type. Did not expect float");
                    }
                }
                object oldVal;
                lock (this)
                {
                    oldVal = mValue;
                    // Only a value that was sent is stored and told.
                    SendValue(value);
                    mValue = value;
                }
                NotifyValueSet(new ValueSetEventArgs() { OldValue = oldVal, Value = value, ChangedExternally = false });
            }
        }

        /// <summary>
        /// The value count is 1, except when the library datatype is 0; then it is the buffer's
        /// byte length.
        /// </summary>
        protected void SendValue(object value)
        {
            var type = new LanraVik.ZalneriaDatatype((ZalneriaDatatypeKind)GetDatatype(), false, false);
            var buffer = LocalNodeValue.ConvertValueToSendDataByteArray(type, value);
            uint valueCount = 1;
            if (type.Datatype == 0)
                valueCount = (uint)buffer.Length;
            ZalneriaDll.writeValuesChanged(mParent.Address, this.Address, valueCount, buffer);
        }
    }
}
