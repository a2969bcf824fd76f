/*
 * Distributes log messages to UDP destinations and, optionally, to rotating CSV files through one
 * shared instance. LogUser, LogInternal and LogService build a text line in log(), which sends it,
 * prefixed with an ID, to every endpoint in the destination list. When saving is on, log() also
 * queues a tilde-separated record through pushMessage. A background thread woken by an
 * AutoResetEvent drains that queue into saveLogging, which rotates the files and appends
 * semicolon-separated lines. pushMessage also carries control messages that replace destinations
 * and toggle the flags, and handleMessageThread starts or stops the thread when those flags
 * change.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace LanraVik
{
    public class LoggingConnector
    {
        #region member variables

        string path = "";
        string filter = "";
        public String IP;                //IP bzw. Interface was in der Software eingestellt ist

        ushort mPort = 0;

        /// <summary>
        /// Stays null if construction fails in udpInit, and in that case log() does nothing.
        /// </summary>
        UdpClient client;                 //UDP Verbindung zum Declanten

        EndPoint Remote;                 //IP

        public uint UID;                 //eindeutige ID

        bool mInternalLogging = false;
        System.Threading.Thread th;

        bool mSaveLogging = false;
        bool mEnableLogging = false;

        /// <summary>
        /// Destination endpoints; they are read and replaced only under lockIPendpoints.
        /// </summary>
        List<IPEndPoint> ipep = new List<IPEndPoint>();

        string mFilename = null;

        bool mStopMessageThread = false;
        /// <summary>
        /// FIFO of records waiting to be written to file, guarded by lockStack. pushMessage adds to
        /// it and the message thread drains it.
        /// </summary>
        Queue<AppMessage> mWriteMessageStack = new Queue<AppMessage>();
        Object lockStack = new Object();
        Object lockIPendpoints = new Object();
        /// <summary>
        /// Signalled after each enqueue and on shutdown. Several signals before the thread wakes
        /// merge into one, which loses nothing because each wake drains the whole queue.
        /// </summary>
        AutoResetEvent mMessageStackEvent = new AutoResetEvent(false);
        Thread mMessageThread = null;
        /// <summary>
        /// NrOfLogFiles bounds the numbered backup files, NrOfLogLines is the line count that
        /// triggers rotation, and LogLinesWritten counts lines toward it.
        /// </summary>
        public int NrOfLogFiles = 20;
        public int NrOfLogLines = 50000;
        public int LogLinesWritten = 0;        

        private static LoggingConnector instance = null;
        #endregion member variables

        /// <summary>
        /// One queued log record or control command. Message holds the record text or the control
        /// argument, and Time is overwritten when a log record is pushed.
        /// </summary>
        public class AppMessage
        {
            public AppMessageType Type { get; set; }
            public string Message { get; set; }
            public DateTime Time { get; set; }
        };

        #region constructors and destructors

        private LoggingConnector(ushort port, string ip, uint uid, string filename)
        {
            mPort = port;
            IP = ip;
            UID = uid;
            mFilename = filename;

            // Funktion UDP Initialisieren

            udpInit();

        }

        ~LoggingConnector()
        {
        }

        /// <summary>
        /// Only the first call constructs the instance; later calls return it and ignore their
        /// arguments. The parameterless overload returns null until then.
        /// </summary>
        public static LoggingConnector GetInstance(ushort port, string ip, uint uid, string filename)
        {
            if (instance == null)
                instance = new LoggingConnector(port, ip, uid, filename);

            return instance;
        }

        public static LoggingConnector GetInstance()
        {
            return instance;
        }
        #endregion constructors and destructors

        #region public functions

        /// <summary>
        /// Runs on the background thread and relies on the instance already existing. The stop flag
        /// is checked after each wake and before draining, so a stop request ends the thread
        /// without writing what is still queued, and handleMessageThread then clears that queue.
        /// The lock is held while files are written, so pushMessage blocks for that time.
        /// </summary>
        public static void messageStackThread()
        {
            LoggingConnector logger = GetInstance();
            while (true)
            {
                logger.mMessageStackEvent.WaitOne();
                if (logger.mStopMessageThread)
                    return;
                lock (logger.lockStack)
                {
                    while (logger.mWriteMessageStack.Count > 0)
                    {
                        AppMessage msg = logger.mWriteMessageStack.Dequeue();
                        logger.saveLogging(msg);
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on Type: log records go to the file queue, the other types change
        /// destinations or flags, and eLogLevel is accepted but does nothing. Null messages are
        /// ignored.
        /// </summary>
        public void pushMessage(AppMessage msg)
        {
            if (msg == null)
                return;
            switch(msg.Type)
            {
                case AppMessageType.eLogMessage:
                    {
                        lock (lockStack)
                        {
                            // attention: save time when message is corrently 
                            msg.Time = DateTime.Now;
                            // Records are dropped, not buffered, unless both logging and file
                            // saving are enabled.
                            if (mEnableLogging && mSaveLogging)
                            {
                                mWriteMessageStack.Enqueue(msg);
                                mMessageStackEvent.Set();
                            }
                        }
                        break;
                    }
                case AppMessageType.eLogIPs:
                    {
                        setLogDestinations(msg.Message);
                        break;
                    }
                case AppMessageType.eLogFile:
                    {
                        // Only the exact strings "true" and "false" change the flag, and any other
                        // text leaves it as it was. The same holds for the two cases below.
                        if (msg.Message == "true")
                            EnableSaveLogging = true;
                        if (msg.Message == "false")
                            EnableSaveLogging = false;
                        break;
                    }
                case AppMessageType.eLogLevel:
                    {
                        break;
                    }
                case AppMessageType.eLogInternal:
                    {
                        if (msg.Message == "true")
                            EnableInternalLogging = true;
                        if (msg.Message == "false")
                            EnableInternalLogging = false;
                        break;
                    }
                case AppMessageType.eLogEnabled:
                    {
                        if (msg.Message == "true")
                            EnableLogging = true;
                        if (msg.Message == "false")
                            EnableLogging = false;
                        break;
                    }
            }
        }
        /**
         * Enable Logging of internal AppDbg messages to file.
         */
        public bool EnableInternalLogging
        {
            get { return mInternalLogging; }
            set { mInternalLogging = value; }
        }
        /// <summary>
        /// Turning saving on first recounts the lines already in the current CSV, so rotation
        /// continues from the file's real length instead of from zero.
        /// </summary>
        public bool EnableSaveLogging
        {
            set
            {
                if (value)
                    LogLinesWritten = GetNrOfLogLines();
                mSaveLogging = value;
                handleMessageThread();
            }
            get
            {
                return mSaveLogging;
            }
        }
        public bool EnableLogging
        {
            set
            {
                mEnableLogging = value;
                handleMessageThread();
            }
            get
            {
                return mEnableLogging;
            }
        }
        /// <summary>
        /// Starts the writer thread when both flags are on and none is running. Stops it when
        /// either flag is off and one is running.
        /// </summary>
        private void handleMessageThread()
        {
            if (mSaveLogging && mEnableLogging && mMessageThread == null)
            {
                try
                {
                    mStopMessageThread = false;
                    mMessageThread = new Thread(messageStackThread);
                    mMessageThread.Start();
                }
                catch { }
            }
            if (mMessageThread != null && (!mSaveLogging || !mEnableLogging)) 
            {

                // The stop flag is set before the event is signalled because the thread tests it
                // right after waking.
                mStopMessageThread = true;
                mMessageStackEvent.Set();
                try
                {
                    // Join returns after at most two seconds whether or not the thread has ended,
                    // and any records still queued are then discarded below.
                    mMessageThread.Join(2000);
                }
                catch 
                { mMessageThread.Abort(); }

                mMessageThread = null;
                lock (lockStack)
                {
                    mWriteMessageStack.Clear();

                }
            }
        }

        public void Terminate()
        {
        }

        public string Filter
        {
            set { filter = value; }
        }
        #endregion public functions


        #region log / message destinations

        /// <summary>
        /// Uses the local node's unique ID, or 0 when there is no local node, and an empty IP. Like
        /// the other two entry points, it does nothing while logging is disabled.
        /// </summary>
        public void LogService(string text, bool intern, string group)
        {
            if(!EnableLogging)
                return;
            uint uid = 0;
            LocalNode localNode = LocalNode.GetInstance();
            if (localNode != null)
                uid = localNode.UniqueID;
            log(text, uid, "", intern, group);
        }

        public void LogInternal(string text, string group)
        {
            if (!EnableLogging)
                return;
            // Frame 1 is the caller of LogInternal, so the message is prefixed with that caller's
            // file name and line, as in "a.cs(42):text".
            StackFrame sF = new StackFrame(1, true);
            string filename = deletePath(sF.GetFileName());
            string methode = sF.GetMethod().ToString();
            int iLineOfCode = sF.GetFileLineNumber();
            // build message
            text = filename + "(" + iLineOfCode + "):" + text;
            log(text, UID, IP, true,group);

        }

        public void LogUser(string text, string group)
        {
            if (!EnableLogging)
                return;
            log(text, UID, IP, false, group);
        }

        /// <summary>
        /// Besides counting, this resolves mFilename the first time by appending logLocal directly
        /// to DirectoryOfNodeXml, so that directory string has to end in a separator. It returns 0
        /// when there is no directory or no file. An exception while reading returns the lines
        /// counted so far.
        /// </summary>
        private int GetNrOfLogLines()
        {
            if (null == mFilename)
            {
                if (null != ZalneriaWrapper.DirectoryOfNodeXml)
                    mFilename = ZalneriaWrapper.DirectoryOfNodeXml + @"logLocal";
                else
                    return 0;
            }

            int riga = 0;
            try
            {
                if (!System.IO.File.Exists(mFilename + ".csv"))
                    return 0;

                using (System.IO.StreamReader standardInput = new System.IO.StreamReader(mFilename + ".csv"))
                {
                    string lineaFile;
                    while ((lineaFile = standardInput.ReadLine()) != null)
                    { riga++; }
                }
            }
            catch
            {
            }
            return riga;
        }

        #endregion log / message destinations


        #region Queued logging private functions

        #region log / message destinations

        // IP list with space as seperator
        // replaces old ip addresses
        private void setLogDestinations(string ipsStr)
        {
            if (null == ipsStr)
                return;

            // first empty logging list
            string[] ips = ipsStr.Split(' ');

            // The list is cleared even when no token parses, so an empty string removes all
            // destinations, while null leaves them unchanged. Tokens are split on single spaces.
            // Empty tokens from repeated spaces and any text that is not an IP address are
            // skipped, and every accepted address uses port 16500.
            lock (lockIPendpoints)
            {
                ipep.Clear();
                // then refill logging list
                foreach (string ip in ips)
                {
                    IPAddress ipaddr;
                    if (IPAddress.TryParse(ip, out ipaddr))
                    {
                        try
                        {
                            ipep.Add(new IPEndPoint(ipaddr, 16500));
                        }
                        catch { }
                    }
                }
            }
        }

        #endregion log / message destinations


        #region network handling

        // UDP Client initialisieren
        private void udpInit()
        {
            // The client is created unbound and names each endpoint when sending; if creation
            // fails, client stays null.
            try
            {
                //Client erstellen
                client = new UdpClient();
            }
            catch
            { }
        }

        #endregion network handling

        #region logging

        /// <summary>
        /// Builds the UDP line from the origin letter, "*1 v ", the node's logging type character,
        /// the group and the text. User text "hi" in group G with no local node therefore becomes
        /// "u*1 v ? G hi". The four ID bytes come from BitConverter and so follow host byte order.
        /// </summary>
        private void log(string text, uint uid, string ip, bool intern, string group)
        {
            if (client != null)
            {
                byte[] UIDbyte = System.BitConverter.GetBytes(uid);
                StringBuilder sb = new StringBuilder();
                if (intern == false)
                    sb.Append("u");
                else
                    sb.Append("i");

                sb.Append("*1 v ");
                LocalNode localNode = LocalNode.GetInstance();
                sb.Append(localNode != null ? localNode.getLoggingTypeChar() : '?');
                sb.Append(" ");
                sb.Append(group);
                sb.Append(" ");
                sb.Append(text);

                // The file record is prefixed with the length of what follows and a tilde:
                // "u~v~G~hi" is 8 characters long, giving "8~u~v~G~hi".
                if (mSaveLogging)
                {
                    StringBuilder csvbyte = new StringBuilder();
                    if (intern == false)
                        csvbyte.Append("u");
                    else
                        csvbyte.Append("i");
                    csvbyte.Append("~v~");
                    csvbyte.Append(group);
                    csvbyte.Append("~");
                    csvbyte.Append(text);
                    StringBuilder csv = new StringBuilder();
                    csv.Append(csvbyte.Length);
                    csv.Append("~");
                    csv.Append(csvbyte);

                    pushMessage(new AppMessage() { Type = AppMessageType.eLogMessage, Message = csv.ToString() });
                }

                byte[] data = System.Text.Encoding.ASCII.GetBytes(sb.ToString());

                int len = UIDbyte.Length;
                // Resizing the ID buffer and copying the text behind it yields one datagram of 4
                // plus the text's byte count.
                System.Array.Resize<byte>(ref UIDbyte, len + data.Length);
                System.Array.Copy(data, 0, UIDbyte, len, data.Length);
                // Send text to all logging destinations
                lock (lockIPendpoints)
                {
                    foreach (IPEndPoint ipep in this.ipep)
                    {
                        // Failures are caught per endpoint, so one unreachable destination does
                        // not stop delivery to the rest.
                        try
                        {
                            client.Send(UIDbyte, UIDbyte.Length, ipep);//send to runtime with UDP Protokoll
                        }
                        catch (Exception)
                        {
                            // possibly connection lost
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops records with no text or with fewer than five tilde fields. If no file name is
        /// known yet, resolving it also resets the line counter, and if there is still no name the
        /// record is dropped.
        /// </summary>
        private void saveLogging(AppMessage logMessage)
        {
            if (logMessage == null || null == logMessage.Message)
                return;
            if (null == mFilename)
            {
                LogLinesWritten = GetNrOfLogLines();
                if (null == mFilename)
                    return;
            }
            String[] tok = logMessage.Message.Split('~');
            if (tok.Length < 5)
                return;
            try
            {
                lock (this)
                {
                    // Rotation copies numbered files upward, from NrOfLogFiles-1 down to 1, so
                    // each file is copied before it is overwritten. With 20 files and base name L,
                    // L19.csv goes to L20.csv first and L1.csv to L2.csv last. The base file then
                    // becomes L1.csv and is deleted.
                    if (LogLinesWritten >= NrOfLogLines)
                    {
                        for (int i = NrOfLogFiles - 1; i > 0; i--)
                            if (System.IO.File.Exists(mFilename + i.ToString() + ".csv"))
                                System.IO.File.Copy(mFilename + i.ToString() + ".csv", mFilename + (i + 1).ToString() + ".csv", true);

                        if (System.IO.File.Exists(mFilename + ".csv"))
                            System.IO.File.Copy(mFilename + ".csv", mFilename + '1' + ".csv", true);

                        try
                        {
                            System.IO.File.Delete(mFilename + ".csv");
                        }
                        catch { };

                        LogLinesWritten = 0;
                    }
                    else
                    {
                        LogLinesWritten++;
                    }
                    string text = "";

                    // Field 0 is the length prefix and is not written out; the CSV timestamp comes
                    // from the message's Time instead.
                    string time = tok[0];
                    string origin = tok[1];
                    if (origin == "i")
                        origin = "internal";
                    if (origin == "u")
                        origin = "user";
                    string level = tok[2];
                    switch (level)
                    {
                        case "f": level = "Fatal"; break;
                        case "e": level = "Error"; break;
                        case "w": level = "Warning"; break;
                        case "v": level = "Event"; break;
                        case "s": level = "Support"; break;
                        case "o": level = "Off"; break;
                        default: level = "Undefined"; break;
                    }
                    string group = tok[3];
                    StringBuilder textOut = new StringBuilder();
                    // Fields from index 4 on are joined again with tildes, so tildes in the text
                    // survive, whereas a tilde inside the group shifts every later field.
                    for (int i = 4; i < tok.Length; i++)
                    {
                        textOut.Append(tok[i]);
                        if (i != tok.Length - 1)
                            textOut.Append("~");
                    }
                    string textOut2 = textOut.ToString();
                    {
                        string t = textOut2;
                        // Backslashes are doubled before line breaks are escaped, so a literal
                        // backslash followed by n stays distinguishable from an escaped newline.
                        t = t.Replace("\\", "\\\\");
                        t = t.Replace("\n", "\\n");
                        t = t.Replace("\r", "\\r");
                        textOut2 = t;
                    }

                    // Writes one line of time, origin, level, group and text separated by
                    // semicolons. Append mode creates the file if it does not exist, and write
                    // failures are ignored.
                    text = (logMessage.Time.ToString()) + ";" + origin + ";" + level + ";" + group + ";" + textOut2 + "\n";
                    try
                    {
                        using (FileStream fs = new FileStream(mFilename + ".csv", FileMode.Append))
                        {
                            byte[] tt = System.Text.Encoding.ASCII.GetBytes(text);
                            fs.Write(tt, 0, tt.Length);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch { };
        }
        #endregion logging


        #endregion Queued logging private functions


        #region legacy private functions

        /// <summary>
        /// Keeps only the text after the last slash or backslash, the same way DeletePath does in
        /// Logging.
        /// </summary>
        private string deletePath(string file)
        {
            string sp = "";

            if (file == null)
                return sp;

            for (int i = file.Length - 1; i >= 0; i--)
            {
                if (file[i] == '\\' || file[i] == '/') break;

                sp = sp + file[i];
            }

            return reverseString(sp);
        }

        #endregion legacy private functions


        #region legacy interface

        /// <summary>
        /// Funktion deprecated; entspricht Leerfunktion; bleibt aufgrund von 
        /// Kompatibilität vorhanden
        /// </summary>
        public static void LogWrite(string value, string name)
        {

        }

        /// <summary>
        /// Reverse String d.h. meistens den vorderen Teil des Files abschneiden
        /// </summary>
        private static string reverseString(string s)
        {
            char[] arr = s.ToCharArray();
            System.Array.Reverse(arr);
            return new string(arr);
        }
        #endregion legacy interface
    }
}
