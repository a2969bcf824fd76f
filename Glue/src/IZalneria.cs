namespace WelviRex
{
    /// <summary>
    /// Port addresses are ushort (0 to 65535), while channel addresses are uint.
    /// </summary>
    public interface IZalneria
    {
        // Summary:
        //     Saves all elements of the zalneria tree
        void Save();

        /// <summary>
        /// Adds a new port to the zalneria tree if enabled is set in the zalneria settins
        /// </summary>
        /// <param name="port"></param>
        void Add(IPort port);

        /// <summary>
        /// Removes a port by reference from the zalneria tree
        /// </summary>
        /// <param name="port"></param>
        void Remove(IPort port);

        /// <summary>
        /// Returns a reference to a port in the tree
        /// </summary>
        /// <param name="address">Address of the port that should be returned. port-address-offset will be applied automaticly if not part of the address!</param>
        /// <returns></returns>
        IPort FindPort(ushort address);

        /// <summary>
        /// Closes this zalneria instance
        /// </summary>
        /// <remarks>Use Zalneria.RemoveInstance to close all zalneria sockets</remarks>
        void Shutdown();

        /// <summary>
        /// Default arguments are compiled into each caller, so changing 0 or Int32Signed takes
        /// effect only after callers are rebuilt.
        /// </summary>
        IChannel CreateChannel(string name, uint address = 0);
        IPort CreatePort(string name, ushort address = 0, ZalneriaDatatype type = ZalneriaDatatype.Int32Signed);
    }
}
