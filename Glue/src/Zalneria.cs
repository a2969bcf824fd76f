using System.Collections.Generic;
using System.IO;
using LanraVik;

namespace WelviRex
{
    /// <summary>
    /// Public access to the zalneria implementation for scripts.
    /// </summary>
    public static class Zalneria
    {
        public static IZalneria gInstance;

        public static IPort CreatePort(string name, ushort address = 0, ZalneriaDatatype type = ZalneriaDatatype.Int32Signed)
        {
            return gInstance.CreatePort(name, address, type);
        }

        public static IChannel CreateChannel(string name, uint address = 0)
        {
            return gInstance.CreateChannel(name, address);
        }

        public static void Add(IPort port)
        {
            gInstance.Add(port);
        }

        public static void Save()
        {
            gInstance.Save();
        }
    }

    public class ZalneriaImpl : IZalneria
    {
        private const string LOG_TAG = "Zalneria";
        private const uint UID = 0x1001;

        public static ZalneriaImpl Instance { get; } = new ZalneriaImpl();

        // Kept referenced, the native library calls it for every write from the network.
        private t_writePortApp mWriteCallback;
        private readonly List<Port> mPorts = new List<Port>();

        public bool Running { get; private set; }

        /// <summary>
        /// Starts the protocol with node.xml and connections.xml in the folder Zalneria of the working folder,
        /// and creates the node named by the script.
        /// </summary>
        internal void Initialize(IZalneriaNodeConfiguration configuration)
        {
            ZalneriaWrapper.Initialize(Path.Combine(Directory.GetCurrentDirectory(), "Zalneria") + Path.DirectorySeparatorChar);
            mWriteCallback = OnWrite;
            ZalneriaWrapper.CreateNode(UID, configuration.ZalneriaName, configuration.ZalneriaType, configuration.ZalneriaDescription, mWriteCallback);
            Running = true;
        }

        private void OnWrite(ushort port, uint channelStart, ushort len, System.IntPtr buf)
        {
            var target = (Port)FindPort(port);
            if (target == null)
            {
                Logger.Log(LogLevel.Warning, LOG_TAG, "Got a value for port " + port + ", which does not exist! Ignoring...");
                return;
            }
            target.OnChannelValueChanged(channelStart, len, buf);
        }

        public void Shutdown()
        {
            ZalneriaWrapper.Exit();
            Running = false;
        }

        public void Save()
        {
            ZalneriaWrapper.SaveNode();
        }

        public void Add(IPort port)
        {
            ((Port)port).AddToZalneria();
            mPorts.Add((Port)port);
        }

        public void Remove(IPort port)
        {
            ((Port)port).RemoveFromZalneria();
            mPorts.Remove((Port)port);
        }

        public IPort FindPort(ushort address)
        {
            foreach (var root in mPorts)
            {
                var port = root.FindPort(address);
                if (port != null)
                    return port;
            }
            return null;
        }

        public IChannel CreateChannel(string name, uint address = 0)
        {
            return new Channel(name, address);
        }

        public IPort CreatePort(string name, ushort address = 0, ZalneriaDatatype type = ZalneriaDatatype.Int32Signed)
        {
            return new Port(name, address, type);
        }
    }
}
