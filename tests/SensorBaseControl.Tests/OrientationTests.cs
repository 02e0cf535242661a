/*
 * Drives the orientation feature end to end. Each test creates a home, starts its server and sends
 * commands with SdkClient, then reads floats from the IMU auxiliary data port with DataPort.
 * Replies are checked against exact strings. Streamed values are checked against the quaternion or
 * pitch/roll/yaw expected for the one IMU lying still at Tilt. Because the filter switch is
 * applied at a START, the tests order START, STOP and Drain so that they read only the run they
 * mean. The last test calls SaveRawCsv on the server directly instead of streaming.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DF.Trigno;
using Xunit;

namespace SensorBaseControl.Tests
{
    /// <summary>
    /// Tilt is atan2(1024, 1774) ≈ 30.0°, since 1024 / 1774 ≈ 0.577 ≈ tan 30°. The expected
    /// rotation about X, (cos(Tilt/2), sin(Tilt/2), 0, 0), is therefore about (0.966, 0.259, 0, 0).
    /// </summary>
    public class OrientationTests
    {
        // the sample's IMU (slot 2) lies still tilted about X: acc counts y 1024, z 1774
        private static readonly double Tilt = Math.Atan2(1024, 1774);

        [Fact]
        public void OrientationCommandsAnswerAsTheServerSays()
        {
            using (TrignoHome home = new TrignoHome())
            {
                home.StartServer(out WS _);
                using (SdkClient client = new SdkClient(home.Settings.CommandPort))
                {
                    // With nothing set, FILTER? reads NO. The filter switches answer by echoing
                    // their last word (ZERO, RESET, ON, OFF) rather than OK.
                    Assert.Equal("NO", client.Send("ORIENTATION FILTER?"));
                    // before any run with the filter there is nothing to zero or reset
                    Assert.Equal("ZERO", client.Send("ORIENTATION FILTER ZERO"));
                    Assert.Equal("RESET", client.Send("ORIENTATION FILTER RESET"));
                    // A bare FILTER, a PATH with no argument and a FILTER line with extra words
                    // are INVALID COMMAND. A single unknown word such as SIDEWAYS is CANNOT
                    // COMPLETE instead.
                    Assert.Equal("INVALID COMMAND", client.Send("ORIENTATION FILTER"));
                    Assert.Equal("INVALID COMMAND", client.Send("ORIENTATION PATH"));
                    Assert.Equal("ON", client.Send("ORIENTATION FILTER ON"));
                    Assert.Equal("YES", client.Send("ORIENTATION FILTER?"));
                    Assert.Equal("OFF", client.Send("ORIENTATION FILTER OFF"));
                    Assert.Equal("2.6.9", client.Send("ORIENTATION FILTER VERSION?"));
                    Assert.Equal("CANNOT COMPLETE", client.Send("ORIENTATION FILTER SIDEWAYS"));
                    Assert.Equal("INVALID COMMAND", client.Send("ORIENTATION FILTER ON AND OFF"));
                    // The format starts as QUAT and accepts only QUAT or PRY. EULER is refused,
                    // and the query with a trailing word is malformed.
                    Assert.Equal("QUAT", client.Send("ORIENTATION DATA FORMAT?"));
                    Assert.Equal("OK", client.Send("ORIENTATION DATA PRY"));
                    Assert.Equal("PRY", client.Send("ORIENTATION DATA FORMAT?"));
                    Assert.Equal("OK", client.Send("ORIENTATION DATA QUAT"));
                    Assert.Equal("QUAT", client.Send("ORIENTATION DATA FORMAT?"));
                    Assert.Equal("CANNOT COMPLETE", client.Send("ORIENTATION DATA EULER"));
                    Assert.Equal("INVALID COMMAND", client.Send("ORIENTATION DATA FORMAT? PRY"));
                    // The path must be in single quotes, which are not kept in the stored setting,
                    // so the space survives. An unquoted path is refused.
                    Assert.Equal("OK", client.Send("ORIENTATION PATH '/tmp/my cal.csv'"));
                    Assert.Equal("/tmp/my cal.csv", home.Settings.CalibrationFileName);
                    Assert.Equal("CANNOT COMPLETE", client.Send("ORIENTATION PATH cal.csv"));
                }
            }
        }

        [Fact]
        public void ImuLyingAtATiltReadsItAsQuaternionAndAsPitchRollYaw()
        {
            using (TrignoHome home = new TrignoHome())
            {
                home.StartServer(out WS _);
                using (SdkClient client = new SdkClient(home.Settings.CommandPort))
                using (DataPort aux = new DataPort(home.Settings.ImuAuxDataPort))
                {
                    // switched on while a run without it streams: it takes effect at the next START
                    Assert.Equal("OK", client.Send("START"));
                    Assert.Equal("ON", client.Send("ORIENTATION FILTER ON"));
                    Thread.Sleep(300);
                    Assert.Equal("OK", client.Send("STOP"));
                    // Drain discards what the run without the filter queued, so Latest below sees
                    // only the filtered run.
                    aux.Drain();
                    Assert.Equal("OK", client.Send("START"));
                    // The wait gives the filter time to settle and raise its converged flag before
                    // the last row is read.
                    Thread.Sleep(600);
                    // A row holds 80 floats, five per slot: w, x, y, z and the converged flag.
                    // Slot 2 is therefore items 5 to 9.
                    float[] row = aux.Latest(80);
                    // quaternion and converged of slot 2; slot 1 is no IMU: identity, not converged
                    AssertNear(new[] { Math.Cos(Tilt / 2), Math.Sin(Tilt / 2), 0, 0, 1 }, row.Skip(5).Take(5), 2e-3);
                    AssertNear(new double[] { 1, 0, 0, 0, 0 }, row.Take(5), 1e-6);
                    Assert.Equal("OK", client.Send("STOP"));
                    aux.Drain();
                    // The format is changed between runs, so the next row is pitch, roll, yaw.
                    // With the IMU tilted about X only, roll is Tilt in degrees (≈30.0), pitch and
                    // yaw are 0, and the last two items are expected to read 0.
                    Assert.Equal("OK", client.Send("ORIENTATION DATA PRY"));
                    Assert.Equal("OK", client.Send("START"));
                    Thread.Sleep(300);
                    // pitch, roll, yaw in degrees
                    AssertNear(new[] { 0, Tilt * 180 / Math.PI, 0, 0, 0 }, aux.Latest(80).Skip(5).Take(5), 0.1);
                }
            }
        }

        [Fact]
        public void ZeroMakesTheCurrentOrientationTheReferenceAndResetClearsIt()
        {
            using (TrignoHome home = new TrignoHome())
            {
                home.StartServer(out WS _);
                using (SdkClient client = new SdkClient(home.Settings.CommandPort))
                using (DataPort aux = new DataPort(home.Settings.ImuAuxDataPort))
                {
                    Assert.Equal("ON", client.Send("ORIENTATION FILTER ON"));
                    Assert.Equal("OK", client.Send("START"));
                    Thread.Sleep(300);
                    // ZERO makes the current tilt the reference, so the relative quaternion reads
                    // as identity. Only the four quaternion items are checked, not the flag.
                    Assert.Equal("ZERO", client.Send("ORIENTATION FILTER ZERO"));
                    Thread.Sleep(300);
                    AssertNear(new double[] { 1, 0, 0, 0 }, aux.Latest(80).Skip(5).Take(4), 2e-3);
                    // RESET clears the reference without stopping the run, so the absolute tilt
                    // quaternion (≈0.966, 0.259, 0, 0) comes back.
                    Assert.Equal("RESET", client.Send("ORIENTATION FILTER RESET"));
                    Thread.Sleep(300);
                    AssertNear(new[] { Math.Cos(Tilt / 2), Math.Sin(Tilt / 2), 0, 0 }, aux.Latest(80).Skip(5).Take(4), 2e-3);
                }
            }
        }

        [Fact]
        public void MissingCalibrationFileShowsTheErrorAndStreamsNothing()
        {
            using (TrignoHome home = new TrignoHome())
            {
                home.StartServer(out WS _);
                using (SdkClient client = new SdkClient(home.Settings.CommandPort))
                using (DataPort aux = new DataPort(home.Settings.ImuAuxDataPort))
                {
                    // The file does not exist, yet START still answers OK. The failure shows up on
                    // the data thread instead.
                    Assert.Equal("OK", client.Send("ORIENTATION PATH '" + Path.Combine(home.Folder, "missing.csv") + "'"));
                    Assert.Equal("ON", client.Send("ORIENTATION FILTER ON"));
                    Assert.Equal("OK", client.Send("START"));
                    // the data thread's MessageBox: under Mono a form, its text in msgbox_text
                    Form box = null;
                    // The box appears asynchronously after START, so this polls every 50 ms, for
                    // up to 5 s, for a modal form.
                    Stopwatch waited = Stopwatch.StartNew();
                    while (box == null && waited.ElapsedMilliseconds < 5000)
                    {
                        Thread.Sleep(50);
                        box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                    }
                    Assert.NotNull(box);
                    Assert.Equal("Error in Calibration File", Ui.Field<string>(box, "msgbox_text"));
                    // Close has to run on the form's own thread, hence Invoke. The data thread
                    // stays inside the modal call until the box closes.
                    box.Invoke((Action)box.Close);
                    Thread.Sleep(300);
                    // Nothing may have reached the aux port, and STOP is expected to be refused
                    // after the failed start.
                    Assert.Equal(0, aux.Available);
                    Assert.Equal("CANNOT COMPLETE", client.Send("STOP"));
                }
            }
        }

        [Fact]
        public void SaveRawCsvWritesTheHeaderOnceThenARowPerSample()
        {
            using (TrignoHome home = new TrignoHome())
            {
                TrignoSdkServer server = home.StartServer(out WS _);
                // where the code puts it: beside the program, with a '\' that under Mono is part of the file name
                string file = Path.GetDirectoryName(Application.ExecutablePath) + "\\Test.csv";
                // SaveRawCsv adds to an existing file, so the file is deleted here and again in
                // finally. A leftover file would add lines and change the count of 5.
                File.Delete(file);
                try
                {
                    // two samples of the sample's IMU in slot 2 (one of mag), with an orientation per sample
                    double[] counts = { 80, 0, 1024, 1774, 0, 0, 0, 120, -120, -208 };
                    // There are 160 lists, one per slot and channel: c / 10 is the slot and c % 10
                    // the channel. Only slot 2 gets the counts. Channels 0–6 get two samples and
                    // channels 7–9 (mag) get one; for example, c = 13 holds two copies of
                    // counts[3] = 1774.
                    List<float>[] raw = Enumerable.Range(0, 160).Select(c => new List<float>(Enumerable.Repeat((float)(c / 10 == 1 ? counts[c % 10] : 0), c % 10 < 7 ? 2 : 1))).ToArray();
                    double[] orientation = { 0.966, 0.259, 0, 0, 1 };
                    // There are 80 lists, five per slot, each holding two samples. Slot 2 (c = 5
                    // to 9) gets w, x, y, z and the flag of roughly the 30° tilt.
                    List<double>[] orient = Enumerable.Range(0, 80).Select(c => new List<double>(Enumerable.Repeat(c / 5 == 1 ? orientation[c % 5] : 0, 2))).ToArray();
                    server.SaveRawCsv(raw, orient);
                    // The second call adds rows but no header: one header plus two rows per call
                    // gives 5 lines.
                    server.SaveRawCsv(raw, orient);
                    string[] lines = File.ReadAllLines(file);
                    string sep = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                    Assert.StartsWith("ACCX0" + sep + "ACCY0" + sep, lines[0]);
                    Assert.Equal(5, lines.Length);
                    // slot 2: acc, gyro, mag as count / gain, then the orientation
                    double[] expected = Enumerable.Range(1, 9).Select(c => counts[c] / WSSettings.GetSensorGain(1, 11, c, 0)).Concat(orientation.Take(4)).ToArray();
                    foreach (string line in lines.Skip(1))
                    {
                        // Fields are split on the culture's list separator and parsed with the
                        // same culture, as the header check assumes.
                        AssertNear(expected, line.Split(new[] { sep }, StringSplitOptions.None).Skip(13).Take(13).Select(f => float.Parse(f, CultureInfo.CurrentCulture)), 1e-4);
                    }
                }
                finally
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Zip stops at the shorter sequence, so only paired items are compared, each within
        /// ±tolerance.
        /// </summary>
        private static void AssertNear(IEnumerable<double> expected, IEnumerable<float> actual, double tolerance)
        {
            foreach (var pair in expected.Zip(actual, (e, a) => new { e, a })) Assert.InRange(pair.a, pair.e - tolerance, pair.e + tolerance);
        }
    }
}
