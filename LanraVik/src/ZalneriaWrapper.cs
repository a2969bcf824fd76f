using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;

namespace LanraVik
{
	public class ZalneriaWrapper
	{
	    private static string directoryOfNodeXml;

	    public static string DirectoryOfNodeXml { get => directoryOfNodeXml; private set => directoryOfNodeXml = value; }
        public static ushort DefaultReadIntervall = 50;


        /// <summary>
        /// Starts Zalneria protocol.
        /// </summary>
        /// <param name="folderPath">Path to a folder (no path to file needed!)-> if not exist it will be created. In this folder the files node.xml and connections.xml are stored</param>
        /// <returns>-1 if error occured</returns>
        /// Will not overwrite UID or Name
		public static int Initialize(string folderPath)
		{
			DirectoryOfNodeXml = folderPath; 
			if (!Directory.Exists(folderPath))
				Directory.CreateDirectory(folderPath);
			int res = ZalneriaDll.zalneria_init(Path.Combine(folderPath, "node.xml"), Path.Combine(folderPath, "connections.xml"));
			initialized = res != -1;
			return res;
		}
        /// <summary>
        /// Starts Zalneria protocol.
        /// </summary>
        /// <param name="folderPath">Path to a folder (no path to file needed!)-> if not exist it will be created. In this folder the files node.xml and connections.xml are stored</param>
        /// <returns>-1 if error occured</returns>
        /// Will overwrite UID but not Name
        public static int InitializeAndOverwriteUID(string folderPath)
		{
            DirectoryOfNodeXml = folderPath;
            if (!Directory.Exists(folderPath))
				Directory.CreateDirectory(folderPath);
			int res = ZalneriaDll.zalneria_init_uid(Path.Combine(folderPath, "node.xml"), Path.Combine(folderPath, "connections.xml"));
			initialized = res != -1;
			return res;
		}
        /// <summary>
        /// Starts Zalneria protocol.
        /// </summary>
        /// <param name="folderPath">Path to a folder (no path to file needed!)-> if not exist it will be created. In this folder the files node.xml and connections.xml are stored</param>
        /// <returns>-1 if error occured</returns>
        /// Will overwrite UID and Name
        public static int InitializeAndOverwriteUIDName(string folderPath)
		{
            DirectoryOfNodeXml = folderPath;
            if (!Directory.Exists(folderPath))
				Directory.CreateDirectory(folderPath);
			int res = ZalneriaDll.zalneria_init_uid_name(Path.Combine(folderPath, "node.xml"), Path.Combine(folderPath, "connections.xml"));
			initialized = res != -1;
			return res;
		}
        /// <summary>
        /// Starts Zalneria protocol.
        /// </summary>
        /// <param name="folderPath">Path to a folder (no path to file needed!)-> if not exist it will be created. In this folder the files node.xml and connections.xml are stored</param>
        /// <returns>-1 if error occured</returns>
        /// Will overwrite Name but not UID
        public static int InitializeAndOverwriteName(string folderPath)
		{
            DirectoryOfNodeXml = folderPath;
			if (!Directory.Exists(folderPath))
				Directory.CreateDirectory(folderPath);
			int res = ZalneriaDll.zalneria_init_name(Path.Combine(folderPath, "node.xml"), Path.Combine(folderPath, "connections.xml"));
			initialized = res != -1;
			return res;
		}
        /// <summary>
        /// Clears the svn local protocol.
        /// </summary>
        /// <returns></returns>
        public static int ClearNode()
        {
            return ZalneriaDll.clear_node();
        }

