/*
 * Declares the native zalneria_protocol entry points through P/Invoke: initialisation from node
 * and connection files, building the local node from ports and channels, remote node discovery and
 * enumeration, pushing changed values, callback registration and the ASCII-interface servers.
 * ZalneriaWrapper calls these and turns its bools and ZalneriaDatatype objects into the byte and
 * ushort arguments declared here. It treats -1 from an init call as failure, and 0 from several
 * other calls as success.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LanraVik
{
    public class ZalneriaDll
    {
        [DllImport("zalneria_protocol")]
        public static extern int zalneria_init(string nodeFilename, string connectionsFilename);

        [DllImport("zalneria_protocol")]
        public static extern int zalneria_init_uid(string nodeFilename, string connectionsFilename);

        [DllImport("zalneria_protocol")]
        public static extern int zalneria_init_uid_name(string nodeFilename, string connectionsFilename);

        [DllImport("zalneria_protocol")]
        public static extern int zalneria_init_name(string nodeFilename, string connectionsFilename);

        /// <summary>
        /// The delegate is marshalled as a function pointer that the runtime keeps alive only for
        /// the call itself, so the caller must hold a reference for as long as native code may
        /// invoke it; the same holds for every callback setter below.
        /// </summary>
        [DllImport("zalneria_protocol")]
        public static extern int create_node(uint uid, string name, string type, string description, t_writePortApp writeCallback);

        [DllImport("zalneria_protocol")]
        public static extern int clear_node();

        [DllImport("zalneria_protocol")]
        public static extern int setWriteCallback(t_writePortApp writeCallback);

        /// <summary>
        /// The flags rw, writeInitialVal, forwardNetwrite and isEvent are 0/1 bytes, and datatype
        /// is the packed ZalneriaDatatype byte widened to ushort.
        /// </summary>
        [DllImport("zalneria_protocol")]
        public static extern int add_port(string name, string type, string description, byte rw, ushort datatype, ushort address, ushort parent, byte writeInitialVal, byte forwardNetwrite, byte isEvent);

        /// <summary>
        /// The wrapper passes its fallbackParent in the parent slot and its regular parent as
        /// extendedParent.
        /// </summary>
        [DllImport("zalneria_protocol")]
        public static extern int add_port_extended_parent(string name, string type, string description, byte rw, ushort datatype, ushort address,
            ushort parent, ushort extendedParent, byte writeInitialVal, byte forwardNetwrite, byte isEvent);

        [DllImport("zalneria_protocol")]
        public static extern int remove_port(ushort addr);

        [DllImport("zalneria_protocol")]
        public static extern int add_channel(ushort addrPort, uint addressChannel, string name, string unit, int minValue, int maxValue);

        [DllImport("zalneria_protocol")]
        public static extern int remove_channel(ushort addrPort, uint addrChannel, byte removeConnections);

        [DllImport("zalneria_protocol")]
        public static extern int add_channel_overrrideDatatype(ushort addrPort, uint addressChannel, string name, string unit, 
            int minValue, int maxValue, ushort datatype);

        [DllImport("zalneria_protocol")]
        public static extern int search_remote_nodes(uint timeout);

        [DllImport("zalneria_protocol")]
        public static extern int nr_of_remote_nodes();

        /// <summary>
        /// Native code fills each StringBuilder, so its capacity must fit the text; each IntPtr
        /// must point to caller-allocated unmanaged memory that receives one value.
        /// </summary>
        [DllImport("zalneria_protocol")]
        public static extern int get_remote_node(int idxNode, StringBuilder name, StringBuilder type, StringBuilder description, IntPtr id, IntPtr ip, IntPtr tcpport, IntPtr version, IntPtr nrOfPorts);

        [DllImport("zalneria_protocol")]
        public static extern void get_remote_port(int idxNode, int idxPort, StringBuilder name, StringBuilder type, StringBuilder description, IntPtr address, IntPtr parent, IntPtr nrOfChannels, IntPtr dt, IntPtr rw);

        [DllImport("zalneria_protocol")]
        public static extern int get_remote_channel(int idxNode, uint idxPort, uint idxChannel, StringBuilder name, StringBuilder unit, IntPtr minValue, IntPtr maxValue, 
            IntPtr address, IntPtr rw, IntPtr isString);
        
        /// <summary>
        /// len counts channels, not bytes: three int32 channels need a 12-byte values array.
        /// </summary>
        [DllImport("zalneria_protocol")]
        public static extern int writeValuesChanged(ushort port, uint channelStart, uint len, byte[] values);

        [DllImport("zalneria_protocol")]
        public static extern int writeValuesChanged_WildcardString(ushort port, uint channelStart, uint len, byte[] values);

        [DllImport("zalneria_protocol")]
        public static extern int zalneria_exit();

        [DllImport("zalneria_protocol")]
        public static extern int announceNewNode();

        [DllImport("zalneria_protocol")]
        public static extern int setReInitCallback(t_reInitCallback reInitCallback);

        [DllImport("zalneria_protocol")]
        public static extern int register_restart();

        [DllImport("zalneria_protocol")]
        public static extern int saveNode();

        [DllImport("zalneria_protocol")]
        public static extern int setSerialObserverCallback(t_serialObserverCallback serialObserverCallback, t_serialConnectionCallback serialConnectionCallback);

        [DllImport("zalneria_protocol")]
        public static extern int getChannel(ushort port, uint channel);

        [DllImport("zalneria_protocol")]
        public static extern int setResetCallback(t_resetCallback resetCallback);

        [DllImport("zalneria_protocol")]
        public static extern int setMessageCallback( t_messageCallback message );

        [DllImport("zalneria_protocol")]
        public static extern void crash();

        [DllImport("zalneria_protocol")]
        public static extern int setAsciiIF_TCPServer( uint startStop, int port );
        [DllImport("zalneria_protocol")]
        public static extern int setAsciiIF_UDPServer( uint startStop, int port );

        /// <summary>
        /// Both pointers receive 4-byte values; the wrapper copies them out and frees them whether
        /// or not the call returns 0.
        /// </summary>
        [DllImport("zalneria_protocol")]
        public static extern int getAsciiIF_TCPServerStatus( IntPtr started, IntPtr port );
        [DllImport("zalneria_protocol")]
        public static extern int getAsciiIF_UDPServerStatus( IntPtr started, IntPtr port );

        [DllImport("zalneria_protocol")]
        public static extern int addBackupFile(string path, string url, string type);

        [DllImport("zalneria_protocol")]
        public static extern UInt32 getUid();

        [DllImport("zalneria_protocol")]
        public static extern UInt16 getTcpPort();

        /// <summary>
        /// sb receives up to buf_Len bytes and result the written length; a return below -10 is the
        /// negated buffer size needed, which the wrapper uses to retry, and any other negative
        /// value means failure.
        /// </summary>
        [DllImport("zalneria_protocol")]
        public static extern int search_for_ip_ports(int timeout, IntPtr sb, int buf_Len, IntPtr result);

        [DllImport("zalneria_protocol")]
        public static extern int setFunctionLimit(string name, uint limit);
    }
}
