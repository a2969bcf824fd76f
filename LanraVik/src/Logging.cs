/*
 * Sends log lines over UDP to a fixed local port through one shared instance. GetInstance creates
 * the instance on the first call and afterwards only updates the static UID. Every datagram
 * carries that UID as a four-byte big-endian prefix ahead of the ASCII text. LogInternal adds the
 * caller's file and line, while LogUser sends the text as it is.
 */
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;

namespace LanraVik
{
    public class Logging
    {
        #region member variables
        private static Logging instance = null;
        private UdpClient udpClient;
        #endregion member variables

        #region constructors and destructors

        public static Logging GetInstance(int uid)
        {
            if (instance == null)
            {
                instance = new Logging(uid);
                return instance;
            }
            else
            {
                UID = uid;
                return instance;
            }

        }

        /// <summary>
        /// Delegates with uid 0, so calling this on an existing instance also resets UID to 0.
        /// </summary>
        public static Logging GetInstance()
        {
            return GetInstance(0);
        }

        protected Logging(int uid)
        {
            udpClient = new UdpClient("127.0.0.1", 16500);
            UID = uid;
        }
        #endregion constructors and destructors

        #region private functions

        /// <summary>
        /// Encoding and send failures are swallowed, so logging never throws to the caller. For
        /// example, UID 258 yields the prefix 00 00 01 02.
        /// </summary>
        private void SendByUDP(string text)
        {
            try
            {
                byte[] tt = System.Text.Encoding.ASCII.GetBytes(text);
                byte[] data = new byte[tt.Length + 4];
                data[0] = (byte)((UID >> 24) & 0xff);
                data[1] = (byte)((UID >> 16) & 0xff);
                data[2] = (byte)((UID >> 8) & 0xff);
                data[3] = (byte)((UID >> 0) & 0xff);
                for (int i = 4; i < data.Length; i++)
                {
                    data[i] = tt[i - 4];
                }

                udpClient.Send(data, data.Length);
            }
            catch
            { };
        }

        private static string ReverseString(string s)
        {
            char[] arr = s.ToCharArray();
            System.Array.Reverse(arr);
            return new string(arr);
        }

        /// <summary>
        /// Walks back from the end to the last slash or backslash, collecting characters in reverse
        /// and flipping them at the end. For example, C:\src\a.cs gives a.cs, and a null path gives
        /// an empty string.
        /// </summary>
        private string DeletePath(string file)
        {
            string sp = "";

            if (file == null)
                return sp;

            for (int i = file.Length - 1; i >= 0; i--)
            {
                if (file[i] == '\\' || file[i] == '/') break;

                sp = sp + file[i];
            }

            return ReverseString(sp);
        }

        public void LogInternal(string text)
        {
            // Frame 1 is the method that called LogInternal, so the reported file and line are the
            // caller's.
            StackFrame sF = new System.Diagnostics.StackFrame(1, true);
            string filename = DeletePath(sF.GetFileName());
            string methode = sF.GetMethod().ToString();
            int iLineOfCode = sF.GetFileLineNumber();

            text = filename + "(" + iLineOfCode + "):" + text + "\n";
            SendByUDP("i" + text);
        }

        public void LogUser(string text)
        {
            SendByUDP("u" + text);
        }

        #endregion private functions

        #region public variables

        public static int UID = 0;

        #endregion public variables
    }

}