        /// <summary>
        /// Stops the svn local protocol.
        /// </summary>
        /// <returns></returns>
        public static int Exit()
		{
			return ZalneriaDll.zalneria_exit();
		}
        /// <summary>
        /// UID must be greater than 0x100. It is used for sorting the Nodes with in svn.
        /// </summary>
        /// <param name="uniqueId"></param>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="description"></param>
        /// <param name="writeCallback"></param>
        /// <returns></returns>
		public static int CreateNode(uint uniqueId, string name, string type, string description, t_writePortApp writeCallback)
		{
			LocalNode.Create(uniqueId, type);
			return ZalneriaDll.create_node(uniqueId, name, type, description, writeCallback);
		}
        /// <summary>
        /// Adds a port to the svn local protocol.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        /// <param name="description"></param>
        /// <param name="rw"></param>
        /// <param name="datatype"></param>
        /// <param name="parent">Parent corresponds to group. Nodes with the same prot number are grouped together. Parent = 0 corresponds to level 0, non-addressable.</param>
        /// <param name="address">Address corresponds to instance variables. Parent = 0 corresponds to level 0, non-addressable.</param>
        /// <param name="writeInitialVal"></param>
        /// <param name="forwardNetwrite"></param>
        /// <param name="isEvent"></param>
        /// <returns></returns>
		public static int AddPort(string name, string type, string description, ReadWriteInfo rw, ZalneriaDatatype datatype, 
			ushort parent, ushort address, bool writeInitialVal, bool forwardNetwrite, bool isEvent, ushort? fallbackParent = null)
		{
			byte hasInitialVal = 0, netWriteForw = 0, isEvnt = 0;
			if(writeInitialVal) hasInitialVal = 1;
			if(forwardNetwrite) netWriteForw = 1;
			if(isEvent) isEvnt = 1;

            if (fallbackParent?.GetType() == typeof(ushort))
                return ZalneriaDll.add_port_extended_parent(name, type, description,
                    rw.RW, datatype.Datatype, address, (ushort)fallbackParent, parent, hasInitialVal, netWriteForw, isEvnt);

            return ZalneriaDll.add_port(name, type, description, rw.RW, datatype.Datatype,
                address, parent, hasInitialVal, netWriteForw, isEvnt);
		}
        /// <summary>
        /// Removes a port from the svn local protocol.
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
		internal static int RemovePort(ushort addr)
		{
			return ZalneriaDll.remove_port(addr);
		}
        /// <summary>
        /// Adds a channel to the svn local protocol.
        /// </summary>
        /// <param name="addrPort"></param>
        /// <param name="addrChannel"></param>
        /// <param name="name"></param>
        /// <param name="unit"></param>
        /// <param name="minValue"></param>
        /// <param name="maxValue"></param>
        /// <returns></returns>
		internal static int AddChannel(ushort addrPort, uint addrChannel, string name, string unit, int minValue, int maxValue)
		{
			return ZalneriaDll.add_channel(addrPort, addrChannel, name, unit, minValue, maxValue);
		}
        /// <summary>
        /// Adds a channel to the svn local protocol.
        /// </summary>
        /// <param name="addrPort"></param>
        /// <param name="addrChannel"></param>
        /// <param name="name"></param>
        /// <param name="unit"></param>
        /// <param name="minValue"></param>
        /// <param name="maxValue"></param>
        /// <param name="datatype">Overridden datatype of channel</param>
        /// <returns></returns>
		internal static int AddChannelOverwrite(ushort addrPort, uint addrChannel, string name, string unit, int minValue, int maxValue, ZalneriaDatatype datatype)
		{
            return ZalneriaDll.add_channel_overrrideDatatype(addrPort, addrChannel, name, unit, minValue, maxValue, datatype.Datatype);
		}
        /// <summary>
        /// Writes changed values to svn pending buffer.
        /// </summary>
        /// <param name="port">Port id in svn local protocol</param>
        /// <param name="channelStart">Start channel id</param>
        /// <param name="len">Length of the values array divided by the number of bytes each channel contains(4 for int32, float)</param>
        /// <param name="values"></param>
        /// <returns></returns>
		internal static int WriteValuesChanged(ushort port, uint channelStart, uint len, byte[] values)
		{
			if(initialized)
				return ZalneriaDll.writeValuesChanged(port, channelStart, len, values);
			return 0;
		}
        /// <summary>
        /// Writes changed values to svn pending buffer. For strings not specifying null termination explicit. Value is flushed if len characters are written or if string ends earlier with null termination.
        /// </summary>
        /// <param name="port">Port id in svn local protocol</param>
        /// <param name="channelStart">Start channel id</param>
        /// <param name="len">Length of the values array divided by the number of bytes each channel contains(1 for string)</param>
        /// <param name="values"></param>
        /// <returns></returns>
		internal static int WriteValuesChangedWildcardString(ushort port, uint channelStart, uint len, byte[] values)
		{
			if(initialized)
				return ZalneriaDll.writeValuesChanged_WildcardString(port, channelStart, len, values);
			return 0;
		}
        /// <summary>
        /// Search the nodes of discovery has to be called in advance.
        /// </summary>
        /// <returns></returns>
		public static int NrOfRemoteNodes()
		{
			return ZalneriaDll.nr_of_remote_nodes();
		}
        /// <summary>
        /// Sends a discovery message and waits fot the answers.
        /// </summary>
        /// <param name="timeout">Enables waiting until a certain waiting is over.</param>
        /// <returns></returns>
		public static int SearchRemoteNodes(int timeout)
		{
			return ZalneriaDll.search_remote_nodes((uint)timeout);
		}      
        /// <summary>
        /// Sends a Announce new node message.
        /// </summary>
        /// <returns></returns>
		public static int AnnounceNewNode()
		{
			return ZalneriaDll.announceNewNode();
		}
        /// <summary>
        /// Registers a callback to set all ports in an application. Every time a write request arrives the callback gets called.
        /// </summary>
        /// <param name="reInitCallback"></param>
        /// <returns></returns>
		public static int SetReInitCallback(t_reInitCallback  reInitCallback)
		{
			return ZalneriaDll.setReInitCallback(reInitCallback);
		}

