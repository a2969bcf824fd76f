/*
 * Declares the delegate signatures used for callbacks. Each is only a type, and the handler bound
 * to it decides what runs. Several pass a raw IntPtr together with a length or an index, so a
 * handler reads the payload through the pointer rather than receiving a managed array.
 */
using System;

namespace LanraVik
{
    public delegate void t_DBRecorderCallback(string json);
    public delegate void t_DBRecorderTimeCallback(long RecTime, long PlayTime);
    public delegate void t_KnxTestConnectionCallback(int val, string address, uint type, int MessageDirection, uint identified);
    public delegate void t_announcementCallback(uint par1, uint par2, byte type);
    public delegate void t_findCallback(uint id, uint ip, byte find);
    public delegate void t_messageCallback(int type, string message);
    public delegate void t_reInitCallback();
    public delegate void t_readCallback(IntPtr buf, uint idx, uint len, byte datatype);
    public delegate void t_resetCallback();
    public delegate void t_serialCallback(string buffer, int type);
    public delegate void t_serialConnectionCallback(ushort port, byte connected);
    public delegate void t_serialObserverCallback(ushort port, IntPtr pMessage, uint len, byte success, byte direction);
    public delegate void t_writePortApp(ushort port, uint channelStart, ushort len, IntPtr buf);
}
