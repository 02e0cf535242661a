/*
 * Provides the fixtures the tests share. TrignoHome prepares a private home folder and five free
 * loopback ports in the process-wide settings, and can start the SDK server on that home.
 * SdkClient and DataPort speak to the command and data ports over TCP. Ui runs window code on an
 * STA thread and reaches into controls and private fields. A test creates its TrignoHome first,
 * since the window, server and clients then read the settings and TRIGNO_HOME it sets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DF.Trigno;
using Xunit;

// TRIGNO_HOME and the settings are per process: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SensorBaseControl.Tests
{
    // A temporary Trigno home holding the sample base (or the given hardware), its SDK ports free ones.
    internal sealed class TrignoHome : IDisposable
    {
        /// <summary>
        /// A new GUID per home keeps the folders of successive tests apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "trigno-" + Guid.NewGuid().ToString("N"));

        public TrignoHome(string hardware = null)
        {
            Directory.CreateDirectory(Folder);
            // The given hardware text, or else the sample TrignoBase.xml beside the test binaries,
            // becomes the base this home simulates.
            File.WriteAllText(HardwareFile, hardware ?? File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrignoBase.xml")));
            // Process-wide and not reset by Dispose; the next TrignoHome overwrites it.
            Environment.SetEnvironmentVariable("TRIGNO_HOME", Folder);
            // All five listeners are bound before any is stopped, so the system hands out five
            // different free ports. They are then released so the program can bind them itself.
            TcpListener[] listeners = Enumerable.Range(0, 5).Select(i => new TcpListener(IPAddress.Loopback, 0)).ToArray();
            foreach (TcpListener listener in listeners) listener.Start();
            int[] ports = listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray();
            foreach (TcpListener listener in listeners) listener.Stop();
            Settings.CommandPort = ports[0];
            Settings.HFDataPort = ports[1];
            Settings.LFDataPort = ports[2];
            Settings.ImuEmgDataPort = ports[3];
            Settings.ImuAuxDataPort = ports[4];
            // Saves settings set 0, with the new ports, into the home just created.
            WSSettingsManager.Get().SaveSettings(true, 0);
        }

        public string HardwareFile
        {
            get { return Path.Combine(Folder, "TrignoBase.xml"); }
        }

        public WSSettings Settings
        {
            // Looked up from the manager on each use, so it is whatever settings object the
            // manager holds at that moment.
            get { return WSSettingsManager.Get().Settings[0]; }
        }

        // the program's own server on this home's simulated base
        public TrignoSdkServer StartServer(out WS ws)
        {
            // The base enters monitor mode before the server is built on it. Tests keep the WS to
            // inspect the base and discard the returned server.
            ws = new WS();
            ws.ReportSensorUsageInfo();
            ws.StartMonitorMode();
            TrignoSdkServer server = new TrignoSdkServer(ws);
            server.version = "2.6.9";
            return server;
        }

        public void Dispose()
        {
            // Deletes the folder recursively, together with the settings and hardware files
            // written during the test.
            Directory.Delete(Folder, true);
        }
    }

    // A client of the SDK command port.
    internal sealed class SdkClient : IDisposable
    {
        private readonly TcpClient m_client = new TcpClient();
        public readonly string Greeting;

        public SdkClient(int port)
        {
            // Retries a refused connect every 50 ms for up to 5 s, then rethrows the last
            // SocketException. The constructor returns only after the greeting has been read.
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    m_client.Connect(IPAddress.Loopback, port);
                    break;
                }
                catch (SocketException)
                {
                    if (waited.ElapsedMilliseconds > 5000) throw;
                    Thread.Sleep(50);
                }
            }
            // Each read blocks for at most 10 s, so a missing reply fails the test instead of
            // hanging it.
            m_client.ReceiveTimeout = 10000;
            Greeting = Read();
        }

        public string Send(string command)
        {
            // Commands end with a blank line, like replies.
            byte[] bytes = Encoding.ASCII.GetBytes(command + "\r\n\r\n");
            m_client.GetStream().Write(bytes, 0, bytes.Length);
            return Read();
        }

        // one reply, without its blank line
        public string Read()
        {
            // Reads one byte at a time, each taken as a char, until the text ends in \r\n\r\n,
            // then drops those four characters, so 'OK\r\n\r\n' gives 'OK'. Reading single bytes
            // leaves any following message unread for the next call.
            StringBuilder reply = new StringBuilder();
            while (!reply.ToString().EndsWith("\r\n\r\n"))
            {
                int b = m_client.GetStream().ReadByte();
                // End of stream before the terminator throws, with the partial text in the
                // message.
                if (b < 0) throw new IOException("connection closed after '" + reply + "'");
                reply.Append((char)b);
            }
            return reply.ToString(0, reply.Length - 4);
        }

        public void Dispose()
        {
            m_client.Close();
        }
    }

    // A client of an SDK data port: rows of float32, 16 sensors interleaved.
    internal sealed class DataPort : IDisposable
    {
        private readonly TcpClient m_client = new TcpClient();

        public DataPort(int port)
        {
            // A single attempt, so the port must already be listening.
            m_client.Connect(IPAddress.Loopback, port);
            m_client.ReceiveTimeout = 10000;
        }

        public int Available
        {
            get { return m_client.Available; }
        }

        // the next row of the given number of floats
        public float[] Row(int floats, bool bigEndian = false)
        {
            // Loops because one read may return fewer bytes than asked; a row of 16 floats needs
            // 64 bytes.
            byte[] bytes = new byte[4 * floats];
            for (int read = 0, n; read < bytes.Length; read += n)
            {
                n = m_client.GetStream().Read(bytes, read, bytes.Length - read);
                if (n == 0) throw new IOException("data port closed");
            }
            // Swaps only when the requested order differs from this machine's. On a little-endian
            // machine, bigEndian true reverses each 4-byte group.
            if (bigEndian == BitConverter.IsLittleEndian)
            {
                for (int i = 0; i < floats; i++) Array.Reverse(bytes, 4 * i, 4);
            }
            return Enumerable.Range(0, floats).Select(i => BitConverter.ToSingle(bytes, 4 * i)).ToArray();
        }

        // the last whole row received so far (waits for one)
        public float[] Latest(int floats, bool bigEndian = false)
        {
            // Blocks for one row, then keeps reading while a whole row is buffered. Rows stay
            // aligned only as long as every earlier read on this port took whole rows.
            float[] row = Row(floats, bigEndian);
            while (m_client.Available >= 4 * floats) row = Row(floats, bigEndian);
            return row;
        }

        // reads until the port is quiet for 300 ms; the number of bytes read
        public long Drain()
        {
            long total = 0;
            byte[] buffer = new byte[65536];
            Stopwatch quiet = Stopwatch.StartNew(), waited = Stopwatch.StartNew();
            // Fails if bytes keep arriving for 5 s. The returned byte count is what the rate test
            // turns into rows.
            while (quiet.ElapsedMilliseconds < 300)
            {
                Assert.True(waited.ElapsedMilliseconds < 5000, "the data do not stop");
                if (m_client.Available == 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                total += m_client.GetStream().Read(buffer, 0, buffer.Length);
                quiet.Restart();
            }
            return total;
        }

        public void Dispose()
        {
            m_client.Close();
        }
    }

    internal static class Ui
    {
        // Runs body on an STA thread; while a modal dialog is open, each 100 ms it goes to onDialog.
        public static void Run(Action body, Action<Form> onDialog = null)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                // A Windows Forms timer ticks from this thread's message loop. It therefore fires
                // during Pump's DoEvents and inside a modal dialog's own loop, which is how
                // onDialog reaches dialogs while body waits in ShowDialog.
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    timer.Tick += (sender, e) =>
                    {
                        // The open modal forms are copied first, because onDialog may close one
                        // and change OpenForms.
                        foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray()) onDialog?.Invoke(dialog);
                    };
                    timer.Start();
                    try
                    {
                        body();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                }
            });
            // Windows Forms needs an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000), "the window thread hangs");
            // The body's exception is rethrown on the test thread, keeping its stack trace.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        // lets the window handle its messages for a while
        public static void Pump(int milliseconds)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (waited.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all descendants. No match throws from First, and a control of another type
            // throws from the cast.
            return (T)parent.Controls.Find(name, true).First();
        }

        public static T Field<T>(object owner, string name)
        {
            // Finds only non-public instance fields declared on the object's own type.
            return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(owner);
        }
    }
}