		public static int RegisterRestart()
		{
			return ZalneriaDll.register_restart();
		}

		public static int SaveNode()
		{
			return ZalneriaDll.saveNode();
		}

		public static void Crash()
		{
			ZalneriaDll.crash();
		}
        /// <summary>
        /// Registers a callback observing serial messages. Every time one arrives the callback gets called.
        /// </summary>
        /// <param name="serialObserverCallback"></param>
        /// <param name="serialConnectionCallback"></param>
        /// <returns></returns>
        public static int SetSerialObserverCallback(t_serialObserverCallback serialObserverCallback, t_serialConnectionCallback serialConnectionCallback)
		{
			return ZalneriaDll.setSerialObserverCallback(serialObserverCallback, serialConnectionCallback);
		}
        /// <summary>
        /// Gets the value of a channel in the zalneria protocol.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="channel"></param>
        /// <returns></returns>
		public static int GetChannel(ushort port, uint channel)
		{
			return ZalneriaDll.getChannel(port, channel);
		}
		
		public static bool SetResetCallback( t_resetCallback callback )
		{
			return ZalneriaDll.setResetCallback(callback) == 0;
		}

		public static bool SetMessageCallback( t_messageCallback message )
		{
			return ZalneriaDll.setMessageCallback(message) == 0;
		}

		public static int SetAsciiIF_TCPServer( bool startStop, int port )
		{
			return ZalneriaDll.setAsciiIF_TCPServer(Convert.ToUInt32(startStop), port);
		}
		public static int SetAsciiIF_UDPServer( bool startStop, int port )
		{
			return ZalneriaDll.setAsciiIF_UDPServer(Convert.ToUInt32(startStop), port);
		}

		public static bool GetAsciiIF_TCPServerStatus(ref int started, ref int port)
		{
			IntPtr ptrStarted = Marshal.AllocHGlobal(4);
			IntPtr ptrPort = Marshal.AllocHGlobal(4);
			if( ZalneriaDll.getAsciiIF_TCPServerStatus(ptrStarted, ptrPort) == 0) 
			{
				byte[] tmpStart = new byte[4];
				byte[] tmpPort = new byte[4];
				Marshal.Copy(ptrStarted, tmpStart, 0, 4);
				Marshal.Copy(ptrPort, tmpPort, 0, 4);
				started = (int) HelperMethods.ByteArrayToUInt32(tmpStart);
				port = (int) HelperMethods.ByteArrayToUInt32(tmpPort);
				Marshal.FreeHGlobal(ptrStarted);
				Marshal.FreeHGlobal(ptrPort);
				return true;
			}
			Marshal.FreeHGlobal(ptrStarted);
			Marshal.FreeHGlobal(ptrPort);
			return false;
		}

