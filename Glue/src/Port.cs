/*
 * Port is a node in a tree of ports and channels that can be mirrored into the native Zalneria
 * tree. Add, Remove and Clear take effect natively at once when the port is attached; otherwise
 * AddToZalneria applies them later, registering the port, then its channels, then its subports
 * recursively. Detaching runs the other way: subports, channels, then the port itself. Incoming
 * native channel values are routed to a direct child channel by address. Ports and channels
 * created with address 0 take addresses from static counters that count down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraVik;

namespace WelviRex
{
    public class Port : IPort
    {
        private const string LOG_TAG = "Port";

        bool mAttachedToZalneria;
        string mName;
        ZalneriaDatatype mDatatype;
        Port mParent;
        ushort mAddress;
        bool mIsEvent;

        /// <summary>
        /// Shared by all ports: each call returns the current value, then decrements it, so the
        /// first automatic port gets 0xFF9B and the next 0xFF9A.
        /// </summary>
        static ushort sNextPortAddress = 0xFF9B;
        static uint sNextChannelAddress = 0xFFFFFF9B;

        public static ushort GetNextAddress()
        {
            var port = sNextPortAddress;
            sNextPortAddress--;
            return port;
        }

        List<Port> mPorts = new List<Port>();
        List<Channel> mChannels = new List<Channel>();

        string mType = "";
        string mDescription = "";
        bool mWriteInitialValue = true;
        bool mForwardNetwrite = true;

        /// <summary>
        /// Address 0 means an automatic address; an explicit address is used as given.
        /// </summary>
        public Port(string name, ushort address = 0, ZalneriaDatatype type = ZalneriaDatatype.Int32Signed)
        {
            if (address == 0)
                address = GetNextAddress();
            mName = name;
            mDatatype = type;
            mAddress = address;
            Mode = IOMode.IO;
        }

        /// <summary>
        /// Throws if already attached, and the flag is set before the native call. With
        /// excludeSubports only this port and its own channels are registered, as Reset does.
        /// </summary>
        internal void AddToZalneria(bool excludeSubports = false)
        {
            Logger.Log(LogLevel.Debug, LOG_TAG, "Attaching port '" + Name + "':" + Address + " to " + (ParentAddress == 0 ? "Zalneria" : ("Port '" + mParent.Name + "':" + mParent.Address)) + (excludeSubports ? " softly." : "."));

            if (mAttachedToZalneria)
            {
                throw new InvalidOperationException("Port " + Name + " already attached to Zalneria!");
            }
            mAttachedToZalneria = true;

            // The top-most ancestor's address is passed as a fallback parent only when it differs
            // from the direct parent, so only ports at level 2 or deeper send one.
            ushort? parentPort = GetFallbackParentPort();
            if (parentPort == ParentAddress)
                parentPort = null;

            // Input maps to write-only, Output to read-only, any other mode to read-write.
            ReadWriteType rwType = ReadWriteType.ReadWrite;
            if (Mode == IOMode.Input)
                rwType = ReadWriteType.WriteOnly;
            else if (Mode == IOMode.Output)
                rwType = ReadWriteType.ReadOnly;

            ZalneriaWrapper.AddPort(Name, Type, Description, new ReadWriteInfo(rwType), new LanraVik.ZalneriaDatatype((ZalneriaDatatypeKind)Datatype, false, false), ParentAddress, Address, WriteInitialValue, ForwardNetwrite, IsEvent, parentPort);

            foreach (var channel in Channels)
            {
                channel.AddToZalneria();
            }
            if (!excludeSubports)
                foreach (var port in Ports)
                {
                    port.AddToZalneria();
                }
        }

        /// <summary>
        /// Only direct channels are searched; an unknown address is logged as a warning and the
        /// value dropped.
        /// </summary>
        internal void OnChannelValueChanged(uint channelAddress, ushort length, IntPtr buffer)
        {
            var ch = FindChannel(channelAddress);
            if (ch == null)
            {
                Logger.Log(LogLevel.Warning, LOG_TAG, "Got channel value for Channel " + Name + "(" + Address + ")." + channelAddress + "! A channel with that address does not exist in the current port! Ignoring...");
                return;
            }
            ch.OnChannelValueChangedZalneria(length, buffer);
        }

        /// <summary>
        /// Throws when not attached. Children are detached before the native removal, and the flag
        /// is cleared last.
        /// </summary>
        internal void RemoveFromZalneria(bool excludeSubports = false)
        {
            if (!mAttachedToZalneria)
            {
                throw new InvalidOperationException("Port " + Name + " already detached from Zalneria!");
            }

            // The subports stay children of this port, to be attached again with it.
            if (!excludeSubports)
                foreach (var port in Ports)
                {
                    if (port.IsAttachedToZalneria)
                    {
                        port.RemoveFromZalneria();
                    }
                }

            foreach (var channel in Channels)
                if (channel.IsAttachedToZalneria)
                    channel.RemoveFromZalneria();
            ZalneriaDll.remove_port(Address);

            Logger.Log(LogLevel.Debug, LOG_TAG, "Detaching port '" + Name + "':" + Address + " from " + (ParentAddress == 0 ? "Zalneria" : ("Port '" + mParent.Name + "':" + mParent.Address)) + (excludeSubports ? " softly." : "."));

            mAttachedToZalneria = false;
        }

        /// <summary>
        /// Shared by all ports: returns the current value, then decrements, so the first temporary
        /// channel address is 0xFFFFFF9B.
        /// </summary>
        internal uint GetNextChannelAddress()
        {
            return sNextChannelAddress--;
        }

        /// <summary>
        /// An attached port is rejected. The new child and its subtree are attached at once if this
        /// port is attached.
        /// </summary>
        public void Add(Port port)
        {
            if (port.IsAttachedToZalneria)
            {
                throw new ArgumentException("The port '" + port.Name + "' is already attached to Zalneria!");
            }
            port.mParent = this;
            mPorts.Add(port);
            if (mAttachedToZalneria)
            {
                port.AddToZalneria();
            }
        }

        /// <summary>
        /// Removes all ports and channels.
        /// </summary>
        public void Clear()
        {
            // Removes the first element repeatedly rather than using foreach, because Remove
            // changes the lists being read.
            while (mPorts.Any())
                Remove(mPorts.First());
            while (mChannels.Any())
                Remove(mChannels.First());
        }

        public void Add(IPort port)
        {
            if (port is Port)
                Add((Port)port);
            else
            {
                throw new ArgumentException("At the moment you are only allowed to add objects of type WelviRex.Port!");
            }
        }

        /// <summary>
        /// Setting Parent drops any temporary address from a previous port. The channel is attached
        /// at once if this port is attached, and AddToZalneria throws if the channel already is.
        /// </summary>
        public void Add(Channel channel)
        {
            channel.Parent = this;
            mChannels.Add(channel);
            if (mAttachedToZalneria)
            {
                channel.AddToZalneria();
            }
        }

        public void Add(IChannel channel)
        {
            if (channel is Channel)
                Add((Channel)channel);
            else
            {
                throw new ArgumentException("At the moment you are only allowed to add objects of type WelviRex.Channel!");
            }
        }

        /// <summary>
        /// When this port is attached, the child's whole subtree is detached; the child keeps its
        /// own subports.
        /// </summary>
        public void Remove(Port port)
        {
            if (port.mParent != this)
                throw new ArgumentException("The port '" + port.Name + "' is no child of " + this.Name + "'.");
            port.mParent = null;
            mPorts.Remove(port);
            if (mAttachedToZalneria)
            {
                port.RemoveFromZalneria();
            }
        }

        public void Remove(IPort port)
        {
            if (port is Port)
                Remove((Port)port);
            else
            {
                throw new ArgumentException("At the moment you are only allowed to remove objects of type WelviRex.Port!");
            }
        }

        /// <summary>
        /// The channel is detached while Parent is still set, because its native removal reads the
        /// parent's address. Clearing Parent afterwards also drops its temporary address.
        /// </summary>
        public void Remove(Channel channel)
        {
            if (channel.Parent != this)
                throw new ArgumentException("The channel '" + channel.Name + "' is no child of '" + Name + "'.");
            if (mAttachedToZalneria)
            {
                channel.RemoveFromZalneria();
            }
            channel.Parent = null;
            mChannels.Remove(channel);
        }

        public void Remove(IChannel channel)
        {
            if (channel is Channel)
                Remove((Channel)channel);
            else
            {
                throw new ArgumentException("At the moment you are only allowed to add objects of type WelviRex.Channel!");
            }
        }


        #region IPort Members

        public bool IsAttachedToZalneria
        {
            get
            {
                return mAttachedToZalneria;
            }
        }

        public IOMode Mode { get; set; }

        /// <summary>
        /// Re-registers only this port and its channels while subports stay attached. Throws if not
        /// attached.
        /// </summary>
        public void Reset()
        {
            RemoveFromZalneria(true);
            AddToZalneria(true);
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

        public ZalneriaDatatype Datatype
        {
            get
            {
                return mDatatype;
            }
            set
            {
                mDatatype = value;
            }
        }

        public string Type
        {
            get
            {
                return mType;
            }
            set
            {
                mType = value;
            }
        }

        public string Description
        {
            get
            {
                return mDescription;
            }
            set
            {
                mDescription = value;
            }
        }

        public bool WriteInitialValue
        {
            get
            {
                return mWriteInitialValue;
            }
            set
            {
                mWriteInitialValue = value;
            }
        }

        public bool ForwardNetwrite
        {
            get
            {
                return mForwardNetwrite;
            }
            set
            {
                mForwardNetwrite = value;
            }
        }

        public bool IsEvent
        {
            get
            {
                return mIsEvent;
            }
            set
            {
                mIsEvent = value;
            }
        }

        public ushort Address
        {
            get
            {
                return mAddress;
            }
        }

        /// <summary>
        /// 0 for a port without parent; the attach and detach logs then name Zalneria as the
        /// parent.
        /// </summary>
        public ushort ParentAddress
        {
            get
            {
                if (mParent == null)
                    return 0;
                else return mParent.Address;
            }
        }

        /// <summary>
        /// Returns the live list, so adding or removing during enumeration throws.
        /// </summary>
        public IEnumerable<Port> Ports
        {
            get
            {
                return mPorts;
            }
        }

        IEnumerable<IPort> IPort.Ports
        {
            get
            {
                return Ports;
            }
        }
        public IEnumerable<Channel> Channels
        {
            get
            {
                return mChannels;
            }
        }

        IEnumerable<IChannel> IPort.Channels
        {
            get
            {
                return Channels;
            }
        }

        /// <summary>
        /// Lazily yields subports first, then channels.
        /// </summary>
        public IEnumerable<IZalneriaElement> Children
        {
            get
            {
                foreach (var item in mPorts)
                {
                    yield return item;
                }
                foreach (var item in mChannels)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Returns the top-most ancestor's address, or 0 for a top-level port. Example: root R,
        /// child A, grandchild B: A and B both get R's address and R gets 0. Only for B does this
        /// differ from ParentAddress.
        /// </summary>
        public ushort GetFallbackParentPort()
        {
            return GetFallbackParentPort(ParentAddress);
        }

        /// <summary>
        /// Each step passes its own ParentAddress upward. The port without parent returns what it
        /// was given, which is its own address, or 0 when the call started there.
        /// </summary>
        private ushort GetFallbackParentPort(ushort previousAddress)
        {
            if (this.mParent == null)
                return previousAddress;
            return this.mParent.GetFallbackParentPort(ParentAddress);
        }

        /// <summary>
        /// Depth-first: this port, then each subport's subtree in list order; null when nothing
        /// matches.
        /// </summary>
        public Port FindPort(ushort address)
        {
            if (this.Address == address)
            {
                return this;
            }
            else
            {
                foreach (var item in Ports)
                {
                    var port = item.FindPort(address);
                    if (port != null)
                    {
                        return port;
                    }
                }
            }
            return null;
        }

        IPort IPort.FindPort(ushort address)
        {
            return FindPort(address);
        }

        /// <summary>
        /// Only direct channels are searched by effective address, so a temporary address matches
        /// too.
        /// </summary>
        public Channel FindChannel(uint address)
        {
            foreach (var item in Channels)
            {
                if (item.Address == address)
                {
                    return item;
                }
            }
            return null;
        }

        IChannel IPort.FindChannel(uint address)
        {
            return FindChannel(address);
        }

        /// <summary>
        /// 0 for a top-level port, 1 for its child, and so on.
        /// </summary>
        public int GetPortLevel()
        {
            if (mParent == null)
                return 0;
            else
                return mParent.GetPortLevel() + 1;
        }
        #endregion



        #region IZalneriaElement
        /// <summary>
        /// Detaches the whole subtree when attached, then marks only this port disposed; children
        /// are not disposed.
        /// </summary>
        public void Dispose()
        {
            if (mAttachedToZalneria)
                RemoveFromZalneria();
            IsDisposed = true;
        }

        public bool IsDisposed
        {
            get;
            private set;
        }
        #endregion IZalneriaElement

        public override string ToString()
        {
            return "Port:" + Address + "(" + Name + ")";
        }
    }
}
