/*
 * Serves a text command protocol and four binary data streams for 16 sensor slots read through
 * m_ws. The constructor builds per-sensor filters and starts five background listener threads;
 * each command connection then gets its own ServerConnection thread and an SdkConfigParams entry
 * in configs, and ProcessCommandMessage answers one text line at a time. A START from the master
 * connection spawns ServerDataProvider, which reads frames, parses them into per-channel sample
 * lists, optionally upsamples them and runs orientation filters, scales them to floats in the byte
 * order the client chose, and writes them to every client on the data ports. The listener threads
 * and the data thread share the data client lists under clients_syncroot, and STOP or QUIT move
 * RunStatus out of RUNNING and then Join the data thread.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using DF.Trigno;
using System.Diagnostics;
using NationalInstruments.Analysis.Dsp.Filters;
using System.Collections;
using DataFlowStuff;
using Base;
using OrientationFilter;



namespace SensorBaseControl
{

    /// <summary>
    /// One instance serves one m_ws; every sensor-indexed array here holds 16 entries, indexed 0 to
    /// 15 as the sensor number on the wire minus one.
    /// </summary>
    public class TrignoSdkServer
    {
        #region private members

        /// <summary>
        /// Single commands are split on LINE_TERMINATOR, while a whole request block ends with
        /// COMMAND_TERMINATOR, an empty line; every reply, and the greeting, is closed with
        /// COMMAND_TERMINATOR too.
        /// </summary>
        private const string LINE_TERMINATOR = "\r\n";
        private const string COMMAND_TERMINATOR = "\r\n\r\n";

        // SDK Command response strings
        private const string COMMAND_ACK = "OK";
        /// <summary>
        /// COMMAND_NAK marks unrecognised commands and most malformed arguments, COMMAND_ERR mostly
        /// marks well-formed commands refused in the current state, and PRIVILEGE_ERR is returned
        /// by UPSAMPLE, START, STOP and QUIT when the connection is not master; ENDIAN and TRIGGER
        /// answer a non-master with COMMAND_ERR instead.
        /// </summary>
        private const string COMMAND_NAK = "INVALID COMMAND";
        private const string COMMAND_ERR = "CANNOT COMPLETE";
        private const string PRIVILEGE_ERR = "CONNECTION NOT MASTER";

        /// <summary>
        /// ServerConnection appends every request and its reply to a log file in this per-user temp
        /// folder, opening and closing the file once per command.
        /// </summary>
        private string userTmpPath = Path.GetTempPath();

        //Storing State information
        public string version;

        //Channel Count for EMG and ACC
        private const int CHANNEL_COUNT = 64;
        /// <summary>
        /// 64 is 16 sensors times 4 channels (the high-rate channel at 4*i and three low-rate
        /// channels after it), 160 is 16 times the 10 IMU channels at 10*i to 10*i+9, and 80 is 16
        /// times the 5 orientation outputs at 5*i to 5*i+4.
        /// </summary>
        private const int CHANNEL_COUNT_IMU = 160;
        private const int CHANNEL_COUNT_FILT = 80;

        //Reference to base
        private WS m_ws;
        /// <summary>
        /// Set by Disconnect and cleared by Reconnect; while it is set every ServerConnection loop
        /// exits and Server stops accepting pending command connections, but the four data
        /// listeners do not read it and keep accepting.
        /// </summary>
        private bool globalDisconnect = false;

        //Upsample EMG Filter
        private IirFilterBase[] filterUpsample = new ButterworthLowpassFilter[16];
        /// <summary>
        /// One filter state per sensor keeps each sensor's upsampled stream filtered continuously
        /// across reads; filterUpsample serves the 4*i channels and filterUpsampleImu the 10*i IMU
        /// channel.
        /// </summary>
        private IirFilterBase[] filterUpsampleImu = new ButterworthLowpassFilter[16];

        //Orientation Filter Variables
        private readonly ImFilterBase[] mOrientationFilters = new ImFilterBase[16];
        /// <summary>
        /// The orientation objects are created at each START with orientation enabled and stay null
        /// before that, which is why the ZERO and RESET commands reach them through the ?.
        /// operator.
        /// </summary>
        private readonly CoordinateConversion[] mCoordinateSys = new CoordinateConversion[16];

        //Filters for Orientation Filter
        private MathNet.SignalProcessing.Filter.OnlineFilter[] lowpassImX = new MathNet.SignalProcessing.Filter.OnlineFilter[16];
        private MathNet.SignalProcessing.Filter.OnlineFilter[] lowpassImY = new MathNet.SignalProcessing.Filter.OnlineFilter[16];
        private MathNet.SignalProcessing.Filter.OnlineFilter[] lowpassImZ = new MathNet.SignalProcessing.Filter.OnlineFilter[16];
        private MathNet.SignalProcessing.Filter.OnlineFilter[] lowpassImQ = new MathNet.SignalProcessing.Filter.OnlineFilter[16];

        //Outputs of calibration
        public List<double>[] AxCal;
        public List<double>[] AyCal;
        public List<double>[] AzCal;
        public List<double>[] GxCal;
        public List<double>[] GyCal;
        public List<double>[] GzCal;
        public List<double>[] MxCal;
        public List<double>[] MyCal;
        public List<double>[] MzCal;

        // Log file for erors.
        private StreamWriter logFile;
        
        //Flag to determine which is faster
        private bool m_bSSESupport;

        //List of supported configurations
        public List<SdkConfigParams> configs = new List<SdkConfigParams>();

        //Network connections
        private List<TcpClient> clients_emg = new List<TcpClient>();
        /// <summary>
        /// Each list holds the sockets accepted on one data port; the listener threads add to them
        /// and ServerDataProvider writes to them and removes dead ones, both while holding
        /// clients_syncroot.
        /// </summary>
        private List<TcpClient> clients_acc = new List<TcpClient>();
        private List<TcpClient> clients_ImuEmg = new List<TcpClient>();
        private List<TcpClient> clients_ImuAux = new List<TcpClient>();
        private List<TcpClient> clients_command = new List<TcpClient>();
        /// <summary>
        /// Collects the per-connection threads that Server starts; Disconnect clears the list, and
        /// each thread ends on its own once its socket is closed or globalDisconnect is seen.
        /// </summary>
        private List<Thread> serverConnections = new List<Thread>();
        private object clients_syncroot = new object();

        //Global upsampling boolean.  If true, all connections off this
        //instance of TrignoSdkServer will upsample.
        private bool upsampling = true;

        //Moving Average for Quaternions
        private RollingAverage[] mOutputX = new RollingAverage[16];
        /// <summary>
        /// Five-sample rolling averages, one per quaternion component and sensor, rebuilt at START;
        /// mOutputX averages the filter's W, mOutputY its X, mOutputZ its Y and mOutputQ its Z.
        /// </summary>
        private RollingAverage[] mOutputY = new RollingAverage[16];
        private RollingAverage[] mOutputZ = new RollingAverage[16];
        private RollingAverage[] mOutputQ = new RollingAverage[16];

        #endregion

        #region public members

        /// <summary>
        /// Tells SaveRawCsv whether this instance has already written the CSV header row; it is set
        /// after the first header and not cleared anywhere in this class.
        /// </summary>
        public bool selected = false;

        #endregion

        #region public methods

        /// <summary>
        /// All filters are built before any thread starts; the five threads are background threads,
        /// so they do not keep the process alive after the main thread ends.
        /// </summary>
        public TrignoSdkServer(WS ws)
        {
            // Upsampling filters
            for (int i = 0; i < 16; i++)
            {

                // Fourth-order Butterworth lowpass at a 2000 Hz sampling rate with a 950 Hz
                // cutoff, matching the 2000 Hz stream that the data loop announces when it
                // upsamples the 1925.93 Hz channel of each sensor.
                filterUpsample[i] = new NationalInstruments.Analysis.Dsp.Filters.ButterworthLowpassFilter(4, 2000.0, 950.0);
            }

            for (int i = 0; i < 16; i++)
            {

                // Same settings for the IMU sensors' high-rate channel, which arrives at about
                // 1111.11 Hz and is passed through UpsampleEMG together with this filter.
                filterUpsampleImu[i] = new NationalInstruments.Analysis.Dsp.Filters.ButterworthLowpassFilter(4, 2000.0, 950.0);
            }

            // Stored before the listener threads start; every command and the data thread reach
            // the hardware only through this reference.
            m_ws = ws;

            //Lowpass filters for accelerometer on orientation filter
            for (int i = 0; i < 16; i++)
            {
                // FIR lowpass at the 148.148 Hz rate that GetChannelSampleRate gives the IMU
                // accelerometer and gyro channels, with a 4 Hz cutoff and order 4; there is one
                // filter per sensor and per axis, so filter state never mixes between sensors.
                lowpassImX[i] = MathNet.SignalProcessing.Filter.OnlineFilter.CreateLowpass(MathNet.SignalProcessing.Filter.ImpulseResponse.Finite, 148.14814814814815, 4.0, 4);
            }
            for (int i = 0; i < 16; i++)
            {
                lowpassImY[i] = MathNet.SignalProcessing.Filter.OnlineFilter.CreateLowpass(MathNet.SignalProcessing.Filter.ImpulseResponse.Finite, 148.14814814814815, 4.0, 4);
            }
            for (int i = 0; i < 16; i++)
            {
                lowpassImZ[i] = MathNet.SignalProcessing.Filter.OnlineFilter.CreateLowpass(MathNet.SignalProcessing.Filter.ImpulseResponse.Finite, 148.14814814814815, 4.0, 4);
            }
            for (int i = 0; i < 16; i++)
            {
                lowpassImQ[i] = MathNet.SignalProcessing.Filter.OnlineFilter.CreateLowpass(MathNet.SignalProcessing.Filter.ImpulseResponse.Finite, 148.14814814814815, 4.0, 4);
            }

            // Server handles the command port and each of the other four accepts clients on one
            // data port; all ports come from settings entry 0, and if that entry cannot be read
            // the thread logs the exception and ends.
            new Thread(Server) { IsBackground = true}.Start();
            new Thread(DataServerEmg) { IsBackground = true}.Start();
            new Thread(DataServerAcc) { IsBackground = true}.Start();
            new Thread(DataServerImuEmg) { IsBackground = true}.Start();
            new Thread(DataServerImuAux) { IsBackground = true}.Start();
        }


        /// <summary>
        /// Flushes every client stream while holding clients_syncroot, and is also called by STOP
        /// after the data thread has been joined. Only command clients are wrapped in try/catch, so
        /// a failing command client that reports itself disconnected is removed from the list.
        /// </summary>
        public void Stop()
        {
            lock (clients_syncroot)
            {
                foreach (TcpClient client in clients_emg)
                {
                    client.GetStream().Flush();
                }
                foreach (TcpClient client in clients_acc)
                {
                    client.GetStream().Flush();
                }
                foreach (TcpClient client in clients_ImuEmg)
                {
                    client.GetStream().Flush();
                }
                foreach (TcpClient client in clients_ImuAux)
                {
                    client.GetStream().Flush();
                }
                for (int i = 0; i < clients_command.Count; i++)
                {
                    TcpClient client = clients_command[i];
                    try
                    {
                        client.GetStream().Flush();
                    }
                    catch (Exception ex)
                    {
                        if (!client.Connected)
                        {
                            clients_command.RemoveAt(i);
                            // Stepping i back after RemoveAt keeps the loop on the element that
                            // shifted into slot i: removing index 1 of three clients moves the
                            // former index 2 into slot 1, which the next pass then visits.
                            i--;
                        }
                        Trace.WriteLine("Error getting stream, closing dangling connection " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The flag is set first so connection loops stop and Server stops accepting, then every
        /// socket is closed; closing makes a read blocked in a connection thread fail, so that
        /// thread reaches its own cleanup.
        /// </summary>
        public void Disconnect()
        {
            globalDisconnect = true;

            lock (clients_syncroot)
            {
                foreach (TcpClient client in clients_emg)
                {
                    client.Close();
                }
                foreach (TcpClient client in clients_acc)
                {
                    client.Close();
                }
                foreach (TcpClient client in clients_ImuEmg)
                {
                    client.Close();
                }
                foreach (TcpClient client in clients_ImuAux)
                {
                    client.Close();
                }
                foreach (TcpClient client in clients_command)
                {
                    client.Close();
                }
            }

            // The lists are emptied only after all sockets are closed, so no list is changed while
            // another loop above is walking it; configs is cleared as well, dropping every
            // connection's state.
            lock (clients_syncroot)
            {
                clients_emg.Clear();
                clients_acc.Clear();
                clients_ImuEmg.Clear();
                clients_ImuAux.Clear();
                clients_command.Clear();
            }
            serverConnections.Clear();

            configs.Clear();
        }

        /// <summary>
        /// Only clears the flag; the listener threads were never stopped, so Server's polling loop
        /// begins accepting new command connections again on its next pass.
        /// </summary>
        public void Reconnect()
        {
            globalDisconnect = false;
        }
        #endregion

        #region private methods

        /* Server
        * Creates the listener on the Command port.
        * If a connection is made, a new thread is spun to service the client.
        */
        private void Server()
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Any, WSSettingsManager.Get().Settings[0].CommandPort);
                listener.Start();

                while (true)
                {
                    // Polling Pending with a 10 ms sleep, instead of blocking in AcceptTcpClient,
                    // lets the loop hold off new connections while globalDisconnect is set; a
                    // pending client then waits in the listener backlog until Reconnect.
                    if (!listener.Pending())
                    {
                        Thread.Sleep(10);
                    }
                    else if (!globalDisconnect)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        Thread connectionThread = new Thread(ServerConnection);
                        connectionThread.IsBackground = true;
                        connectionThread.Start(client);
                        // The thread and the client are recorded so Stop and Disconnect can reach
                        // this command socket later.
                        serverConnections.Add(connectionThread);
                        clients_command.Add(client);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, such as the port already being in use when the listener starts,
                // ends the command server thread; nothing restarts it.
                Trace.WriteLine("Caught Exception: {0}", e.ToString());
            }
        }

        /* DataServerEmg
         *** This should always be on. It constantly creates the EMG connection ***
         * Creates the listener (on the provided port) for the EMG connection.
         * If connection is made, the client is added to the clients_emg list
         *  which is iterated by the server data provider.
         */
        private void DataServerEmg()
        {
            try
            {
                // Clients on this port receive the EMGBytes packets; any exception, including a
                // failed listener start, ends this listener thread for good.
                TcpListener listener = new TcpListener(IPAddress.Any, WSSettingsManager.Get().Settings[0].HFDataPort);
                listener.Start();

                while (true)
                {
                    // Blocks until a client connects; a client may connect before or after START
                    // and receives every packet sent after it joins the list.
                    TcpClient _clients_emg = listener.AcceptTcpClient();
                    _clients_emg.SendTimeout = 1000;
                    lock (clients_syncroot)
                    {
                        clients_emg.Add(_clients_emg);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Caught Exception: {0}. Leaving DataServerEMG Thread", e.ToString());
            }

        }

        /* DataServerAcc
        * -- This does the same thing as the DataServerEMG function. --
        */
        private void DataServerAcc()
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Any, WSSettingsManager.Get().Settings[0].LFDataPort);
                listener.Start();

                while (true)
                {
                    TcpClient _clients_acc = listener.AcceptTcpClient();
                    // Accelerometer clients get a 100 ms SendTimeout, against 1000 ms on the other
                    // three data ports.
                    _clients_acc.SendTimeout = 100;
                    lock (clients_syncroot)
                    {
                        clients_acc.Add(_clients_acc);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Caught Exception: {0}", e.ToString());
            }

        }

        /// <summary>
        /// Accepts clients for the IMUBytes packets, which hold the IMU sensors' high-rate channel,
        /// on the port named ImuEmgDataPort in settings entry 0.
        /// </summary>
        private void DataServerImuEmg()
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Any, WSSettingsManager.Get().Settings[0].ImuEmgDataPort);
                listener.Start();

                while (true)
                {
                    TcpClient _clients_ImuEmg = listener.AcceptTcpClient();
                    _clients_ImuEmg.SendTimeout = 1000;
                    lock (clients_syncroot)
                    {
                        clients_ImuEmg.Add(_clients_ImuEmg);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Caught Exception: {0}", e.ToString());
            }

        }

        /// <summary>
        /// Accepts clients for the IMUQuatBytesFilt packets, which carry orientation output or
        /// scaled IMU values depending on the orientation setting read at START.
        /// </summary>
        private void DataServerImuAux()
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Any, WSSettingsManager.Get().Settings[0].ImuAuxDataPort);
                listener.Start();

                while (true)
                {
                    TcpClient _clients_ImuAux = listener.AcceptTcpClient();
                    _clients_ImuAux.SendTimeout = 1000;
                    lock (clients_syncroot)
                    {
                        clients_ImuAux.Add(_clients_ImuAux);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Caught Exception: {0}", e.ToString());
            }

        }

        /* ServerConnection
        * This function is spawned once per client connection.
        * Adds a Config for the specific client (to get the description of the Thread)
        * 
        * The data thread is spawned on the START command if it is not already spawned.
        * 
        * io is the socket for the client.
        * config is the Config created for this connection
        */
        private void ServerConnection(object param)
        {
            // param is the TcpClient that Server passed to Thread.Start.
            TcpClient io = (TcpClient)param;

            // NoDelay turns off Nagle's algorithm, so short replies leave at once instead of being
            // held back to be coalesced with later data.
            io.NoDelay = true;

            // Each connection owns one SdkConfigParams with its run status, master flag, byte
            // order and trigger choices; it is added to the shared configs list, where the master
            // config is later looked up, and handed to configs.Kill when this loop ends.
            SdkConfigParams config = new SdkConfigParams();
            config.RunStatus = SdkConfigParams.Status.CONNECTED;
            config.commClient = io;
            configs.AddConfig(config);

            NetworkStream stream = io.GetStream();

            // The greeting is sent once on connect and ends with the command terminator like every
            // reply; version is concatenated as it is, so a null version leaves an empty gap in
            // the text.
            byte[] buffer = Encoding.ASCII.GetBytes("Delsys Trigno System Digital Protocol Version " + version + " \r\n\r\n");
            stream.Write(buffer, 0, buffer.Length);

            // Bytes accumulate here until the decoded text ends with COMMAND_TERMINATOR, and
            // readOffset is the fill level; a block that reaches 2048 bytes without a terminator
            // makes the next read yield zero bytes, which ends the connection.
            byte[] readBuffer = new byte[2048];
            int readOffset = 0;

            bool bConnectionLost = false;
            while ((!bConnectionLost) && (!globalDisconnect))
            {
                int nRead = 0;
                try
                {
                    // When data is waiting, read as much of it as fits; otherwise block on a
                    // single byte, so the thread sleeps inside Read instead of spinning. A
                    // zero-byte read means the peer closed the socket.
                    if (io.Available > 0)
                    {
                        nRead = stream.Read(readBuffer, readOffset, Math.Min(readBuffer.Length - readOffset, io.Available));
                    }
                    else
                    {
                        // An exception from the single-byte read is swallowed and leaves nRead at
                        // 0, which the check below still treats as a lost connection.
                        try
                        {
                            nRead = stream.Read(readBuffer, readOffset, 1);
                        }
                        catch
                        {
                            //Ignore this 
                        }
                    }
                }
                catch
                {
                    bConnectionLost = true;
                }

                if (nRead == 0)
                {
                    bConnectionLost = true;
                }

                readOffset += nRead;
                // The whole buffer is decoded on every pass because a block may arrive over many
                // reads; commands are handled only once the end of a block is seen.
                string msg = Encoding.ASCII.GetString(readBuffer, 0, readOffset);

                // Example: "MASTER\r\nSTART\r\n\r\n" splits into MASTER and START, handled in that
                // order with one reply each. If a terminator arrives mid-read with more text after
                // it, EndsWith fails until that later text is also terminated, and both blocks are
                // then handled together.
                if (msg.EndsWith(COMMAND_TERMINATOR))
                {
                    readBuffer = new byte[2048];
                    readOffset = 0;

                    string[] commandMessages = msg.Split(new string[] { LINE_TERMINATOR }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string commandMessage in commandMessages)
                    {
                        // ProcessCommandMessage may write to the stream itself before this reply,
                        // as PAIR does; its quit flag overwrites bConnectionLost, so after QUIT
                        // the loop ends once the BYE reply has been written.
                        string reply = ProcessCommandMessage(stream, config, commandMessage.Trim(), out bConnectionLost);

                        Trace.WriteLine("Request: " + commandMessage.Trim() + " give Reply: " + reply);

                        // The log is opened in append mode and closed again for each command, and
                        // each entry pair shares one timestamp.
                        using (StreamWriter sw = new StreamWriter(userTmpPath + "TrignoLog.txt", true))
                        {
                            DateTime now = DateTime.Now;
                            sw.WriteLine(now + " SDK Command Request Received: " + commandMessage.Trim());
                            sw.WriteLine(now + " SDK Command Reply Sent: " + reply);
                        }

                        // Multi-line replies are closed with the same terminator, so the client
                        // can split replies exactly the way requests are split.
                        byte[] replyBuffer = Encoding.ASCII.GetBytes(reply + COMMAND_TERMINATOR);

                        try
                        {
                            stream.Write(replyBuffer, 0, replyBuffer.Length);
                        }
                        catch
                        {
                            bConnectionLost = true;
                        }

                    }
                }
            }

            // On exit the socket is closed before the config is handed to configs.Kill.
            io.Close();
            configs.Kill(config);
        }

        /// <summary>
        /// Maps one trimmed command line to a reply. Checks run in order and the first StartsWith
        /// match wins, so a longer prefix must stay ahead of a shorter one it starts with, as
        /// ORIENTATION FILTER? does ahead of ORIENTATION FILTER. Matching is case-sensitive, quit
        /// is set only by QUIT, and anything unmatched ends as COMMAND_NAK.
        /// </summary>
        private string ProcessCommandMessage(NetworkStream io, SdkConfigParams config, string message, out bool quit)
        {
            quit = false;

            //Response string.  Determined in the large if/else statements.
            string response;

            /* ENDIANNESS? command
            */
            if (message.StartsWith("ENDIANNESS?"))
            {
                // Reports the master connection's byte order, not this connection's own, and is
                // refused while this connection is running.
                if (config.RunStatus == SdkConfigParams.Status.RUNNING)
                {
                    response = COMMAND_ERR;
                }
                else
                {
                    if (!this.configs.GetMasterConfig().isLittleEndian)
                        response = "BIG";
                    else
                        response = "LITTLE";
                }
                return response;
            }

            /* ENDIAN command
            */
            if (message.StartsWith("ENDIAN "))
            {
                // Only the master may change byte order, and only while not running; the choice is
                // stored on this connection's config, which is the config the data thread reads
                // for every value it packs.
                if (config.RunStatus == SdkConfigParams.Status.RUNNING)
                {
                    response = COMMAND_ERR;
                }
                else if (!config.Master)
                {
                    response = COMMAND_ERR;
                }
                else
                {
                    // Example: "ENDIAN BIG" splits into two words and passes, while "ENDIAN  BIG"
                    // with two spaces yields three words and is answered with COMMAND_NAK.
                    string[] words = message.Split(' ');
                    if (words.Length != 2)
                    {
                        response = COMMAND_NAK;
                    }
                    else
                    {
                        if (words[1].Equals("BIG"))
                        {
                            config.isLittleEndian = false;
                        }
                        else if (words[1].Equals("LITTLE"))
                        {
                            config.isLittleEndian = true;
                        }
                        else
                        {
                            return COMMAND_NAK;
                        }
                        response = COMMAND_ACK;
                    }
                }
                return response;
            }

            /* VERSION? command
            * */
            if (message.StartsWith("VERSION?"))
            {
                response = version;
                return response;
            }

            /* TRIGGER? command
            * */
            if (message.StartsWith("TRIGGER?"))
            {
                if (config.RunStatus == SdkConfigParams.Status.RUNNING)
                {
                    response = COMMAND_ERR;
                }
                else
                {
                    // Built from the master config, e.g. "START ON STOP OFF".
                    SdkConfigParams conf = configs.GetMasterConfig();
                    response = "START " + (conf.triggerStartIn ? "ON" : "OFF") + " STOP " + (conf.triggerStopIn ? "ON" : "OFF");
                }
                return response;
            }

            /* SENSOR command
            * */
            if (message.StartsWith("SENSOR"))
            {
                // Example: "SENSOR 3 TYPE?" gives the words SENSOR, 3 and TYPE? and sensor index
                // 2. Numbers are 1-based on the wire and 0-based in the arrays, so only 1 to 16
                // pass the range check below.
                string[] words = message.Split(' ');
                int i;
                if ((words.Length < 3) || !int.TryParse(words[1], out i))
                {
                    return COMMAND_NAK;
                }
                i -= 1;
                char c;

                if (i < 0 || i > 15)
                {
                    return "INVALID SENSOR NUMBER.";
                }
                // A slot with both sensorID and sensorFw at zero counts as unpaired; for such a
                // slot only PAIR and PAIRED? are allowed, and every other query is refused before
                // the switch.
                if ((m_ws.sensors[i].sensorID == 0) && (m_ws.sensors[i].sensorFw == 0) && (words[2] != "PAIR") && (words[2] != "PAIRED?"))
                {
                    return "INVALID SENSOR NUMBER. INFORMATION ONLY AVAILABLE FOR SENSORS THAT ARE CURRENTLY PAIRED";
                }

                switch (words[2])
                {
                    #region SENSOR FIRMWARE? Command

                    case "FIRMWARE?":
                        // The high byte is the major and the low byte the minor number: Firmware
                        // 0x0105 gives 1 and 5 and the reply "01-05", each part as two lowercase
                        // hex digits.
                        ushort Firmware = m_ws.sensorInfo[0][i].Firmware;
                        int FirmwareMajor = (Firmware >> 8);
                        int FirmwareMinor = (Firmware & 0xFF);
                        response = String.Format("{0:x2}-{1:x2}", FirmwareMajor, FirmwareMinor);
                        return response;
                    #endregion

                    #region SENSOR PAIRED? Command

                    case "PAIRED?":
                        if ((m_ws.sensors[i].sensorID == 0) && (m_ws.sensors[i].sensorFw == 0))
                        {
                            response = "NO";
                        }
                        else
                        {
                            response = "YES";
                        }
                        return response;
                    #endregion

                    #region SENSOR PAIR Command

                    case "PAIR":
                        String sendString = "PAIR INITIATED, PRESS AND HOLD SENSOR BUTTON TO COMPLETE PAIR\r\n\r\n";
                        // The progress text, with its own terminator, goes straight to the client
                        // before PairSensor blocks on the pairing dialog; the final reply is
                        // returned only after PairSensor comes back.
                        io.Write(System.Text.Encoding.ASCII.GetBytes(sendString), 0, System.Text.Encoding.ASCII.GetBytes(sendString).Length);
                        PairSensor(i);
                        return "SENSOR " + (i + 1) + " PAIR COMPLETE";

                    #endregion

                    #region SENSOR CHANNELCOUNT? Command

                    case "CHANNELCOUNT?":

                        // Type 11 reports the ten channels of the 10*i layout, types 6, 12 and 13
                        // report one, type 7 two, and every other type, listed or not, the four of
                        // the 4*i layout.
                        if (m_ws.sensorInfo[0][i].Type == 11)
                        {
                            return "10";
                        }
                        else if ((m_ws.sensorInfo[0][i].Type == 6) || (m_ws.sensorInfo[0][i].Type == 13) || (m_ws.sensorInfo[0][i].Type == 12))
                        {
                            return "1";
                        }
                        else if ((m_ws.sensorInfo[0][i].Type == 7))
                        {
                            return "2";
                        }
                        else
                        {
                            return "4";
                        }

                    #endregion

                    #region SENSOR TYPE? Command

                    case "TYPE?":
                        // Types 0 to 25 map to a single letter, so 0 gives "A" and 3 gives "D";
                        // from 26 on a two-letter code starting with A is returned, since 26 + 39
                        // = 65 gives "AA" and 27 gives "AB".
                        if (m_ws.sensorInfo[0][i].Type >= 26)
                        {
                            c = (char)(m_ws.sensorInfo[0][i].Type + 39);
                            return "A" + c;
                        }
                        c = (char)(m_ws.sensorInfo[0][i].Type + 65);
                        return c + "";

                    #endregion

                    #region SENSOR SERIAL? Command

                    case "SERIAL?":
                        // The serial is zero-padded to at least four digits, so 42 is returned as
                        // "SID-0042".
                        return String.Format("SID-{0:0000}", m_ws.sensorInfo[0][i].Serial);

                    #endregion

                    #region SENSOR SETMODE Command

                    case "SETMODE":
                        int type, mode;
                        // words[3] is the 1-based mode; after one is subtracted, indices 0 to 3
                        // stand for modes 1 to 4.
                        type = m_ws.sensorInfo[0][i].Type;
                        if ((words.Length < 4) || !int.TryParse(words[3], out mode))
                        {
                            return "INVALID MODE (MUST BE MODE 1-4)";
                        }
                        mode -= 1;
                        string modeString = "";
                        // Types 0, 1, 2, 5 and 8 fold modes 3 and 4 onto 1 and 2: "SETMODE 3" on
                        // type 1 gives index 2, minus 2 is 0, and the reply is MODE 1 with the
                        // two-mode note. Type 13 forces index 0 for any mode above 2.
                        if (mode > 1)
                        {
                            switch (type) //Case statement dependent upon sensor type because not all sensors have 4 modes.
                            {
                                case 0:
                                case 1:
                                case 2:
                                case 5:
                                case 8:
                                    mode -= 2;
                                    modeString = " (Sensor only supports 2 modes)";
                                    break;
                                case 13:
                                    mode = 0;
                                    modeString = "Sensor does not have configurable mode";
                                    break;
                            }
                        }
                        // Checked after folding, so the folded index rather than the requested
                        // number must lie in 0 to 3; a requested mode of 0 or below is refused for
                        // every type.
                        if ((mode > 3) || (mode < 0))
                        {
                            return "INVALID MODE (MUST BE MODE 1-4)";
                        }

                        //Stop Base because current architecture requires that the base be stoppped to
                        //change sensor modes (hint: this is where you'd change that)
                        m_ws.StopBase();

                        // The index picks the two pin bits: 0 sets neither, 1 only enableGyr, 2
                        // only enableAcc and 3 both.
                        bool enableGyr = false, enableAcc = false;

                        switch (mode)
                        {
                            case 0:
                                enableGyr = false;
                                enableAcc = false;
                                break;

                            case 1:
                                enableGyr = true;
                                enableAcc = false;
                                break;

                            case 2:
                                enableGyr = false;
                                enableAcc = true;
                                break;

                            case 3:
                                enableGyr = true;
                                enableAcc = true;
                                break;
                        }
                        //Get current mode
                        ushort dig1 = m_ws.GetDigitalIOPin1(0);                 //0 used on all WS copies until MULTIBASESUPPORT is implemented
                        ushort dig2 = m_ws.GetDigitalIOPin2(0);                 //0 used on all WS copies until MULTIBASESUPPORT is implemented

                        // Bit i of each 16-bit pin word belongs to sensor i, and SetBit changes
                        // only that bit, so other sensors' settings in the same words are kept;
                        // dig1 0x0001 with sensor index 2 enabled becomes 0x0005.
                        dig1 = SetBit(dig1, i, enableGyr);
                        dig2 = SetBit(dig2, i, enableAcc);

                        m_ws.SetDigitalIOPins(0, dig1, dig2);                   //0 used on all WS copies until MULTIBASESUPPORT is implemented

                        // The new pin words are also written into settings entry 0 and saved, and
                        // the base is then put into monitor mode rather than back into any running
                        // state it had before.
                        WSSettings ws = WSSettingsManager.Get().Settings[0];    //0 used on all WS copies until MULTIBASESUPPORT is implemented
                        ws.DGMDigPin1 = dig1;
                        ws.DGMDigPin2 = dig2;

                        WSSettingsManager.Get().SaveSettings(true, 0);          //0 used on all WS copies until MULTIBASESUPPORT is implemented

                        // Start base in Monitoring Mode
                        m_ws.StartMonitorMode();

                        // The reply shows the folded mode, so a two-mode sensor asked for mode 4
                        // reports MODE 2 followed by the note.
                        return "Sensor " + (i + 1) + " set to MODE " + (mode +1 ) + modeString;

                    #endregion

                    #region SENSOR MODE? Command

                    case "MODE?":
                        // The digitalIO value is mapped per type, and any value without a mapping
                        // gives an empty reply. Types not listed fall to the last branch, where 0
                        // and 2 both read as mode 1 and 1 and 3 as mode 2.
                        byte di = m_ws.sensors[i].digitalIO;
                        if (m_ws.sensorInfo[0][i].Type == 3)
                        {
                            switch (di)
                            {
                                case 0:
                                    return "MODE 1 (ACC 1.5g)";
                                case 1:
                                    return "MODE 2 (ACC 4g)";
                                case 2:
                                    return "MODE 3 (ACC 6g)";
                                case 3:
                                    return "MODE 4 (ACC 9g)";
                                default:
                                    return "";
                            }
                        }
                        if (m_ws.sensorInfo[0][i].Type == 12)
                        {
                            switch (di)
                            {
                                case 0:
                                    return "Gain = 150 V/V, Bandwidth = 20-450Hz";
                                case 1:
                                    return "Gain = 300 V/V, Bandwidth = 20-450Hz";
                                case 2:
                                    return "Gain = 150 V/V, Bandwidth = 10-850Hz";
                                case 3:
                                    return "Gain = 300V/V, Bandwidth = 10-850Hz";
                                default:
                                    return "";
                            }
                        }
                        // Types 11, 4, 6, 7, 8 and 10 report the raw value plus one, so a
                        // digitalIO of 2 reads as MODE 3.
                        if (m_ws.sensorInfo[0][i].Type == 11)
                        {
                            return "MODE " + (di + 1);
                        }
                        if ((m_ws.sensorInfo[0][i].Type == 4) ||
                             (m_ws.sensorInfo[0][i].Type == 6) ||
                             (m_ws.sensorInfo[0][i].Type == 7) ||
                             (m_ws.sensorInfo[0][i].Type == 8) ||
                             (m_ws.sensorInfo[0][i].Type == 10))
                        {
                            return "MODE " + (di + 1);
                        }
                        else
                        {
                            switch (di)
                            {
                                case 0:
                                case 2:
                                    return "MODE 1 (ACC 1.5g)";
                                case 1:
                                case 3:
                                    return "MODE 2 (ACC 6g)";
                                default:
                                    return "";
                            }
                        }

                    #endregion

                    #region CHANNEL GAIN? and UNITS? Command

                    case "CHANNEL":
                        int chan;
                        // The full form is "SENSOR n CHANNEL c GAIN?" or "... UNITS?" with c
                        // 1-based; types 12 and 13 accept channels 1 and 2, type 11 accepts 1 to
                        // 10, and every other type 1 to 4.
                        if ((words.Length < 4) || !int.TryParse(words[3], out chan))
                        {
                            return "INVALID CHANNEL NUMBER";
                        }
                        chan -= 1;
                        if ((chan > 1) && ((m_ws.sensorInfo[0][i].Type == 12) ||
                                            (m_ws.sensorInfo[0][i].Type == 13)))
                        {
                            return "INVALID CHANNEL NUMBER";
                        }
                        else if ((chan > 3) && (m_ws.sensorInfo[0][i].Type != 11))
                        {
                            return "INVALID CHANNEL NUMBER";
                        }
                        if ((chan > 9) || (chan < 0))
                        {
                            return "INVALID CHANNEL NUMBER";
                        }
                        else
                        {
                            // A valid channel without a trailing query word gets COMMAND_ERR, not
                            // COMMAND_NAK.
                            if (words.Length < 5)
                            {
                                return COMMAND_ERR;
                            }
                            switch (words[4])
                            {
                                #region CHANNEL GAIN? Command

                                case "GAIN?":
                                    // The gain comes from WSSettings.GetSensorGain for this
                                    // sensor, its type and the 0-based channel, with 0 as the last
                                    // argument, the same call PairSensor uses to fill the stored
                                    // gains.
                                    return WSSettings.GetSensorGain(i, m_ws.sensorInfo[0][i].Type, chan, 0).ToString();

                                #endregion

                                #region CHANNEL UNITS? Command

                                case "UNITS?":
                                    // Index 0 is always Volts; indices 1 to 3 are G for types 0,
                                    // 1, 2, 3, 5, 6, 9 and 11 and Volts for the rest; 4 to 6 are
                                    // degrees/second and 7 to 9 uTesla, reachable only by type 11
                                    // after the checks above. "SENSOR 2 CHANNEL 8 UNITS?" on type
                                    // 11 gives index 7, uTesla.
                                    switch (chan)
                                    {
                                        case 0:
                                            return ("Volts");

                                        case 1:
                                            if ((m_ws.sensorInfo[0][i].Type == 0) || (m_ws.sensorInfo[0][i].Type == 1) || (m_ws.sensorInfo[0][i].Type == 2) ||
                                                (m_ws.sensorInfo[0][i].Type == 3) || (m_ws.sensorInfo[0][i].Type == 5) || (m_ws.sensorInfo[0][i].Type == 6)
                                                || (m_ws.sensorInfo[0][i].Type == 9) || (m_ws.sensorInfo[0][i].Type == 11))
                                            {
                                                return ("G");
                                            }
                                            else
                                            {
                                                return ("Volts");
                                            }

                                        case 2:
                                            if ((m_ws.sensorInfo[0][i].Type == 0) || (m_ws.sensorInfo[0][i].Type == 1) || (m_ws.sensorInfo[0][i].Type == 2) ||
                                                (m_ws.sensorInfo[0][i].Type == 3) || (m_ws.sensorInfo[0][i].Type == 5) || (m_ws.sensorInfo[0][i].Type == 6)
                                                || (m_ws.sensorInfo[0][i].Type == 9) || (m_ws.sensorInfo[0][i].Type == 11))
                                            {
                                                return ("G");
                                            }
                                            else
                                            {
                                                return ("Volts");
                                            }

                                        case 3:
                                            if ((m_ws.sensorInfo[0][i].Type == 0) || (m_ws.sensorInfo[0][i].Type == 1) || (m_ws.sensorInfo[0][i].Type == 2) ||
                                                (m_ws.sensorInfo[0][i].Type == 3) || (m_ws.sensorInfo[0][i].Type == 5) || (m_ws.sensorInfo[0][i].Type == 6)
                                                || (m_ws.sensorInfo[0][i].Type == 9) || (m_ws.sensorInfo[0][i].Type == 11))
                                            {
                                                return ("G");
                                            }
                                            else
                                            {
                                                return ("Volts");
                                            }
                                        case 4:
                                        case 5:
                                        case 6:
                                            return ("degrees/second");
                                        case 7:
                                        case 8:
                                        case 9:
                                            return ("uTesla");
                                        default:
                                            return COMMAND_ERR;
                                    }
                                #endregion
                                default:
                                    return COMMAND_ERR;
                            }
                        }

                    #endregion

                    default:
                        return COMMAND_ERR;
                }
            }

            /* BASE FIRMWARE? Command
            * */
            if (message.StartsWith("BASE FIRMWARE?"))
            {
                // Bytes 0, 1, 3, 5, 7 and 9 of FirmwareVersion are each printed as two lowercase
                // hex digits, so bytes 0x01 and 0x0a lead to "MA010a"; WriteLine adds a line
                // break, so this reply carries one before the command terminator.
                WSSettings Settings = WSSettingsManager.Get().Settings[0];
                StringWriter writer = new StringWriter();

                writer.WriteLine("Firmware: MA{0:x2}{1:x2}-BE{2:x2}-DS{3:x2}-US{4:x2}-DA{5:x2}",
                    Settings.FirmwareVersion[0],
                    Settings.FirmwareVersion[1],
                    Settings.FirmwareVersion[3],
                    Settings.FirmwareVersion[5],
                    Settings.FirmwareVersion[7],
                    Settings.FirmwareVersion[9]
                    );

                return writer.ToString();
            }

            /* BASE SERIAL? Command
            * */
            if (message.StartsWith("BASE SERIAL?"))
            {

                WSSettings Settings = WSSettingsManager.Get().Settings[0];

                // The first three SerialAddress bytes are packed high byte first into one 24-bit
                // number, e.g. 0x01, 0x02 and 0x03 give 0x010203 = 66051, and a fixed constant is
                // then subtracted; uint arithmetic wraps if the packed value is below that
                // constant.
                uint serial = ((uint)Settings.SerialAddress[0] << 16) | ((uint)Settings.SerialAddress[1] << 8) | ((uint)Settings.SerialAddress[2]);
                serial = serial - 15790320;

                StringWriter writer = new StringWriter();
                writer.WriteLine("BID: {0:0000}", serial);
                return writer.ToString();
            }

            /* TRIGGER ... Command
            * */
            if (message.StartsWith("TRIGGER "))
            {
                // Master only and not while running; "TRIGGER START ON" sets triggerStartIn, and
                // ServerDataProvider passes both trigger flags to ConfigNoSensorCheck at the next
                // START.
                if (config.RunStatus == SdkConfigParams.Status.RUNNING)
                {
                    response = COMMAND_ERR;
                }
                else if (!config.Master)
                {
                    response = COMMAND_ERR;
                }
                else
                {
                    string[] words = message.Split(' ');
                    if (words.Length != 3)
                    {
                        response = COMMAND_NAK;
                    }
                    else
                    {
                        if (words[1].Equals("START"))
                        {
                            if (words[2].Equals("ON"))
                            {
                                config.triggerStartIn = true;
                            }
                            else if (words[2].Equals("OFF"))
                            {
                                config.triggerStartIn = false;
                            }
                            else
                            {
                                return COMMAND_NAK;
                            }
                        }
                        else if (words[1].Equals("STOP"))
                        {
                            if (words[2].Equals("ON"))
                            {
                                config.triggerStopIn = true;
                            }
                            else if (words[2].Equals("OFF"))
                            {
                                config.triggerStopIn = false;
                            }
                            else
                            {
                                return COMMAND_NAK;
                            }
                        }
                        else
                        {
                            return COMMAND_NAK;
                        }
                        response = COMMAND_ACK;
                    }
                }
                return response;
            }

            /*
             * UPSAMPLING? Command
            */
            if (message.StartsWith("UPSAMPLING?"))
            {
                if (upsampling)
                {
                    return "UPSAMPLING ON";
                }
                else
                {
                    return "UPSAMPLING OFF";
                }
            }

            /* UPSAMPLE ... Command
            * */
            if (message.StartsWith("UPSAMPLE "))
            {
                // upsampling belongs to the whole instance, so a change affects every client's
                // stream, and ServerDataProvider reads it again on each loop pass.
                if (config.RunStatus == SdkConfigParams.Status.RUNNING)
                {
                    response = COMMAND_ERR;
                }
                else if (!config.Master)
                {
                    response = PRIVILEGE_ERR;
                }
                else
                {
                    string[] words = message.Split(' ');
                    // The word is matched with Contains and ON is tested first, so any word
                    // containing ON turns upsampling on.
                    if (words[1].Contains("ON"))
                    {
                        upsampling = true;
                    }
                    else if (words[1].Contains("OFF"))
                    {
                        upsampling = false;
                    }
                    else
                    {
                        return COMMAND_ERR;
                    }
                    response = COMMAND_ACK;
                }
                return response;
            }

            /*
             * RATE? Command
            */
            if (message.StartsWith("RATE?"))
            {

                return "THIS COMMAND HAS BEEN DEPRECATED.  PLEASE USE UPSAMPLING COMMAND";
            }

            /*
             * RATE <NUMBER> Command
            */
            if (message.StartsWith("RATE "))
            {
                return "THIS COMMAND HAS BEEN DEPRECATED.  PLEASE USE UPSAMPLING COMMAND";
            }

            /* START Command
            * */
            if (message.StartsWith("START"))
            {
                // Only the master may start, and not while already running. A fresh data thread is
                // spawned only from CONNECTED, and RunStatus is set to RUNNING before the thread
                // starts because its main loop runs only while the status is RUNNING.
                if (config.RunStatus == SdkConfigParams.Status.RUNNING)
                {
                    response = COMMAND_ERR;
                }
                else if (!config.Master)
                {
                    response = PRIVILEGE_ERR;
                }
                else
                {
                    if (config.RunStatus == SdkConfigParams.Status.CONNECTED)
                    {
                        config.sendDataThread = new Thread(ServerDataProvider); config.sendDataThread.IsBackground = true;
                        config.RunStatus = SdkConfigParams.Status.RUNNING;
                        config.sendDataThread.Start();
                    }
                    config.RunStatus = SdkConfigParams.Status.RUNNING;
                    response = COMMAND_ACK;
                }
                return response;
            }

            /* STOP Command
            * */
            if (message.StartsWith("STOP"))
            {
                // Leaving RUNNING makes the data loop exit; Join then waits until that thread has
                // stopped the base and put it into monitor mode, and only afterwards are the
                // client streams flushed by Stop. Any state other than RUNNING or CONNECTED ends
                // in COMMAND_ERR.
                if (config.RunStatus == SdkConfigParams.Status.CONNECTED)
                {
                    response = COMMAND_ERR;
                }
                else if (!config.Master)
                {
                    response = PRIVILEGE_ERR;
                }
                else
                {
                    if (config.RunStatus == SdkConfigParams.Status.RUNNING)
                    {
                        config.RunStatus = SdkConfigParams.Status.CONNECTED;
                        config.sendDataThread.Join();

                        this.Stop();

                        response = COMMAND_ACK;
                    }
                    else
                    {
                        response = COMMAND_ERR;
                    }

                }
                return response;
            }

            /* QUIT Command
            * */
            if (message.StartsWith("QUIT"))
            {
                // QUIT is accepted only while running: the master sets DISCONNECTED and waits for
                // the data thread, and a non-master gets PRIVILEGE_ERR without quitting. In the
                // CONNECTED state QUIT is refused and the connection stays open.
                if (config.RunStatus == SdkConfigParams.Status.DISCONNECTED || config.RunStatus == SdkConfigParams.Status.CONNECTED)
                {
                    response = COMMAND_ERR;
                }
                else if (config.Master)
                {
                    config.RunStatus = SdkConfigParams.Status.DISCONNECTED;
                    config.sendDataThread.Join();
                }
                else
                {
                    return PRIVILEGE_ERR;
                }
                quit = true;
                response = "BYE";
                return response;
            }

            /* MASTER Command
            * */
            if (message.StartsWith("MASTER"))
            {
                // Any connection can take over as master with a plain MASTER, after which the
                // master-only commands check config.Master; any MASTER command containing a
                // question mark only queries.
                if (message.Contains("?"))
                {
                    if (config.Master)
                    {
                        response = "YES";
                    }
                    else
                    {
                        response = "NO";
                    }
                }
                else
                {
                    //set the mastercommand
                    configs.SetMasterConfig(config);
                    response = "NEW MASTER";
                }
                return response;
            }

            /* SLAVE? Command
            * */
            if (message.StartsWith("SLAVE?"))
            {
                // Always the inverse of the MASTER? answer for the same connection.
                if (config.Master)
                {
                    response = "NO";
                }
                else
                {
                    response = "YES";
                }
                return response;
            }

            /* ORIENTATION FILTER? Command
            * */
            if (message.StartsWith("ORIENTATION FILTER?"))
            {


                if (!WSSettingsManager.Get().Settings[0].OrientationEnabled)
                {
                    response = ("NO");
                }
                else
                {
                    response = ("YES");
                }
                return response;
            }


            // Commands to address the processing unit running on the  sensor
            if (message.StartsWith("ORIENTATION FILTER"))
            {

                // "ORIENTATION FILTER ON" splits into three words and words[2] picks the action;
                // up to four words are accepted but only the third is read, and an unknown action
                // falls through to COMMAND_ERR.
                string[] words_IMUPU = message.Split(' ');

                if ((words_IMUPU.Length > 4) || (words_IMUPU.Length < 3))
                {
                    return COMMAND_NAK;
                }
                else
                {
                    switch (words_IMUPU[2])
                    {

                        case "ON":
                            WSSettingsManager.Get().Settings[0].OrientationEnabled = true;
                            return "ON";
                        case "OFF":
                            WSSettingsManager.Get().Settings[0].OrientationEnabled = false;
                            return "OFF";
                        case "ZERO":

                            // The objects exist only after a START with orientation enabled, so
                            // before that ZERO and RESET change nothing but still confirm.
                            foreach (CoordinateConversion ccvtr in mCoordinateSys) ccvtr?.Zero();

                            return "ZERO";
                        case "RESET":

                            foreach (CoordinateConversion ccvtr in mCoordinateSys) ccvtr?.Reset();

                            foreach (ImFilterBase imft in mOrientationFilters) imft?.Reset();

                            return "RESET";
                        case "VERSION?":
                            return version;
                    }

                }

                return COMMAND_ERR;

            }

            if (message.StartsWith("ORIENTATION DATA"))
            {
                string[] words_IMUPU = message.Split(' ');

                if (words_IMUPU.Length != 3)
                {
                    return COMMAND_NAK;
                }
                else
                {
                    // FORMAT? reports PRY for any nonzero output type and otherwise breaks out to
                    // the QUAT reply below; QUAT and PRY set the type, which the data loop reads
                    // for every sample it outputs.
                    switch (words_IMUPU[2])
                    {
                        case "FORMAT?":
                            if (WSSettingsManager.Get().Settings[0].OrientationOutputType != 0)
                            {
                                return "PRY";
                            }
                            break;
                        case "QUAT":
                            WSSettingsManager.Get().Settings[0].OrientationOutputType = 0;
                            return COMMAND_ACK;
                        case "PRY": // Pitch Roll Yaw
                            WSSettingsManager.Get().Settings[0].OrientationOutputType = 1;
                            return COMMAND_ACK;
                        default:
                            return COMMAND_ERR;
                    }

                    return "QUAT";
                }
            }

            if (message.StartsWith("ORIENTATION PATH"))
            {

                string[] words_IMUPU = message.Split(' ');

                if (words_IMUPU.Length < 3)
                {
                    return COMMAND_NAK;
                }
                else if (words_IMUPU[2] != null)
                {
                    // Captures everything after the first single quote up to the next quote or the
                    // end of the line: "ORIENTATION PATH 'cal file.csv'" stores cal file.csv with
                    // its space, since the match runs on the whole message; the file is loaded at
                    // the next START.
                    Match match = Regex.Match(message, @"'([^']*)");

                    if (match.Success)
                    {
                        WSSettingsManager.Get().Settings[0].CalibrationFileName = match.Groups[1].Value; return COMMAND_ACK;
                    }

                }

                return COMMAND_ERR;
            }

            return COMMAND_NAK;
        }



        /* SendCommandWithReply
        * sends a command telegram to a base and waits for a reply telegram
        *
        * command : 8-bit command as described in the Trigno DAQ Base spec
        * n : Number of bytes to write in the command
        * data : data buffer.  It should be initialized to
        *         hold all the values in the command and gets overwritten with the reply data
        *
        * nread : number of bytes read in the reply
        */
        private void SendCommandWithReply(byte command, int n, byte[] data, out int nread)
        {
            int nWrite = 0;
            byte[] buffer = new byte[36];
            // The telegram is the command byte, the count n, then n data bytes, written as n + 2
            // bytes; n must be at most 34 to fit the 36-byte buffer, and data must hold at least n
            // bytes.
            buffer[0] = command;
            buffer[1] = (byte)n;
            for (int i = 0; i < n; i++)
            {
                buffer[2 + i] = data[i];
            }

            SLUSBXpressDLL.Status = SLUSBXpressDLL.SI_Write(SLUSBXpressDLL.hUSBDevice,
                ref buffer[0], n + 2, ref nWrite, 0);

            int nRead = 0, offset = 0, expected = 2;

            while (offset < expected)
            {
                SLUSBXpressDLL.Status = SLUSBXpressDLL.SI_Read(SLUSBXpressDLL.hUSBDevice, ref buffer[offset],
                        buffer.Length - offset, ref nRead, 0);

                offset += nRead;

                if (offset == 2)
                {
                    offset = buffer[2];
                }
            }

            // Reply bytes after the two-byte header are copied back into data, cut to the length
            // of data, and nread reports offset minus 2.
            Array.Copy(buffer, 2, data, 0, Math.Min(offset - 2, data.Length));
            nread = offset - 2;
        }
        /* Gets the sample rate for a given channel number */
        private double GetChannelSampleRate(int sensorType, int channelNumber)
        {
            // Type 11 channel 7 to 9 rates are half the channel 1 to 6 rate, matching the j/2
            // index the data loop uses for those lists. For other types channel 0 runs at 2000
            // times 26/27, about 1925.93 Hz, and channels 1 to 3 at about 148.15 Hz. Any other
            // channel number returns 0.0.
            if (sensorType == 11)
            {
                switch (channelNumber)
                {
                    case 0:
                        return 1111.1111111111111111111111111;//2000 * (5.0 / 9.0)
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                        return 148.14814814814814814814814814;//1111.1111111111111111111111111 * (6.0 / 45.0)
                    case 7:
                    case 8:
                    case 9:
                        return 74.074074074074074074074074075;//1111.1111111111111111111111111 * (3.0 / 45.0)
                    default:
                        return 0.0;
                }
            }
            else
            {
                switch (channelNumber)
                {
                    case 0:
                        return 1925.92592592592592592592592592;
                    case 1:
                    case 2:
                    case 3:
                        return 148.14814814814814814814814814;
                    default:
                        return 0.0;
                }
            }
        }

        /* GetBit
        * Returns an indexed Bit
        *
        * Converts the bits into a byte array, which is used to construct a BitArray
        * and return the selected bit.  This is how the indexed range was solved, 
        * that here we index bit 0 as the first bit irregardless of endianness.
        */
        private bool GetBit(ushort bits, int offset)
        {
            // Byte 0 is the low byte and BitArray numbers bits from the lowest bit of its first
            // byte, so offset 0 is the least significant bit: bits 0x0100 with offset 8 returns
            // true. offset must lie in 0 to 15, or the BitArray indexer throws.
            byte[] ba = new byte[2];

            ba[0] = (byte)(bits);
            ba[1] = (byte)(bits >> 8);
            BitArray myBitArray = new BitArray(new byte[] { ba[0], ba[1] });
            return myBitArray[offset];
        }

        /* SetBit
        * Sets an indexed Bit
        *
        * Converts the bits into a byte array, which is used to construct a BitArray
        * and set the selected bit.  This is how the indexed range was solved, 
        * that here we index bit 0 as the first bit irregardless of endianness.
        */
        private ushort SetBit(ushort bits, int offset, bool bit)
        {
            // The bits are rebuilt low byte first, so bits 0x0005 with offset 1 and true gives
            // 0x0007, and offset 0 with false gives 0x0004.
            byte[] ba = new byte[2];

            ba[0] = (byte)(bits);
            ba[1] = (byte)(bits >> 8);
            BitArray myBitArray = new BitArray(new byte[] { ba[0], ba[1] });
            myBitArray.Set(offset, bit);

            ba = new byte[2];
            myBitArray.CopyTo(ba, 0);
            return (ushort)(ba[0] + (ba[1] << 8));
        }

        /// <summary>
        /// Pairs the 0-based slot sensorNumber: it stops the base, waits on the PairingWait dialog,
        /// moves any earlier record with the paired serial into this slot or looks one up in
        /// SmartCache, updates the record, the cache, the gains and offsets, saves settings, and
        /// calls m_ws.Start at the end whether or not a sensor was paired.
        /// </summary>
        private void PairSensor(int sensorNumber)
        {
            SensorInfo si;
            SensorInfo si2 = null;
            SmartCache sm = new SmartCache();   // Smart Cache
            // s is 1-based; slots 1 to 16 live on base 0 at s - 1 and higher ones on base 1 at s -
            // 17, so s = 18 goes to base 1, slot 1. The SENSOR command only ever passes indices 0
            // to 15.
            int s = sensorNumber + 1;

            m_ws.StopBase();
            bool paired = true;
            var psw = new PairingWait();
            psw.sensorNumber = (sensorNumber);
            // ShowDialog blocks this command thread until the dialog closes; a reported sensorType
            // of 31 is treated as no pair and skips every update below.
            psw.ShowDialog();
            if (psw.sensorType == 31)
            {
                paired = false;
            }
            if (paired)
            {
                // Every slot on every base holding the same serial is cleared, so one serial never
                // occupies two slots; the cleared record is kept in si2 and reused for the new
                // slot.
                for (int base_num = 0; base_num < m_ws.BaseCount; base_num++)
                {
                    for (int sensor_num = 0; sensor_num < m_ws.sensorInfo[base_num].Length; sensor_num++)
                    {
                        if (m_ws.sensorInfo[base_num][sensor_num].Serial == psw.id)
                        {
                            si2 = m_ws.sensorInfo[base_num][sensor_num];
                            m_ws.sensorInfo[base_num][sensor_num] = new SensorInfo();
                        }
                    }
                }
                // Smart Cache. Use the serial number to check the table for the older sensor information.
                if (si2 == null)
                {
                    si2 = sm.Find(psw.id);
                }


                if (s < 17)
                {
                    if (si2 != null)
                    {
                        m_ws.sensorInfo[0][s - 1] = si2;
                    }
                    si = m_ws.GetSensorInfo(0, s - 1);
                }
                else
                {
                    if (si2 != null)
                    {
                        m_ws.sensorInfo[1][s - 17] = si2;
                    }
                    si = m_ws.GetSensorInfo(1, s - 17);
                }

                // A sensor with no earlier record takes its serial from the dialog; firmware and
                // type are then taken from the dialog in every case.
                if (si2 == null)
                {
                    si.Type = psw.sensorType;
                    si.Serial = psw.id;
                }

                si.Firmware = psw.fw;
                si.Type = psw.sensorType;

                // Smart Cache. Add the new pair to the table.
                sm.Add(si, true);
                sm.SaveTable();

                if (s < 17)
                {
                    m_ws.sensorInfo[0][s - 1] = si;
                }
                else
                {
                    m_ws.sensorInfo[1][s - 17] = si;
                }
                m_ws.UpdateGainAndOffset(s - 1, si);

                m_ws.FlashModified = true;

                WSSettings ws = WSSettingsManager.Get().Settings[0];
                // Gains and offsets for channels 0 to 3 of the slot are recomputed for the new
                // type and saved, so later GAIN? replies and the data loop's scaling use them.
                ws.HFChannelGain[s - 1] = WSSettings.GetSensorGain(s - 1, si.Type, 0, 0);
                ws.LFChannel1Gain[s - 1] = WSSettings.GetSensorGain(s - 1, si.Type, 1, 0);
                ws.LFChannel2Gain[s - 1] = WSSettings.GetSensorGain(s - 1, si.Type, 2, 0);
                ws.LFChannel3Gain[s - 1] = WSSettings.GetSensorGain(s - 1, si.Type, 3, 0);

                ws.HFChannelOffsets[s - 1] = WSSettings.GetSensorOffset(s - 1, si.Type, 0, 0);
                ws.LFChannel1Offsets[s - 1] = WSSettings.GetSensorOffset(s - 1, si.Type, 1, 0);
                ws.LFChannel2Offsets[s - 1] = WSSettings.GetSensorOffset(s - 1, si.Type, 2, 0);
                ws.LFChannel3Offsets[s - 1] = WSSettings.GetSensorOffset(s - 1, si.Type, 3, 0);


                WSSettingsManager.Get().SaveSettings(true, 0); //We need this to work for per base files cause of windows permissions, so we're setting it to 0. 
            }
            m_ws.Start();

        }

        /* ServerDataProvider
        * This thread is spawned when "START" is received over the command port.
        * From this thread, sample packets are continuously queried from the base.
        * The samples are then parsed, converted to the desired format/units, and sent
        * to the clients on the data ports.
        */
        private void ServerDataProvider()
        {

            // Works for the master config captured here, which START ensures is the starting
            // connection's own; the loop ends when that config leaves RUNNING or stops being
            // master.
            SdkConfigParams config = this.configs.GetMasterConfig();

#region CONFIG CODE
            // SDK does not configure the sensors, this needs to be done
            // in the Trigno control utility.
            bool[] chanEnable = new bool[CHANNEL_COUNT];

            // All 64 channels are enabled and passed with both trigger flags to
            // ConfigNoSensorCheck under a lock on m_ws, the same lock that guards the stop at the
            // end of this method.
            for (int i = 0; i < CHANNEL_COUNT; ++i)
            {
                chanEnable[i] = true;
            }
            lock (m_ws)
            {
                m_ws.ConfigNoSensorCheck(16, chanEnable, config.triggerStartIn, config.triggerStopIn);
                m_ws.Start();
                if (config.triggerStartIn)
                {
                    config.waitingForTrigger = true;
                }
            }

            if (upsampling)
            {
                Sysout.Get().DisplayUserMessage(EMessageSeverity.Information, "Data is being upsampled to 2000 Hz.");
                foreach (var filt in filterUpsample)
                {
                    filt.Reset();
                }
            }

            // The trigger state for base 0 is cleared before the first pass, so a trigger seen in
            // an earlier run is not taken as new.
            m_ws.trigger[0].startTrigReceived = false;
            m_ws.trigger[0].stopTrigReceived = false;
            m_ws.trigger[0].startFlag = false;
#endregion
#region ORIENTATION FILTER CODE
            // the filters are made for this run; a change of the setting takes effect at the next START
            bool orientationEnabled = WSSettingsManager.Get().Settings[0].OrientationEnabled;
            if (orientationEnabled)
            {
                WSSettings ws_1 = WSSettingsManager.Get().Settings[0];

                for (int i = 0; i < mOrientationFilters.Length; ++i)
                {
                    mOrientationFilters[i] = new ImFilter(6.756757E-3f/*1.0f / 148.0f*/, 1E-4f, true);

                    mCoordinateSys[i] = new CoordinateConversion();

                    // Each quaternion component is smoothed over a five-sample window.
                    mOutputX[i] = new RollingAverage(5);
                    mOutputY[i] = new RollingAverage(5);
                    mOutputZ[i] = new RollingAverage(5);
                    mOutputQ[i] = new RollingAverage(5);
                }

                //Load Calibration constants
                this.MxCal = Enumerable.Range(0, 16).Select(i => new List<double>()).ToArray();
                this.MyCal = Enumerable.Range(0, 16).Select(i => new List<double>()).ToArray();
                this.MzCal = Enumerable.Range(0, 16).Select(i => new List<double>()).ToArray();
                var AxCal = new double[16];
                var AyCal = new double[16];
                var AzCal = new double[16];
                // LoadCalCsv fills per-sensor magnetometer lists kept on the instance and
                // per-sensor accelerometer values held locally; on failure a message box blocks
                // this thread until dismissed and the status drops to CONNECTED, so the main loop
                // below never runs and the method goes straight to stopping the base.
                bool calOK = CsvLoaders.LoadCalCsv(ws_1.CalibrationFileName, ref this.MxCal, ref this.MyCal, ref this.MzCal, ref AxCal, ref AyCal, ref AzCal);
                if (!calOK)
                {
                    MessageBox.Show("Error in Calibration File");
                    config.RunStatus = SdkConfigParams.Status.CONNECTED;
                }

                for (int i1 = 0; i1 < mOrientationFilters.Length; ++i1)
                {
                    // Only slots that are paired and of type 11 get their filter enabled and
                    // calibrated; filters for the other slots are still created and still receive
                    // samples in the loop.
                    if ((m_ws.sensors[i1].sensorID != 0 || m_ws.sensors[i1].sensorFw != 0) && m_ws.sensorInfo[0][i1].Type == 11)
                    {
                        mOrientationFilters[i1].Enabled = true;
                        mOrientationFilters[i1].AddCalibrationRoutine(new AccCalibration(AxCal[i1], AyCal[i1], AzCal[i1]));
                        mOrientationFilters[i1].AddCalibrationRoutine(new GyroCalibration());
                        mOrientationFilters[i1].AddCalibrationRoutine(new MagCalibration(this.MxCal[i1].ToArray(), this.MyCal[i1].ToArray(), this.MzCal[i1].ToArray()));
                        mOrientationFilters[i1].InitCalibration();
                    }
                }
            }

#endregion
            // RawData follows the 4*i layout, RawDataImu the 10*i layout and Output the 5*i layout
            // described at the channel count constants.
            var RawData = Enumerable.Range(0, CHANNEL_COUNT).Select(i => new List<float>()).ToArray();
            var RawDataImu = Enumerable.Range(0, CHANNEL_COUNT_IMU).Select(i => new List<float>()).ToArray();

            var Output = Enumerable.Range(0, CHANNEL_COUNT_FILT).Select(i => new List<double>()).ToArray();
            var Orient = Enumerable.Range(0, 16 * 2).Select(i => new List<double>()).ToArray();
            var Frames = Enumerable.Range(0, CHANNEL_COUNT).Select(i => new List<Frame>()).ToArray();
            var Frames_Imu = Enumerable.Range(0, CHANNEL_COUNT).Select(i => new List<Frame>()).ToArray();


            //Main sending loop for the connection
            while (config.RunStatus == SdkConfigParams.Status.RUNNING && config.Master)
            {
			    // With DecreaseCpuLoad set, each pass waits 50 ms before reading.
			    if (WSSettingsManager.Get().Settings[0].DecreaseCpuLoad)
			    {
				    Thread.Sleep(50);
			    }
                // Every pass starts from empty lists, so the counts and byte arrays below cover
                // only the samples of this pass.
                for (int i = 0; i < Frames.Length; ++i)
                {
                    Frames[i] = new List<Frame>();
                    RawData[i] = new List<float>();
                }
                for (int i = 0; i < RawDataImu.Length; ++i)
                {
                    RawDataImu[i] = new List<float>();
                }
                for (int i = 0; i < Output.Length; ++i)
                {
                    Output[i] = new List<double>();
                }
                for (int i = 0; i < Orient.Length; ++i)
                {
                    Orient[i] = new List<double>();
                }

                bool read;

                // read is false when the base read fails; it is acted on only after sending, and
                // only in passes that produced EMG samples.
                read = m_ws.GetRawData(Frames);

                // Each sensor's frames are also appended to Frames_Imu, so the IMU parse and the
                // 10-bit parse below each get a list holding these frames.
                for (int i = 0; i < 16; ++i)
                {
                    for (int j = 0; j < Frames[i].Count; j += 1)
                    {
                        Frames_Imu[i].Add(Frames[i][j]);
                    }
                }

                 //Parses the telegram for each sensor and stores it in the buffer.  
                int maxCountEmg = 0;
                for (int i = 0; i < 16; ++i)
                {
                    // Per sensor, the IMU parse fills the ten 10*i lists and the 10-bit parse the
                    // four 4*i lists; with upsampling on, the 10*i list is resampled from 1111.11
                    // Hz and the 4*i list from 1925.93 Hz, each through that sensor's own filter.
                    WS.ParseImuSdk(m_ws.sensors[i], Frames_Imu[i], RawDataImu[10 * i], RawDataImu[10 * i + 1], RawDataImu[10 * i + 2],
                                RawDataImu[10 * i + 3], RawDataImu[10 * i + 4], RawDataImu[10 * i + 5], RawDataImu[10 * i + 6],
                                RawDataImu[10 * i + 7], RawDataImu[10 * i + 8], RawDataImu[10 * i + 9], m_ws.trigger[0]);

                    if (upsampling)
                    {
                        RawDataImu[10 * i] = WS.UpsampleEMG(1111.1111f, RawDataImu[10 * i], filterUpsampleImu[i]);
                    }

                    WS.Parse10BitFrame(Frames[i], RawData[4 * i], RawData[4 * i + 1], RawData[4 * i + 2], RawData[4 * i + 3], m_ws.sensors[i], m_ws.trigger[0]);
                    if (upsampling)
                    {
                        RawData[4 * i] = WS.UpsampleEMG(1925.9259f, RawData[4 * i], filterUpsample[i]);
                    }
                    // maxCountEmg is the largest EMG sample count of any sensor; a pass where
                    // every count is zero skips processing and sending entirely.
                    maxCountEmg = Math.Max(maxCountEmg, RawData[4 * i].Count);
                }

                if (maxCountEmg != 0)
                {
                    //notifies the collection thread that new trigger information exists
                    m_ws.TriggerHandled();

#region ORIENTATION FILTER

                    if (orientationEnabled)
                    {
                        WSSettings ws_2 = WSSettingsManager.Get().Settings[0];

                        //ORIENTATION CALCULATION
                        //Raw Orientation calculation
                        for (int i = 0; i < 16; ++i)
                        {
                            // One filter update per accelerometer X sample j, with every raw value
                            // divided by its settings gain; the magnetometer lists are read at
                            // j/2, so samples 4 and 5 both use magnetometer sample 2.
                            for (int j = 0; j < RawDataImu[10 * i + 1].Count; ++j)
                            {
                                //Update orientation filter with new numbers
                                //Divide by sensitivity for acc and gyro, microtesla sensitivity for mag
                                //Magnetometer samples arrive at half the rate

                                mOrientationFilters[i].UpdateImFilter(RawDataImu[10 * i + 4][j] / ws_2.ImChannel4Gain[i], //gyroX
                                    RawDataImu[10 * i + 5][j] / ws_2.ImChannel5Gain[i],   //gyroY
                                    RawDataImu[10 * i + 6][j] / ws_2.ImChannel6Gain[i],   //gyroZ
                                    RawDataImu[10 * i + 1][j] / ws_2.ImChannel1Gain[i],   //accX
                                    RawDataImu[10 * i + 2][j] / ws_2.ImChannel2Gain[i],   //accY
                                    RawDataImu[10 * i + 3][j] / ws_2.ImChannel3Gain[i],   //accZ
                                    RawDataImu[10 * i + 7][j / 2] / ws_2.ImChannel7Gain[i],   //magX
                                    RawDataImu[10 * i + 8][j / 2] / ws_2.ImChannel8Gain[i],   //magY
                                    RawDataImu[10 * i + 9][j / 2] / ws_2.ImChannel9Gain[i]); //magZ

                                //Implementation of the rolling average on the quaternions
                                double x, y, z, q;

                                // Because && stops at the first false, the later averages are not
                                // fed on a sample where an earlier one returns false, and the raw
                                // quaternion is output for that sample.
                                if (mOutputX[i].ApproxRollingAverage(mOrientationFilters[i].Quaternion.W) &&
                                    mOutputY[i].ApproxRollingAverage(mOrientationFilters[i].Quaternion.X) &&
                                    mOutputZ[i].ApproxRollingAverage(mOrientationFilters[i].Quaternion.Y) &&
                                    mOutputQ[i].ApproxRollingAverage(mOrientationFilters[i].Quaternion.Z))
                                {
                                    x = mOutputX[i].Average;
                                    y = mOutputY[i].Average;
                                    z = mOutputZ[i].Average;
                                    q = mOutputQ[i].Average;
                                }
                                else
                                {
                                    x = mOrientationFilters[i].Quaternion.W;
                                    y = mOrientationFilters[i].Quaternion.X;
                                    z = mOrientationFilters[i].Quaternion.Y;
                                    q = mOrientationFilters[i].Quaternion.Z;
                                }


                                // Type 0 outputs the converted quaternion plus OfConverged as 0 or
                                // 1; any other type outputs three Euler angles and two zeros, so
                                // each sensor fills five Output lists per sample and the 80-wide
                                // rows packed below stay aligned.
                                if (ws_2.OrientationOutputType == 0)
                                {
                                    double[] q_pr = mCoordinateSys[i].GetQuaternions(new double[] { x, y, z, q });

                                    Output[5 * i + 0].Add(q_pr[0]);
                                    Output[5 * i + 1].Add(q_pr[1]);
                                    Output[5 * i + 2].Add(q_pr[2]);
                                    Output[5 * i + 3].Add(q_pr[3]);

                                    Output[5 * i + 4].Add(Convert.ToDouble((mOrientationFilters[i] as ImFilter).OfConverged));
                                }

                                else
                                {
                                    //PRY
                                    double[] pr = mCoordinateSys[i].GetEulerAngles(new double[] { x, y, z, q });

                                    Output[5 * i + 0].Add(pr[0]);
                                    Output[5 * i + 1].Add(pr[1]);
                                    Output[5 * i + 2].Add(pr[2]);
                                    Output[5 * i + 3].Add(0.0);
                                    Output[5 * i + 4].Add(0.0);
                                }

                            }
                        }
                    }

#endregion
                    // Cleared only in passes that carry EMG samples, so a run started with a start
                    // trigger keeps waitingForTrigger set until the first samples arrive.
                    config.waitingForTrigger = false;
                    #region Post-Parsing

                    WSSettings ws_1 = WSSettingsManager.Get().Settings[0];

                    int countImu = 0, countBytesEmg = 0;
                    int countBytesAcc = 0;
                    int countBytesImu = 0;
                    int countBytesImuQuatFilt = 0;
                    //Calculates number bytes to be sent
                    for (int i = 0; i < 16; ++i)
                    {
                        countBytesEmg += RawData[4 * i].Count;

                        countImu += RawDataImu[10 * i].Count;

                        countBytesImu += RawDataImu[10 * i + 1].Count;
                        countBytesImu += RawDataImu[10 * i + 2].Count;
                        countBytesImu += RawDataImu[10 * i + 3].Count;
                        countBytesImu += RawDataImu[10 * i + 4].Count;
                        countBytesImu += RawDataImu[10 * i + 5].Count;
                        countBytesImu += RawDataImu[10 * i + 6].Count;
                        countBytesImu += RawDataImu[10 * i + 7].Count;
                        // Magnetometer lists are counted twice because the IMU packing without
                        // orientation writes one magnetometer value per accelerometer sample by
                        // reusing index i/2: 10 accelerometer and 5 magnetometer samples give 6 x
                        // 10 + 3 x 2 x 5 = 90 values, nine per row for ten rows.
                        countBytesImu += RawDataImu[10 * i + 7].Count;
                        countBytesImu += RawDataImu[10 * i + 8].Count;
                        countBytesImu += RawDataImu[10 * i + 8].Count;
                        countBytesImu += RawDataImu[10 * i + 9].Count;
                        countBytesImu += RawDataImu[10 * i + 9].Count;

                        countBytesAcc += RawData[4 * i + 1].Count;
                        countBytesAcc += RawData[4 * i + 2].Count;
                        countBytesAcc += RawData[4 * i + 3].Count;

                        //OrientationFilter
                        countBytesImuQuatFilt += Output[5 * i + 0].Count;
                        countBytesImuQuatFilt += Output[5 * i + 1].Count;
                        countBytesImuQuatFilt += Output[5 * i + 2].Count;
                        countBytesImuQuatFilt += Output[5 * i + 3].Count;
                        countBytesImuQuatFilt += Output[5 * i + 4].Count;
                    }

                    //Puts data in format acceptable for the telegram to be sent back
                    byte[] EMGBytes = new byte[countBytesEmg * 4];
                    // Rows are sample-major: for sample i the 16 sensors' values follow one
                    // another, 64 bytes per row. The row count comes from sensor 1's list, so
                    // every sensor is expected to hold at least that many samples.
                    int pos = 0;
                    for (int i = 0; i < RawData[0].Count; ++i)
                    {
                        for (int j = 0; j < 16; ++j)
                        {
                            // The settings offset is added, the 16-bit range is mapped onto 3.3
                            // and the result divided by the channel gain: raw 65535 with offset 0
                            // and gain 1 gives 3.3, and with gain 1000 gives 0.0033.
                            byte[] d = BitConverter.GetBytes((float)((RawData[4 * j][i] + ws_1.HFChannelOffsets[j]) * 3.3f / 65535f / ws_1.HFChannelGain[j]));

                            // Bytes are reversed only when the client's chosen order differs from
                            // this machine's, so BIG requested on a little-endian machine reverses
                            // every 4-byte float.
                            if ((config.isLittleEndian && !BitConverter.IsLittleEndian) ||
                                (!config.isLittleEndian && BitConverter.IsLittleEndian)
                                )
                            {
                                Array.Reverse(d);
                            }

                            Array.Copy(d, 0, EMGBytes, pos, 4);
                            pos += 4;
                        }
                    }

                    byte[] IMUBytes = new byte[countImu * 4];

                    int posImu = 0;
                    for (int i = 0; i < RawDataImu[0].Count; ++i)
                    {
                        for (int j = 0; j < 16; ++j)
                        {
                            // The IMU high-rate channel uses ImuEmgGain and no offset, packed 16
                            // floats per row like the EMG packet.
                            byte[] d_imu = BitConverter.GetBytes((float)((RawDataImu[10 * j][i]) * 3.3f / 65535f / ws_1.ImuEmgGain[j]));

                            if ((config.isLittleEndian && !BitConverter.IsLittleEndian) ||
                                (!config.isLittleEndian && BitConverter.IsLittleEndian)
                                )
                            {
                                Array.Reverse(d_imu);
                            }

                            Array.Copy(d_imu, 0, IMUBytes, posImu, 4);
                            posImu += 4;
                        }
                    }

                    byte[] ACCBytes = new byte[countBytesAcc * 4];
                    pos = 0;
                    for (int i = 0; i < RawData[1].Count; ++i)
                    {
                        // All 64 channels are walked and j % 4 == 0, the EMG slot, is skipped, so
                        // each row holds 48 floats, three per sensor; j = 9 is sensor index 2,
                        // channel 1, scaled with LFChannel1Gain[2] and LFChannel1Offsets[2].
                        for (int j = 0; j < CHANNEL_COUNT; ++j)
                        {
                            if (j % 4 != 0)
                            {
                                float gain = 0.0f, offset = 0.0f;
                                switch (j % 4)
                                {
                                    case 1:
                                        gain = ws_1.LFChannel1Gain[j / 4];
                                        offset = ws_1.LFChannel1Offsets[j / 4];
                                        break;
                                    case 2:
                                        gain = ws_1.LFChannel2Gain[j / 4];
                                        offset = ws_1.LFChannel2Offsets[j / 4];
                                        break;
                                    case 3:
                                        gain = ws_1.LFChannel3Gain[j / 4];
                                        offset = ws_1.LFChannel3Offsets[j / 4];
                                        break;
                                }
                                byte[] d = BitConverter.GetBytes((float)((RawData[j][i] + offset) * 3.3f / 65535f / gain));

                                if ((config.isLittleEndian && !BitConverter.IsLittleEndian) ||
                                    (!config.isLittleEndian && BitConverter.IsLittleEndian)
                                    )
                                {
                                    Array.Reverse(d);
                                }

                                Array.Copy(d, 0, ACCBytes, pos, 4);
                                pos += 4;
                            }
                        }
                    }

                    // The size follows whichever branch below fills the array: 80 floats per row
                    // of Output with orientation on, otherwise 144 per row of scaled IMU values.
                    byte[] IMUQuatBytesFilt = new byte[((orientationEnabled) ? countBytesImuQuatFilt : countBytesImu) * 4];


                    posImu = 0;

                    if (orientationEnabled)
                    {
                        // Output values are already in their final units and are only narrowed to
                        // float before the byte-order step.
                        for (int i = 0; i < Output[0].Count; ++i)
                        {
                            for (int j = 0; j < CHANNEL_COUNT_FILT; ++j)
                            {
                                byte[] d_imu = BitConverter.GetBytes((float)(Output[j][i]));

                                if ((config.isLittleEndian && !BitConverter.IsLittleEndian) ||
                                    (!config.isLittleEndian && BitConverter.IsLittleEndian))
                                {
                                    Array.Reverse(d_imu);
                                }
                                Array.Copy(d_imu, 0, IMUQuatBytesFilt, posImu, 4);
                                posImu += 4;
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < RawDataImu[1].Count; ++i)
                        {
                            for (int j = 0; j < CHANNEL_COUNT_IMU; ++j)
                            {
                                // The 10*i slot is skipped; accelerometer and gyro use sample i
                                // and magnetometer sample i/2, each divided by its ImChannel gain,
                                // giving nine floats per sensor per row.
                                if (j % 10 != 0)
                                {
                                    float gain = 0.0f;
                                    switch (j % 10)
                                    {
                                        case 1:
                                            gain = ws_1.ImChannel1Gain[j / 10];
                                            break;
                                        case 2:
                                            gain = ws_1.ImChannel2Gain[j / 10];
                                            break;
                                        case 3:
                                            gain = ws_1.ImChannel3Gain[j / 10];
                                            break;
                                        case 4:
                                            gain = ws_1.ImChannel4Gain[j / 10];
                                            break;
                                        case 5:
                                            gain = ws_1.ImChannel5Gain[j / 10];
                                            break;
                                        case 6:
                                            gain = ws_1.ImChannel6Gain[j / 10];
                                            break;
                                        case 7:
                                            gain = ws_1.ImChannel7Gain[j / 10];
                                            break;
                                        case 8:
                                            gain = ws_1.ImChannel8Gain[j / 10];
                                            break;
                                        case 9:
                                            gain = ws_1.ImChannel9Gain[j / 10];
                                            break;
                                    }

                                    switch (j % 10)
                                    {
                                        case 0: continue;
                                        case 1: // All of acc
                                        case 2:
                                        case 3:
                                        case 4: // All of gyro.
                                        case 5:
                                        case 6:
                                            byte[] d_imu = BitConverter.GetBytes((float)(RawDataImu[j][i] / gain));
                                            if (config.isLittleEndian && !BitConverter.IsLittleEndian ||
                                                !config.isLittleEndian && BitConverter.IsLittleEndian)
                                            { Array.Reverse(d_imu); }
                                            Array.Copy(d_imu, 0, IMUQuatBytesFilt, posImu, 4);
                                            posImu += 4;
                                            break;
                                        case 7: // all of mag
                                        case 8:
                                        case 9:
                                            d_imu = BitConverter.GetBytes((float)(RawDataImu[j][i / 2] / gain));
                                            if (config.isLittleEndian && !BitConverter.IsLittleEndian ||
                                                !config.isLittleEndian && BitConverter.IsLittleEndian)
                                            { Array.Reverse(d_imu); }
                                            Array.Copy(d_imu, 0, IMUQuatBytesFilt, posImu, 4);
                                            posImu += 4;
                                            break;
                                    }
                                }
                            }
                        }
                    }

                    byte[] IMUQuatBytes = new byte[countBytesImuQuatFilt * 4];
                    pos = 0;

                    for (int i = 0; i < Output[0].Count; ++i)
                    {
                        for (int j = 0; j < CHANNEL_COUNT; ++j)
                        {
                            byte[] d_imu = BitConverter.GetBytes(Output[j][i]);

                            if ((config.isLittleEndian && !BitConverter.IsLittleEndian) ||
                         (!config.isLittleEndian && BitConverter.IsLittleEndian))
                            {
                                Array.Reverse(d_imu);
                            }
                            Array.Copy(d_imu, 0, IMUQuatBytes, pos, 4);
                            pos += 4;
                        }
                    }

                    #endregion
                    //Sends the data

                    try
                    {
                        lock (clients_syncroot)
                        {
                            // BeginWrite queues each packet without waiting, and one byte array
                            // goes to every client of a port. A client that throws and no longer
                            // reports Connected is removed and i stepped back, so the next client
                            // is not skipped; one that throws but still reports Connected stays.
                            for (int i = 0; i < clients_emg.Count; i++)
                            {
                                try
                                {
                                    clients_emg[i].GetStream().BeginWrite(EMGBytes, 0, EMGBytes.Length, null, null);
                                }
                                catch (Exception ex)
                                {
                                    if (!clients_emg[i].Connected)
                                    {
                                        clients_emg.RemoveAt(i);
                                        i--;
                                    }
                                    Trace.WriteLine("Error writing to socket (EMG data): " + ex.Message);
                                }
                            }
                            for (int i = 0; i < clients_acc.Count; i++)
                            {
                                try
                                {
                                    clients_acc[i].GetStream().BeginWrite(ACCBytes, 0, ACCBytes.Length, null, null);
                                }
                                catch (Exception ex)
                                {
                                    if (!clients_acc[i].Connected)
                                    {
                                        clients_acc.RemoveAt(i);
                                        i--;
                                    }
                                    Trace.WriteLine("Error writing to socket (ACC data): " + ex.Message);
                                }
                            }

                            for (int i = 0; i < clients_ImuEmg.Count; i++)
                            {
                                try
                                {
                                    clients_ImuEmg[i].GetStream().BeginWrite(IMUBytes, 0, IMUBytes.Length, null, null);
                                }
                                catch (Exception ex)
                                {
                                    if (!clients_ImuEmg[i].Connected)
                                    {
                                        clients_ImuEmg.RemoveAt(i);
                                        i--;
                                    }
                                    Trace.WriteLine("Error writing to socket (IMU emg data): " + ex.Message);
                                }
                            }

                            for(int i = 0; i < clients_ImuAux.Count; i++)
                            {
                                try
                                {
                                    clients_ImuAux[i].GetStream().BeginWrite(IMUQuatBytesFilt, 0, IMUQuatBytesFilt.Length, null, null);
                                }
                                catch (Exception ex)
                                {
                                    if (!clients_ImuAux[i].Connected)
                                    {
                                        clients_ImuAux.RemoveAt(i);
                                        i--;
                                    }
                                    Trace.WriteLine("Error writing to socket (Imu aux data): " + ex.Message);
                                }
                            }

                            // With no data clients left on any port the run drops to CONNECTED,
                            // the loop ends and the base is stopped.
                            if (clients_emg.Count == 0 && clients_acc.Count == 0 && clients_ImuEmg.Count == 0 && clients_ImuAux.Count == 0)
                            {
                                config.RunStatus = SdkConfigParams.Status.CONNECTED;
                            }
                        }
                    }
                    catch (SocketException)
                    {
                        config.RunStatus = SdkConfigParams.Status.CONNECTED;
                    }

                    //Runs if quesiton from Base read fails.
                    if (!read)
                    {
                        config.RunStatus = SdkConfigParams.Status.CONNECTED;
                        byte[] replyBuffer = Encoding.ASCII.GetBytes("STOPPED" + COMMAND_TERMINATOR);
                        config.commClient.GetStream().Write(replyBuffer, 0, replyBuffer.Length);
                    }
                }
            }
            Trace.WriteLine("Leaving data collection thread...");

            //Once disconnect is sent, the base is stopped
            lock (m_ws)
            {
                m_ws.StopBase();
                m_ws.StartMonitorMode();
            }
        }

        #region Saves data to csv
        /// <summary>
        /// Appends scaled IMU and orientation rows to Test.csv; RawData must follow the 10*j IMU
        /// layout and Orient the 5*j layout, and only the first four Orient lists of each sensor
        /// are written.
        /// </summary>
        public void SaveRawCsv(List<float>[] RawData, List<double>[] Orient)
        {

            // The separator is the current culture's list separator, such as ";" in cultures that
            // use a decimal comma, so the columns split correctly when the file is opened under
            // that culture.
            string sep = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name).TextInfo.ListSeparator;
            StringBuilder stringToFile = new StringBuilder();

            try
            {
                // The 13-column header per sensor is written once per instance, guarded by
                // selected; each column name ends with the 0-based sensor index, e.g. ACCX0.
                if (!selected){
                for (int i = 0; i < 16; ++i)
                {
                    //Index header with Paired Sensors and AGM type
                    stringToFile.Append("ACCX" + i + sep);
                    stringToFile.Append("ACCY" + i + sep);
                    stringToFile.Append("ACCZ" + i + sep);
                    stringToFile.Append("GYROX" + i + sep);
                    stringToFile.Append("GYROY" + i + sep);
                    stringToFile.Append("GYROZ" + i + sep);
                    stringToFile.Append("MAGX" + i + sep);
                    stringToFile.Append("MAGY" + i + sep);
                    stringToFile.Append("MAGZ" + i + sep);
                    stringToFile.Append("Orientation1" + i + sep);
                    stringToFile.Append("Orientation2" + i + sep);
                    stringToFile.Append("Orientation3" + i + sep);
                    stringToFile.Append("Orientation4" + i + sep);

                }
                stringToFile.Append(Environment.NewLine);
                    selected = true;
                }
                // One line per accelerometer X sample of sensor 1, with magnetometer columns read
                // at i/2 and every IMU value divided by its settings gain. An exception, such as a
                // shorter list, shows a message box, and the text built up to that point is still
                // appended.
                for (int i = 0; i < RawData[1].Count; ++i)
                {
                    for (int j = 0; j < 16; ++j)
                    {
                        stringToFile.Append(RawData[10 * j + 1][i] / WSSettingsManager.Get().Settings[0].ImChannel1Gain[j] + sep);
                        stringToFile.Append(RawData[10 * j + 2][i] / WSSettingsManager.Get().Settings[0].ImChannel2Gain[j] + sep);
                        stringToFile.Append(RawData[10 * j + 3][i] / WSSettingsManager.Get().Settings[0].ImChannel3Gain[j] + sep);
                        stringToFile.Append(RawData[10 * j + 4][i] / WSSettingsManager.Get().Settings[0].ImChannel4Gain[j] + sep);
                        stringToFile.Append(RawData[10 * j + 5][i] / WSSettingsManager.Get().Settings[0].ImChannel5Gain[j] + sep);
                        stringToFile.Append(RawData[10 * j + 6][i] / WSSettingsManager.Get().Settings[0].ImChannel6Gain[j] + sep);
                        stringToFile.Append(RawData[10 * j + 7][i / 2] / WSSettingsManager.Get().Settings[0].ImChannel7Gain[j] + sep);
                        stringToFile.Append(RawData[10 * j + 8][i / 2] / WSSettingsManager.Get().Settings[0].ImChannel8Gain[j] + sep);
                        stringToFile.Append(RawData[10 * j + 9][i / 2] / WSSettingsManager.Get().Settings[0].ImChannel9Gain[j] + sep);

                        stringToFile.Append(Orient[5 * j][i] + sep);
                        stringToFile.Append(Orient[5 * j + 1][i] + sep);
                        stringToFile.Append(Orient[5 * j + 2][i] + sep);
                        stringToFile.Append(Orient[5 * j + 3][i] + sep);
                    }

                    stringToFile.Append(Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            // This local hides the userTmpPath field, so the CSV is written next to the executable
            // rather than into the temp folder.
            string userTmpPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

            File.AppendAllText(userTmpPath + "\\Test.csv", stringToFile.ToString());
        }
        #endregion
        #endregion

        private void writeCallback(IAsyncResult ar)
        {
        }

    }
}
