using System;

namespace WelviRex
{
    public interface IZalneriaElement : IDisposable
    {
        // Summary:
        //     Gets the name for this element to use as an identifier for sources
        string Name { get; set; }

        /// <summary>
        /// Gets a value indicating if this element is part of the zalneria tree
        /// </summary>
        bool IsAttachedToZalneria { get; }

        /// <summary>
        /// Gets a value indicating if this element is disposed of
        /// </summary>
        bool IsDisposed { get; }

        /// <summary>
        /// Reinitializes this zalneria element
        /// </summary>
        void Reset();
    }

    internal interface IZalneriaNodeConfiguration
    {
        string ZalneriaName { get; }
        string ZalneriaType { get; }
        string ZalneriaDescription { get; }
    }

    public interface IChannel : IZalneriaElement, IDisposable
    {
        event ValueSetEvent ValueSet;

        IPort Parent { get; }
        uint Address { get; set; }
        ZalneriaDatatype? Datatype { get; set; }
        int Min { get; set; }
        int Max { get; set; }
        string Unit { get; set; }
        bool FilterInternalChangeNotifications { get; set; }
        object Value { get; set; }
    }

    public enum IOMode
    {
        IO,
        Input,
        Output
    }

    public enum ZalneriaDatatype
    {
        Int32Signed,
        Int32Unsigned,
        Int16Signed,
        Int16Unsigned,
        Int8Signed,
        Int8Unsigned,
        String,
        Float
    }

    public interface IPort : IZalneriaElement, IDisposable
    {
        /// <summary>
        /// Adds a new subport to this port
        /// </summary>
        /// <param name="port"></param>
        void Add(IPort port);

        /// <summary>
        /// Adds a new channel to this port
        /// </summary>
        /// <param name="channel"></param>
        void Add(IChannel channel);

        /// <summary>
        /// Removes a subport by reference from the port
        /// </summary>
        /// <param name="port"></param>
        void Remove(IPort port);

        /// <summary>
        /// Removes a channel by reference from the port
        /// </summary>
        /// <param name="channel"></param>
        void Remove(IChannel channel);

        /// <summary>
        /// Clears all ports and channels from this port
        /// </summary>
        void Clear();

        /// <summary>
        /// Gets or sets the datatype for the automaticly created Value-Channel
        /// </summary>
        ZalneriaDatatype Datatype { get; set; }

        /// <summary>
        /// Gets or sets the type for zalneria generator
        /// </summary>
        string Type { get; set; }

        /// <summary>
        /// Gets or sets the description for zalneria generator
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Gets or sets a value indicating if the values port is written as default value when first created in the zalneria tree
        /// </summary>
        bool WriteInitialValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating if the network writes should be forwarded as port or channel value set event
        /// </summary>
        bool ForwardNetwrite { get; set; }

        /// <summary>
        /// Gets or sets a value indicating that the port is an event and only a default value with immediate writeback should be sent
        /// </summary>
        bool IsEvent { get; set; }

        /// <summary>
        /// Gets a value containing the address of this port
        /// </summary>
        ushort Address { get; }

        /// <summary>
        /// Gets a value containing the address of the parent port
        /// </summary>
        ushort ParentAddress { get; }

        /// <summary>
        /// Gets an enumerable for all ports in this port
        /// </summary>
        System.Collections.Generic.IEnumerable<IPort> Ports { get; }

        /// <summary>
        /// Gets an enumerable for all channels in this port
        /// </summary>
        System.Collections.Generic.IEnumerable<IChannel> Channels { get; }

        /// <summary>
        /// Gets an enumerable for all child elements of this port
        /// </summary>
        System.Collections.Generic.IEnumerable<IZalneriaElement> Children { get; }

        /// <summary>
        /// Gets the value port as fallback for unsupported OSC addresses
        /// </summary>
        /// <returns></returns>
        ushort GetFallbackParentPort();

        /// <summary>
        ///     Returns this port or an direct or indirect subport depending on the offset in the address
        /// </summary>
        /// <param name="address">Address of the port that should be returned. port-address-offset won't be applied automaticly!</param>
        /// <returns></returns>
        IPort FindPort(ushort address);

        /// <summary>
        ///     Returns this port or an direct or indirect subport depending on the offset in the address
        /// </summary>
        /// <param name="address">Address of the port that should be returned. port-address-offset will be applied automaticly if not part of the address!</param>
        /// <returns></returns>
        IChannel FindChannel(uint address);

        /// <summary>
        /// Gets the current level of the port, starting with level 0 if this port doesn't have any parents
        /// </summary>
        /// <returns></returns>
        int GetPortLevel();

        /// <summary>
        /// Gets or sets the mode for this port
        /// </summary>
        IOMode Mode { get; set; }
    }

    public delegate void ValueSetEvent(object sender, ValueSetEventArgs args);
}