        /// <summary>
        /// Sends the content of a file on a http get request.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="url"></param>
        /// <param name="type"></param>
        /// <returns></returns>
		public static bool AddBackupFile(string path, string url, string type)
		{
			return ZalneriaDll.addBackupFile(path, url , type) == 0;
		}


		public static bool GetAsciiIF_UDPServerStatus(ref int started, ref int port)
		{
			IntPtr ptrStarted = Marshal.AllocHGlobal(4);
			IntPtr ptrPort = Marshal.AllocHGlobal(4);
			if( ZalneriaDll.getAsciiIF_UDPServerStatus(ptrStarted, ptrPort) == 0) 
			{
				byte[] tmpStart = new byte[4];
				byte[] tmpPort = new byte[4];
				Marshal.Copy(ptrStarted, tmpStart, 0, 4);
				Marshal.Copy(ptrPort, tmpPort, 0, 4);
				started = (int) HelperMethods.ByteArrayToUInt32(tmpStart);
				port = (int) HelperMethods.ByteArrayToUInt32(tmpPort);
				Marshal.FreeHGlobal(ptrStarted);
				Marshal.FreeHGlobal(ptrPort);
				return true;
			}
			Marshal.FreeHGlobal(ptrStarted);
			Marshal.FreeHGlobal(ptrPort);
			return false;
		}
		public static uint GetUid()
		{
			return ZalneriaDll.getUid();
		}
		public static ushort GetTcpPort()
		{
			return ZalneriaDll.getTcpPort();
		}
        /// <summary>
        /// Sends findip_ports message to all modules in the network.
        /// </summary>
        /// <param name="timeout">Time waiting in milliseconds.</param>
        /// <param name="bufferSize">Default value is 3000 to be overidden if string should be longer.</param>
        /// <returns></returns>
		public static byte[] SearchForIpPorts(int timeout, int bufferSize = 3000)
		{
            if (bufferSize <= 10)
                bufferSize = 11; // at least 11 to get correct buffer in negative result
            IntPtr ptrBuffer = Marshal.AllocHGlobal(bufferSize);
			IntPtr ptrOutLength = Marshal.AllocHGlobal(4);
			int res = ZalneriaDll.search_for_ip_ports(timeout, ptrBuffer, bufferSize, ptrOutLength);

		    if (res < -10) // buffersize negtive and not enough -> reallocate
		    {
                Marshal.FreeHGlobal(ptrBuffer);
                Marshal.FreeHGlobal(ptrOutLength);
                return SearchForIpPorts(timeout, res * -1); // try again with larger buffersize
            }
		    if (res < 0)
		    {
                Marshal.FreeHGlobal(ptrBuffer);
                Marshal.FreeHGlobal(ptrOutLength);
                return null;
            }
		    int[] outlen = new int[1];
			Marshal.Copy(ptrOutLength, outlen, 0, 1);
			byte[] output = new byte[outlen[0]];
			Marshal.Copy(ptrBuffer, output, 0, outlen[0]);
			Marshal.FreeHGlobal(ptrBuffer);
			Marshal.FreeHGlobal(ptrOutLength);
			return output;
		}

        /// <summary>
        /// Sets a limit how often a certain external function may be called from the interface
        /// </summary>
        /// <param name="name">Function name from node.xml</param>
        /// <param name="limit">Limit in 1/s</param>
        /// <returns>True if successful (function exists)</returns>
        public static bool SetFunctionLimit(string name, uint limit)
        {
            return ZalneriaDll.setFunctionLimit(name, limit) == 0;
        }

        private static bool initialized = false;
	}
}
