/*
 * Drives the SDK server end to end. Each test builds a temporary home on the simulated base and
 * starts either the server or the window. It then talks to the command port through SdkClient and
 * reads the data ports through DataPort. Command exchanges are request/reply strings. Data ports
 * are read as raw float rows, whose size, values, byte order and rate are checked. Window tests
 * run the form on Ui.Run's STA thread and read its state from named controls, image tags and its
 * private status timer. Every test builds a new home, so each starts on a fresh folder and fresh
 * ports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using DF.Trigno;
using Xunit;

namespace SensorBaseControl.Tests
{
    public class StreamingTests
    {
        // floats per row on the EMG, ACC, IMU EMG and IMU AUX ports
        private static readonly int[] RowSizes = { 16, 48, 16, 144 };

        /// <summary>
        /// Runs once per byte order. ENDIANNESS? must echo the word given to ENDIAN, so the same
        /// string also picks the order used to decode the rows.
        /// </summary>
        [Theory]
        [InlineData("LITTLE")]
        [InlineData("BIG")]
        public void StartSendsTheCountsOverTheGainsOnTheFourPortsInTheByteOrderChosenAndStopEndsIt(string endian)
        {
            using (TrignoHome home = new TrignoHome())
            {
                // The server starts before any client connects. DataPort makes a single connection
                // attempt, unlike SdkClient, which retries.
                home.StartServer(out WS ws);
                using (SdkClient client = new SdkClient(home.Settings.CommandPort))
                {
                    // The ports are opened in the order of RowSizes, so ports[p] is decoded with
                    // RowSizes[p] floats per row in AssertPortsCarryTheCounts.
                    DataPort[] ports = new[] { home.Settings.HFDataPort, home.Settings.LFDataPort, home.Settings.ImuEmgDataPort, home.Settings.ImuAuxDataPort }
                        .Select(p => new DataPort(p)).ToArray();
                    Assert.Equal("OK", client.Send("ENDIAN " + endian));
                    Assert.Equal(endian, client.Send("ENDIANNESS?"));
                    Thread.Sleep(100);
                    Assert.Equal("OK", client.Send("START"));
                    AssertPortsCarryTheCounts(home, ports, endian == "BIG");
                    Assert.Equal("OK", client.Send("STOP"));
                    // Draining one port proves the stream stops within 5 s. The other ports are
                    // closed with whatever they still hold.
                    ports[0].Drain();
                    // monitor mode: the radio on, no data collected
                    Assert.True(ws.InMonitorMode());
                    // Sixteen empty lists for GetRawData to fill. If the first list stays empty
                    // after 100 ms, the stopped base is collecting nothing.
                    List<Frame>[] frames = Enumerable.Range(0, 16).Select(i => new List<Frame>()).ToArray();
                    Thread.Sleep(100);
                    ws.GetRawData(frames);
                    Assert.Empty(frames[0]);
                    foreach (DataPort port in ports) port.Dispose();
                }
            }
        }

        [Fact]
        public void UpsampleOnGivesEmgAt2000HzAndOffAt1925_9Hz()
        {
            using (TrignoHome home = new TrignoHome())
            {
                home.StartServer(out WS _);
                using (SdkClient client = new SdkClient(home.Settings.CommandPort))
                using (DataPort emg = new DataPort(home.Settings.HFDataPort))
                using (DataPort acc = new DataPort(home.Settings.LFDataPort))
                {
                    Thread.Sleep(100);
                    // OFF runs first. Each pass drains both ports after STOP, so the next pass
                    // counts only its own second of data.
                    foreach (string upsample in new[] { "OFF", "ON" })
                    {
                        Assert.Equal("OK", client.Send("UPSAMPLE " + upsample));
                        Assert.Equal("UPSAMPLING " + upsample, client.Send("UPSAMPLING?"));
                        Assert.Equal("OK", client.Send("START"));
                        Thread.Sleep(1000);
                        Assert.Equal("OK", client.Send("STOP"));
                        // EMG samples per ACC sample, the ACC port's rate being 148.1 Hz
                        double rate = emg.Drain() / 4 / 16 / (acc.Drain() / 4 / 48.0) * 148.148148;
                        // Drain returns bytes. EMG bytes / 4 / 16 gives EMG rows, with integer
                        // division dropping a partial row, and ACC bytes / 4 / 48.0 gives ACC
                        // rows. For example, 128000 EMG bytes are 2000 rows and 28416 ACC bytes
                        // are 148 rows, so 2000 / 148 * 148.148148 ≈ 2002 Hz, inside the ON range
                        // of 1990 to 2010.
                        Assert.InRange(rate, upsample == "ON" ? 1990 : 1920, upsample == "ON" ? 2010 : 1932);
                    }
                }
            }
        }

        [Fact]
        public void QuitWhileStreamingSaysByeAndClosesTheConnection()
        {
            using (TrignoHome home = new TrignoHome())
            {
                home.StartServer(out WS _);
                using (SdkClient client = new SdkClient(home.Settings.CommandPort))
                using (DataPort emg = new DataPort(home.Settings.HFDataPort))
                {
                    Assert.Equal("OK", client.Send("START"));
                    // Waiting for a first EMG row makes sure the stream is running when QUIT
                    // arrives.
                    emg.Row(16);
                    Assert.Equal("BYE", client.Send("QUIT"));
                    // The message comes from SdkClient.Read, which throws once the server closes
                    // the socket instead of sending another reply.
                    Assert.StartsWith("connection closed", Assert.Throws<IOException>(() => client.Read()).Message);
                    // Ending the command connection must also end the data stream; Drain fails if
                    // data keep coming for 5 s.
                    emg.Drain();
                }
            }
        }

        [Fact]
        public void TriggersHoldTheDataUntilTheStartPulseAndStopThemAtTheStopPulse()
        {
            // The sample hardware's Trigger element is replaced by one with Start 0.6 and Stop
            // 1.2. The pattern matches within a single line, since '.' does not cross line breaks.
            using (TrignoHome home = new TrignoHome(Regex.Replace(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrignoBase.xml")), "<Trigger .*/>", "<Trigger Start=\"0.6\" Stop=\"1.2\" />")))
            {
                home.StartServer(out WS _);
                using (SdkClient client = new SdkClient(home.Settings.CommandPort))
                using (DataPort emg = new DataPort(home.Settings.HFDataPort))
                {
                    // The trigger in the hardware file does not set the SDK's trigger flags: both
                    // read OFF until they are turned on by command.
                    Assert.Equal("START OFF STOP OFF", client.Send("TRIGGER?"));
                    Assert.Equal("OK", client.Send("TRIGGER START ON"));
                    Assert.Equal("OK", client.Send("TRIGGER STOP ON"));
                    Assert.Equal("START ON STOP ON", client.Send("TRIGGER?"));
                    Stopwatch clock = Stopwatch.StartNew();
                    Assert.Equal("OK", client.Send("START"));
                    // Row blocks until the first EMG row arrives. With the start trigger armed,
                    // that row may only come between the two pulses, timed from just before START.
                    emg.Row(16);
                    Assert.InRange(clock.Elapsed.TotalSeconds, 0.6, 1.2);
                    // STOPPED arrives unasked on the command port, so it is read directly rather
                    // than through Send.
                    Assert.Equal("STOPPED", client.Read());
                    Assert.True(clock.Elapsed.TotalSeconds >= 1.2);
                    emg.Drain();
                }
            }
        }

        [Fact]
        public void WindowShowsTheRemoteUserStreamingAndTheTrigger()
        {
            using (TrignoHome home = new TrignoHome())
            {
                // the icons are identical blank placeholders: the program's resources hand them out named
                Assembly program = typeof(BaseControlWindow).Assembly;
                // The designer-generated Resources class caches its ResourceManager in the static
                // resourceMan field. Setting it before the window is built makes the window's
                // images come from NamedImages, so the icons can be told apart by their Tag below.
                program.GetType("SensorBaseControl.Properties.Resources").GetField("resourceMan", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new NamedImages(program));
                Ui.Run(() =>
                {
                    BaseControlWindow window = new BaseControlWindow();
                    window.Show();
                    PictureBox streaming = Ui.Find<PictureBox>(window, "pictureBoxSdkStreaming"), trigger = Ui.Find<PictureBox>(window, "pictureBoxSdkTrigger");
                    using (SdkClient client = new SdkClient(home.Settings.CommandPort))
                    using (DataPort emg = new DataPort(home.Settings.HFDataPort))
                    {
                        // An open command connection shows as one remote user once the status
                        // timer has ticked.
                        NextTick(window);
                        Assert.Equal("Remote (1 user)", Ui.Find<Label>(window, "labelRunning").Text);
                        Assert.Equal("sdk_datastream_off", streaming.Image.Tag);
                        Assert.Equal("OK", client.Send("TRIGGER START ON"));
                        Assert.Equal("OK", client.Send("START"));
                        // Pumping and then waiting for a tick lets the window both handle START
                        // and refresh its icons.
                        Ui.Pump(100);
                        NextTick(window);
                        Assert.Equal("sdk_datastream_on", streaming.Image.Tag);
                        Assert.Equal("sdk_trigger_armed", trigger.Image.Tag);
                        // Once EMG data flow, the armed trigger shows as received at the next
                        // tick.
                        emg.Row(16);
                        NextTick(window);
                        Assert.Equal("sdk_trigger_recv", trigger.Image.Tag);
                    }
                    window.Close();
                });
            }
        }

        [Fact]
        public void ConfigureAndPairDisconnectStreamingClientsAndReconnectLetsThemIn()
        {
            using (TrignoHome home = new TrignoHome())
            {
                Ui.Run(() =>
                {
                    BaseControlWindow window = new BaseControlWindow();
                    window.Show();
                    Button reconnect = Ui.Find<Button>(window, "buttonReconnect");
                    SdkClient client = new SdkClient(home.Settings.CommandPort);
                    // Both buttons run in turn. Each pass starts streaming on the current client,
                    // then the button's action cuts that client off.
                    foreach (Button button in new[] { Ui.Find<Button>(window, "ConfigureButton"), Ui.Find<Button>(window, "buttonPair1") })
                    {
                        Assert.Equal("OK", client.Send("START"));
                        // The click opens a modal dialog. The handler given to Ui.Run confirms
                        // Disconnect?, closes ConfigDialog and cancels PairingWait, so
                        // PerformClick returns.
                        button.PerformClick();
                        Assert.StartsWith("connection closed", Assert.Throws<IOException>(() => client.Read()).Message);
                        client.Dispose();
                        Assert.True(reconnect.Visible);
                        // The new connection runs on a pool thread, because SdkClient's
                        // constructor blocks until the greeting arrives or its 5 s of connect
                        // retries run out. Still pending after 500 ms shows that clients are kept
                        // out until Reconnect is pressed.
                        Task<SdkClient> waiting = Task.Run(() => new SdkClient(home.Settings.CommandPort));
                        Ui.Pump(500);
                        Assert.False(waiting.IsCompleted);
                        reconnect.PerformClick();
                        // After Reconnect the connection must complete within 5 s, and it becomes
                        // the client for the next pass. A failed connect would surface here as an
                        // exception from Wait.
                        Assert.True(waiting.Wait(5000));
                        Assert.False(reconnect.Visible);
                        client = waiting.Result;
                    }
                    client.Dispose();
                    window.Close();
                }, dialog =>
                {
                    // Called every 100 ms for each open modal form, so a dialog still open after
                    // one press is pressed again.
                    if (dialog.Text == "Disconnect?") dialog.DialogResult = DialogResult.OK;
                    else if (dialog is ConfigDialog) Ui.Find<Button>(dialog, "CloseButton").PerformClick();
                    else if (dialog is PairingWait) Ui.Find<Button>(dialog, "CancelButton").PerformClick();
                });
            }
        }

        // each port's latest row against the program's conversion of the hardware's counts:
        // (count + offset) * 3.3 / 65535 / gain on EMG, ACC and IMU EMG; count / gain on IMU AUX
        private static void AssertPortsCarryTheCounts(TrignoHome home, DataPort[] ports, bool bigEndian)
        {
            // One expected row per port, left at zero where no sensor sits. Empty slots must
            // therefore read exactly 0 under the relative tolerance below.
            float[][] expected = RowSizes.Select(n => new float[n]).ToArray();
            foreach (XElement sensor in XDocument.Load(home.HardwareFile).Root.Element("Base").Elements("Sensor"))
            {
                // Slot is 1-based in the file; s is the 0-based sensor index behind every row
                // offset.
                int s = (int)sensor.Attribute("Slot") - 1, type = (int)sensor.Attribute("Type");
                // Counts is padded with ten zeros so channels up to 9 exist even when the file
                // lists fewer. For example, four counts give 14 values, and channels 4 to 9 expect
                // 0.
                double[] counts = ((string)sensor.Attribute("Counts")).Split(' ').Select(double.Parse).Concat(new double[10]).ToArray();
                Func<int, double> gain = c => WSSettings.GetSensorGain(s, type, c, 0);
                Func<int, double> volts = c => (counts[c] + WSSettings.GetSensorOffset(s, type, c, 0)) * 3.3 / 65535 / gain(c);
                // EMG and IMU EMG both carry channel 0 of each sensor at index s.
                expected[0][s] = expected[2][s] = (float)volts(0);
                // ACC takes channels 1 to 3 at 3 * s + c - 1; slot 3 (s = 2) fills indices 6, 7
                // and 8.
                for (int c = 1; c < 4; c++) expected[1][3 * s + c - 1] = (float)volts(c);
                // IMU AUX takes channels 1 to 9 at 9 * s + c - 1, without offset or the 3.3 /
                // 65535 factor; slot 3 fills indices 18 to 26.
                for (int c = 1; c < 10; c++) expected[3][9 * s + c - 1] = (float)(counts[c] / gain(c));
            }
            // After 300 ms of streaming, each port holds rows for Latest to skip past.
            Thread.Sleep(300);
            for (int p = 0; p < 4; p++)
            {
                // within 0.1 %: the upsampled EMG comes through a float low-pass filter
                float[] row = ports[p].Latest(RowSizes[p], bigEndian);
                // The bounds are ±0.1 % of the expected value, so an expected 0 allows only
                // exactly 0.
                for (int i = 0; i < row.Length; i++) Assert.InRange(row[i], expected[p][i] - Math.Abs(expected[p][i]) * 1e-3, expected[p][i] + Math.Abs(expected[p][i]) * 1e-3);
            }
        }

        // lets the window run until its status timer has ticked
        private static void NextTick(Form window)
        {
            // The handler is added for this wait only and removed after it, so handlers do not
            // pile up across calls. Pump handles messages on the calling thread, which must be the
            // window's own.
            bool ticked = false;
            EventHandler tick = (sender, e) => ticked = true;
            System.Windows.Forms.Timer timer = Ui.Field<System.Windows.Forms.Timer>(window, "timer1");
            timer.Tick += tick;
            Stopwatch waited = Stopwatch.StartNew();
            while (!ticked && waited.ElapsedMilliseconds < 5000) Ui.Pump(20);
            timer.Tick -= tick;
            Assert.True(ticked, "the status timer does not tick");
        }

        // the program's resources, each image tagged with its name
        private sealed class NamedImages : ResourceManager
        {
            public NamedImages(Assembly program) : base("SensorBaseControl.Properties.Resources", program)
            {
            }

            /// <summary>
            /// Tags each image with the name it was asked for; other resources pass through
            /// unchanged.
            /// </summary>
            public override object GetObject(string name)
            {
                object resource = base.GetObject(name);
                if (resource is Image) ((Image)resource).Tag = name;
                return resource;
            }
        }
    }
}
