/*
 * Exercises the window as a user would. Each test builds a temporary home and opens
 * BaseControlWindow on Ui.Run's STA thread. It presses buttons with PerformClick and answers modal
 * dialogs from the onDialog handler. It then checks labels, the window's WS and the files written
 * into the home. Startup failures are checked on the program itself, run as a separate process
 * against the same home and ended through its dialog by a key press. ReadFrames samples the data
 * the base has collected, which tells running from stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DF.Trigno;
using Xunit;

namespace SensorBaseControl.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Two 8-slot bases under one root, for the two-column layout.
        /// </summary>
        private const string TwoBases = @"<TrignoBase>
  <Base Name=""Left"" Date=""2012-03-15"" Serial=""F0 F5 C2"" Firmware=""01 05 00 02 00 03 00 04 00 05"" Slots=""8"" />
  <Base Name=""Right"" Date=""2013-01-02"" Serial=""F0 F5 C3"" Firmware=""01 05 00 02 00 03 00 04 00 05"" Slots=""8"" />
</TrignoBase>";

        // Starts the program itself on home, waits for its dialog titled title and presses Return; its exit code.
        private static int RunToDialog(string title)
        {
            // The child process inherits this process's environment, including the TRIGNO_HOME of
            // the current home.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SensorBaseControl.exe");
            using (Process program = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
            using (Process keys = Process.Start(new ProcessStartInfo("xdotool", "search --sync --name \"" + title + "\" sleep 1 key Return") { UseShellExecute = false }))
            {
                // The key process waits until a window with the given title exists, sleeps one
                // second and presses Return. Both it and the program must exit within 30 s.
                Assert.True(keys.WaitForExit(30000), "no dialog " + title);
                Assert.True(program.WaitForExit(30000), "the program goes on after " + title);
                return program.ExitCode;
            }
        }

        private static List<Frame>[] ReadFrames(WS ws)
        {
            // Sixty-four empty lists for GetRawData to fill; the 50 ms pause lets frames build up
            // first.
            List<Frame>[] frames = Enumerable.Range(0, 64).Select(i => new List<Frame>()).ToArray();
            Thread.Sleep(50);
            ws.GetRawData(frames);
            return frames;
        }

        [Fact]
        public void StartOpensTheWindowOnTheBaseAndServesTheSdk()
        {
            using (TrignoHome home = new TrignoHome())
            {
                Ui.Run(() =>
                {
                    BaseControlWindow window = new BaseControlWindow();
                    window.Show();
                    Ui.Pump(200);
                    Assert.True(window.Visible);
                    Assert.Equal("Evrelix Trigno Control Utility 2.6.9", window.Text);
                    Assert.Equal("Trigno (BID-1234)", Ui.Find<Label>(window, "labelBaseID").Text);
                    Assert.Contains("SID-1021", Ui.Find<Label>(window, "labelSensor1").Text);
                    Assert.Contains("SID-2044", Ui.Find<Label>(window, "labelSensor2").Text);
                    Assert.Contains("(empty)", Ui.Find<Label>(window, "labelSensor3").Text);
                    using (SdkClient client = new SdkClient(home.Settings.CommandPort))
                    {
                        // The greeting is checked exactly as read, trailing space included.
                        Assert.Equal("Delsys Trigno System Digital Protocol Version 2.6.9 ", client.Greeting);
                        // a sensor paired through the SDK shows in its slot
                        client.Send("SENSOR 3 PAIR");
                        Assert.Equal("SENSOR 3 PAIR COMPLETE", client.Read());
                        // The window gets a second of message handling to show the newly paired
                        // sensor.
                        Ui.Pump(1000);
                        Assert.Contains("SID-1500", Ui.Find<Label>(window, "labelSensor3").Text);
                    }
                    window.Close();
                });
            }
        }

        [Fact]
        public void StartRefusesASecondInstanceAndEndsWithoutABase()
        {
            using (TrignoHome home = new TrignoHome())
            {
                // A WS made in this process holds the base, so the started program must show the
                // load error and still exit with code 0.
                new WS();   // this process has the base
                Assert.Equal(0, RunToDialog("Error Loading Trigno Base Driver"));
            }
            // A hardware file with no base leads to the 'No Trigno Base' dialog, also with exit
            // code 0.
            using (TrignoHome home = new TrignoHome("<TrignoBase />"))
            {
                Assert.Equal(0, RunToDialog("No Trigno Base"));
            }
        }

        [Fact]
        public void StartAndStopAnalogRunTheBase()
        {
            using (TrignoHome home = new TrignoHome())
            {
                Ui.Run(() =>
                {
                    BaseControlWindow window = new BaseControlWindow();
                    window.Show();
                    WS ws = Ui.Field<WS>(window, "ws");
                    Button start = Ui.Find<Button>(window, "StartButton"), stop = Ui.Find<Button>(window, "StopButton");
                    Label running = Ui.Find<Label>(window, "labelRunning");

                    // PerformClick runs the handler synchronously, so the label and buttons
                    // already show the running state.
                    start.PerformClick();
                    Assert.Equal("Running", running.Text);
                    Assert.Equal(System.Drawing.Color.LimeGreen, running.BackColor);
                    Assert.False(start.Enabled || Ui.Find<Button>(window, "ConfigureButton").Enabled);
                    Assert.True(stop.Enabled);
                    // Collected frames show the base is running. After Stop none arrive and the
                    // base is back in monitor mode.
                    Assert.NotEmpty(ReadFrames(ws)[0]);

                    stop.PerformClick();
                    Assert.Equal("Stopped", running.Text);
                    Assert.Equal(System.Drawing.Color.Orange, running.BackColor);
                    Assert.True(start.Enabled && !stop.Enabled);
                    Assert.Empty(ReadFrames(ws)[0]);
                    Assert.True(ws.InMonitorMode());
                    window.Close();
                });
            }
        }

        [Fact]
        public void ConfigureSavesTheSettingsAndSendsTheModePinsToTheBase()
        {
            using (TrignoHome home = new TrignoHome())
            {
                object edited = null;
                Ui.Run(() =>
                {
                    BaseControlWindow window = new BaseControlWindow();
                    window.Show();
                    // Opens the settings dialog modally; the handler below edits and closes it
                    // before PerformClick returns.
                    Ui.Find<Button>(window, "ConfigureButton").PerformClick();
                    WS ws = Ui.Field<WS>(window, "ws");
                    // Pins 3 and 1 reach the first two sensors' digitalIO; the third sensor keeps
                    // 0.
                    Assert.Equal(3, ws.sensors[0].digitalIO);
                    Assert.Equal(1, ws.sensors[1].digitalIO);
                    Assert.Equal(0, ws.sensors[2].digitalIO);
                    Assert.True(ws.InMonitorMode());
                    window.Close();
                }, dialog =>
                {
                    PropertyGrid grid = Ui.Find<PropertyGrid>(dialog, "propertyGrid");
                    // Kept to prove the dialog edits the very settings object of set 0.
                    edited = grid.SelectedObject;
                    // The pins are set on the settings object directly. OnPropertyValueChanged is
                    // then called through reflection with a null argument, so the dialog reacts as
                    // if the grid had made the edit.
                    home.Settings.DGMDigPin1 = 3;
                    home.Settings.DGMDigPin2 = 1;
                    typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { null });
                    Ui.Find<Button>(dialog, "CloseButton").PerformClick();
                });
                Assert.Same(home.Settings, edited);
                // Read after the window has closed: WSSettings0.xml in the home must carry both
                // new pins.
                XElement saved = XElement.Load(Path.Combine(home.Folder, "WSSettings0.xml"));
                Assert.Equal("3", saved.Element("DGMDigPin1").Value);
                Assert.Equal("1", saved.Element("DGMDigPin2").Value);
            }
        }

        [Fact]
        public void TwoBasesWidenTheWindowAndSmallBasesShortenIt()
        {
            using (TrignoHome home = new TrignoHome(TwoBases))
            {
                object edited = null;
                Ui.Run(() =>
                {
                    BaseControlWindow window = new BaseControlWindow();
                    window.Show();
                    Button configure = Ui.Find<Button>(window, "ConfigureButton"), configure2 = Ui.Find<Button>(window, "ConfigureButton2");
                    Assert.Equal("Left (BID-1234)", Ui.Find<Label>(window, "labelBaseID").Text);
                    Assert.Contains(window.Controls.OfType<Label>(), label => label.Text == "Right (BID-1235)");
                    // Each base column adds 453 pixels, and the second base's Configure button
                    // sits one column to the right at the same height.
                    Assert.Equal(2 * 453, Ui.Find<Control>(window, "MainControl").Width);
                    Assert.Equal(configure.Left + 453, configure2.Left);
                    // The Close button's top is asserted at 443 - 2 * 81 for these bases. The SDK
                    // controls must still lie inside the client area.
                    Assert.Equal(443 - 2 * 81, Ui.Find<Button>(window, "CloseButton").Top);
                    Assert.Equal(configure.Top, configure2.Top);
                    foreach (string name in new[] { "buttonReconnect", "pictureBoxSdkTrigger", "pictureBoxSdkStreaming" })
                    {
                        Assert.True(Ui.Find<Control>(window, name).Bottom <= window.ClientSize.Height, name + " lies outside the window");
                    }
                    Assert.Contains("(empty)", Ui.Find<Label>(window, "labelSensor24").Text);
                    // The second Configure opens the dialog on settings set 1, which the handler
                    // captures.
                    configure2.PerformClick();
                    window.Close();
                }, dialog =>
                {
                    edited = Ui.Find<PropertyGrid>(dialog, "propertyGrid").SelectedObject;
                    Ui.Find<Button>(dialog, "CloseButton").PerformClick();
                });
                Assert.Same(WSSettingsManager.Get().Settings[1], edited);
            }
        }

        [Fact]
        public void PairingFromTheStatusControlIsWrittenToTheBaseAtClose()
        {
            using (TrignoHome home = new TrignoHome())
            {
                // The Pair element is taken out of the file but kept in memory, so the first
                // pairing attempt runs without it.
                XDocument hardware = XDocument.Load(home.HardwareFile);
                XElement waiting = hardware.Root.Element("Pair");
                waiting.Remove();
                hardware.Save(home.HardwareFile);
                bool cancel = true;
                Ui.Run(() =>
                {
                    BaseControlWindow window = new BaseControlWindow();
                    window.Show();
                    Button pair = Ui.Find<Button>(window, "buttonPair3");
                    // The handler cancels this first pairing, and slot 3 stays empty.
                    pair.PerformClick();
                    Assert.Contains("(empty)", Ui.Find<Label>(window, "labelSensor3").Text);

                    cancel = false;
                    // With the Pair element saved back into the file, the second attempt puts
                    // SID-1500 into slot 3. With cancel false, the handler leaves this dialog
                    // alone.
                    hardware.Root.Add(waiting);
                    hardware.Save(home.HardwareFile);
                    pair.PerformClick();
                    Assert.Contains("SID-1500", Ui.Find<Label>(window, "labelSensor3").Text);
                    Ui.Find<Button>(window, "StartButton").PerformClick();
                    // Once the base runs, frame list 2 carries the new sensor, whose latest first
                    // count must be -64.
                    Assert.Equal(-64, ReadFrames(Ui.Field<WS>(window, "ws"))[2].Last().Counts[0]);
                    window.Close();
                }, dialog =>
                {
                    if (cancel) Ui.Find<Button>(dialog, "CancelButton").PerformClick();
                });

                // After the window has closed, the hardware file holds the paired sensor in slot
                // 3, and SmartCache knows its serial.
                XElement written = XElement.Load(home.HardwareFile).Element("Base").Elements("Sensor").Single(s => (int)s.Attribute("Slot") == 3);
                Assert.Equal(1500, (int)written.Attribute("Serial"));
                Assert.Equal("-64 15887 0 0", (string)written.Attribute("Counts"));
                Assert.NotNull(new SmartCache().Find(1500));
                // A newly built window, never shown, still lists SID-1500 in slot 3.
                Ui.Run(() =>
                {
                    BaseControlWindow window = new BaseControlWindow();
                    Assert.Contains("SID-1500", Ui.Find<Label>(window, "labelSensor3").Text);
                    window.Close();
                });
            }
        }
    }
}
