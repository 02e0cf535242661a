/*
 * Checks the SDK command port line by line. Each test gets a fresh home, a started server and one
 * client through Connect, then compares reply strings exactly. Some tests look past the replies:
 * at the base pins through the WS instance the server started with, or at the settings file read
 * back by Saved. Queries after a refused command show that it left state unchanged. A second
 * client, or a connection on a data port, shows how mastership and streaming restrict commands.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using DF.Trigno;
using Xunit;

namespace SensorBaseControl.Tests
{
    // the SDK command port on the sample base: slot 1 EMG+ACC, slot 2 IMU
    public class SdkCommandTests
    {
        /// <summary>
        /// Replies are compared verbatim, including the double space in Deprecated. Err and Nak are
        /// distinct answers, and the tests depend on which of the two a command gets.
        /// </summary>
        private const string Err = "CANNOT COMPLETE", Nak = "INVALID COMMAND", NotMaster = "CONNECTION NOT MASTER",
            Deprecated = "THIS COMMAND HAS BEEN DEPRECATED.  PLEASE USE UPSAMPLING COMMAND";

        // a new home, its server started, a client connected
        private static void Connect(Action<SdkClient, WS, TrignoHome> body)
        {
            // Each call builds its own home, so no settings carry over between tests. The nested
            // using blocks dispose the client before the home.
            using (TrignoHome home = new TrignoHome())
            {
                WS ws;
                home.StartServer(out ws);
                using (SdkClient client = new SdkClient(home.Settings.CommandPort))
                {
                    body(client, ws, home);
                }
            }
        }

        private static WSSettings Saved(TrignoHome home)
        {
            // Reads the settings file from the home's folder with XmlSerializer, to check what the
            // server persisted and not only what it answers.
            using (FileStream file = File.OpenRead(Path.Combine(home.Folder, "WSSettings0.xml")))
            {
                return (WSSettings)new XmlSerializer(typeof(WSSettings)).Deserialize(file);
            }
        }

        [Fact]
        public void GreetingVersionAndBaseQueries()
        {
            Connect((client, ws, home) =>
            {
                // The greeting ends with a space, compared as is, while VERSION? returns the bare
                // number. An unknown word gets Nak.
                Assert.Equal("Delsys Trigno System Digital Protocol Version 2.6.9 ", client.Greeting);
                Assert.Equal("2.6.9", client.Send("VERSION?"));
                Assert.Equal(Nak, client.Send("HELLO"));
                // serial F0 F5 C2, firmware 01 05 00 02 00 03 00 04 00 05; the replies end in a line
                Assert.Equal("BID: 1234", client.Send("BASE SERIAL?").TrimEnd());
                Assert.Equal("Firmware: MA0105-BE02-DS03-US04-DA05", client.Send("BASE FIRMWARE?").TrimEnd());
            });
        }

        [Fact]
        public void EndianAsksAndSetsTheByteOrder()
        {
            Connect((client, ws, home) =>
            {
                // The byte order starts LITTLE. An unknown order and an extra word are both Nak,
                // and the last query shows BIG kept, so neither refused command changed it.
                Assert.Equal("LITTLE", client.Send("ENDIANNESS?"));
                Assert.Equal("OK", client.Send("ENDIAN BIG"));
                Assert.Equal("BIG", client.Send("ENDIANNESS?"));
                Assert.Equal(Nak, client.Send("ENDIAN MIDDLE"));
                Assert.Equal(Nak, client.Send("ENDIAN BIG NOW"));
                Assert.Equal("BIG", client.Send("ENDIANNESS?"));
            });
        }

        [Fact]
        public void TriggerAsksAndArmsStartAndStop()
        {
            Connect((client, ws, home) =>
            {
                // Both flags are reported together but set independently. After START ON, STOP ON
                // and START OFF the state is START OFF STOP ON, and the four malformed commands
                // leave it so.
                Assert.Equal("START OFF STOP OFF", client.Send("TRIGGER?"));
                Assert.Equal("OK", client.Send("TRIGGER START ON"));
                Assert.Equal("START ON STOP OFF", client.Send("TRIGGER?"));
                Assert.Equal("OK", client.Send("TRIGGER STOP ON"));
                Assert.Equal("OK", client.Send("TRIGGER START OFF"));
                foreach (string bad in new[] { "TRIGGER START MAYBE", "TRIGGER STOP MAYBE", "TRIGGER MIDDLE ON", "TRIGGER START" })
                    Assert.Equal(Nak, client.Send(bad));
                Assert.Equal("START OFF STOP ON", client.Send("TRIGGER?"));
            });
        }

        [Fact]
        public void SensorQueriesAnswerFromThePairedSensors()
        {
            string[] queries = { "TYPE?", "SERIAL?", "FIRMWARE?", "CHANNELCOUNT?", "MODE?" };
            // units[c - 1] is the unit of 1-based channel c: channel 1 is Volts, 2–4 G, 5–7
            // degrees/second and 8–10 uTesla. Slot 1 uses only the first four.
            string[] units = { "Volts", "G", "G", "G", "degrees/second", "degrees/second", "degrees/second", "uTesla", "uTesla", "uTesla" };
            Connect((client, ws, home) =>
            {
                Assert.Equal(new[] { "A", "SID-1021", "01-05", "4", "MODE 1 (ACC 1.5g)" }, queries.Select(q => client.Send("SENSOR 1 " + q)));
                Assert.Equal(new[] { "L", "SID-2044", "02-03", "10", "MODE 1" }, queries.Select(q => client.Send("SENSOR 2 " + q)));
                // slot 1: type 0, 4 channels; slot 2: type 11, 10 channels
                for (int s = 1, type = 0; s <= 2; s++, type = 11)
                {
                    // The loop's type is 0 for slot 1 and 11 for slot 2. Commands use 1-based slot
                    // and channel numbers, while GetSensorGain takes 0-based ones, so SENSOR 2
                    // CHANNEL 3 is compared with GetSensorGain(1, 11, 2, 0).
                    for (int c = 1; c <= (type == 11 ? 10 : 4); c++)
                    {
                        string channel = "SENSOR " + s + " CHANNEL " + c;
                        // Both sides go through float ToString in the same culture, so the texts
                        // must match exactly.
                        Assert.Equal(WSSettings.GetSensorGain(s - 1, type, c - 1, 0).ToString(), client.Send(channel + " GAIN?"));
                        Assert.Equal(units[c - 1], client.Send(channel + " UNITS?"));
                    }
                }
            });
        }

        [Fact]
        public void SensorErrorsForBadSensorEmptySlotAndBadChannel()
        {
            Connect((client, ws, home) =>
            {
                // Slot 17 is refused as a number. Slot 3 is valid but empty: PAIRED? answers NO,
                // while TYPE? is refused.
                Assert.Equal("INVALID SENSOR NUMBER.", client.Send("SENSOR 17 PAIRED?"));
                Assert.Equal("NO", client.Send("SENSOR 3 PAIRED?"));
                Assert.Equal("INVALID SENSOR NUMBER. INFORMATION ONLY AVAILABLE FOR SENSORS THAT ARE CURRENTLY PAIRED",
                    client.Send("SENSOR 3 TYPE?"));
                // Channel limits follow each sensor's count: 5 fails on the four-channel slot 1,
                // and 11 fails on the ten-channel slot 2.
                Assert.Equal("INVALID CHANNEL NUMBER", client.Send("SENSOR 1 CHANNEL 5 GAIN?"));
                Assert.Equal("INVALID CHANNEL NUMBER", client.Send("SENSOR 2 CHANNEL 11 UNITS?"));
                // A channel line with no request, an unknown channel request and an unknown sensor
                // request each get Err rather than Nak.
                Assert.Equal(Err, client.Send("SENSOR 1 CHANNEL 1"));
                Assert.Equal(Err, client.Send("SENSOR 1 CHANNEL 1 RANGE?"));
                Assert.Equal(Err, client.Send("SENSOR 1 COLOR?"));
                // a missing or non-numeric word is answered, not thrown on the connection's thread
                Assert.Equal(Nak, client.Send("SENSOR 1"));
                Assert.Equal(Nak, client.Send("SENSOR x TYPE?"));
                // A missing mode number gets the mode range error, and a non-numeric channel gets
                // the channel error.
                Assert.Equal("INVALID MODE (MUST BE MODE 1-4)", client.Send("SENSOR 2 SETMODE"));
                Assert.Equal("INVALID CHANNEL NUMBER", client.Send("SENSOR 1 CHANNEL x GAIN?"));
            });
        }

        [Fact]
        public void SetModeSetsTheBasePinsAndSavesThem()
        {
            Connect((client, ws, home) =>
            {
                // the base's pins 1 (gyro) and 2 (acc), the slot's digitalIO
                Func<int, int[]> pins = s => new int[] { ws.GetDigitalIOPin1(0), ws.GetDigitalIOPin2(0), ws.sensors[s].digitalIO };
                // Pins 1 and 2 are read from base 0, not from a slot, so each SETMODE overwrites
                // them; digitalIO belongs to the slot. After sensor 1 is set to mode 2 the three
                // read 1, 0, 1, and after sensor 2 is set to mode 4 they read 3, 2, 3.
                Assert.Equal("Sensor 1 set to MODE 2", client.Send("SENSOR 1 SETMODE 2"));
                Assert.Equal(new[] { 1, 0, 1 }, pins(0));
                Assert.Equal("MODE 2 (ACC 6g)", client.Send("SENSOR 1 MODE?"));
                Assert.Equal("Sensor 2 set to MODE 4", client.Send("SENSOR 2 SETMODE 4"));
                Assert.Equal(new[] { 3, 2, 3 }, pins(1));
                Assert.Equal("MODE 4", client.Send("SENSOR 2 MODE?"));
                // the EMG+ACC sensor has two modes: mode 3 is its mode 1
                Assert.Equal("Sensor 1 set to MODE 1 (Sensor only supports 2 modes)", client.Send("SENSOR 1 SETMODE 3"));
                // Mode 3 on the two-mode sensor is applied as its mode 1, giving pins 2, 2 and
                // digitalIO 0.
                Assert.Equal(new[] { 2, 2, 0 }, pins(0));
                Assert.Equal("MODE 1 (ACC 1.5g)", client.Send("SENSOR 1 MODE?"));
                Assert.Equal("INVALID MODE (MUST BE MODE 1-4)", client.Send("SENSOR 2 SETMODE 5"));
                // Mode 5 was refused, so the saved pins are still 2, 2 from the last accepted
                // SETMODE.
                WSSettings saved = Saved(home);
                Assert.Equal(new[] { 2, 2 }, new int[] { saved.DGMDigPin1, saved.DGMDigPin2 });
            });
        }

        [Fact]
        public void PairTakesTheWaitingSensorIntoTheSlotAndSavesItsGains()
        {
            Connect((client, ws, home) =>
            {
                Assert.Equal("PAIR INITIATED, PRESS AND HOLD SENSOR BUTTON TO COMPLETE PAIR", client.Send("SENSOR 3 PAIR"));
                // PAIR answers at once, and completion arrives later as a separate line, taken
                // with Read rather than Send.
                Assert.Equal("SENSOR 3 PAIR COMPLETE", client.Read());
                // the sample's waiting sensor: type 0, serial 1500
                Assert.Equal("YES", client.Send("SENSOR 3 PAIRED?"));
                Assert.Equal("A", client.Send("SENSOR 3 TYPE?"));
                Assert.Equal("SID-1500", client.Send("SENSOR 3 SERIAL?"));
                WSSettings saved = Saved(home);
                // Each saved gain array is indexed by 0-based slot, so [2] is slot 3. All four
                // arrays must match GetSensorGain for slot index 2 and type 0.
                float[][] gains = { saved.HFChannelGain, saved.LFChannel1Gain, saved.LFChannel2Gain, saved.LFChannel3Gain };
                for (int c = 0; c < gains.Length; c++) Assert.Equal(WSSettings.GetSensorGain(2, 0, c, 0), gains[c][2]);
            });
        }

        [Fact]
        public void UpsampleAndDeprecatedRate()
        {
            Connect((client, ws, home) =>
            {
                // Upsampling starts ON. An unknown argument gets Err, not Nak, and leaves it ON.
                // RATE, as a query or with a value, returns only the deprecation text.
                Assert.Equal("UPSAMPLING ON", client.Send("UPSAMPLING?"));
                Assert.Equal("OK", client.Send("UPSAMPLE OFF"));
                Assert.Equal("UPSAMPLING OFF", client.Send("UPSAMPLING?"));
                Assert.Equal("OK", client.Send("UPSAMPLE ON"));
                Assert.Equal(Err, client.Send("UPSAMPLE MAYBE"));
                Assert.Equal("UPSAMPLING ON", client.Send("UPSAMPLING?"));
                Assert.Equal(Deprecated, client.Send("RATE?"));
                Assert.Equal(Deprecated, client.Send("RATE 2000"));
            });
        }

        [Fact]
        public void OnlyTheMasterConnectionChangesSettings()
        {
            Connect((first, ws, home) =>
            {
                // Opened while the first connection is still up, this second connection becomes
                // the slave.
                using (SdkClient second = new SdkClient(home.Settings.CommandPort))
                {
                    Assert.Equal(new[] { "YES", "NO" }, new[] { first.Send("MASTER?"), first.Send("SLAVE?") });
                    Assert.Equal(new[] { "NO", "YES" }, new[] { second.Send("MASTER?"), second.Send("SLAVE?") });
                    // A slave's setting commands are refused with Err for ENDIAN and TRIGGER, but
                    // with NotMaster for UPSAMPLE.
                    Assert.Equal(Err, second.Send("ENDIAN BIG"));
                    Assert.Equal(Err, second.Send("TRIGGER START ON"));
                    Assert.Equal(NotMaster, second.Send("UPSAMPLE OFF"));
                    // MASTER passes mastership to the connection that asks and demotes the first.
                    // Settings belong to the server, so the BIG set by the new master reads back
                    // on the old one.
                    Assert.Equal("NEW MASTER", second.Send("MASTER"));
                    Assert.Equal(new[] { "YES", "NO" }, new[] { second.Send("MASTER?"), second.Send("SLAVE?") });
                    Assert.Equal(new[] { "NO", "YES" }, new[] { first.Send("MASTER?"), first.Send("SLAVE?") });
                    Assert.Equal("OK", second.Send("ENDIAN BIG"));
                    Assert.Equal("BIG", first.Send("ENDIANNESS?"));
                }
            });
        }

        [Fact]
        public void SettingsCannotChangeWhileStreaming()
        {
            Connect((client, ws, home) =>
            {
                // The receive timeout keeps ReadByte from blocking the test forever if nothing
                // streams.
                using (TcpClient emg = new TcpClient { ReceiveTimeout = 10000 })
                {
                    // the stream runs while a data port has a client
                    emg.Connect(IPAddress.Loopback, home.Settings.HFDataPort);
                    Assert.Equal("OK", client.Send("START"));
                    // ReadByte returns -1 only at end of stream, so a byte here shows the run is
                    // streaming.
                    Assert.NotEqual(-1, emg.GetStream().ReadByte());
                    // While streaming, every listed command gets Err, queries included. After
                    // STOP, ENDIANNESS? still reads LITTLE, so the ENDIAN BIG sent during the run
                    // had no effect.
                    foreach (string command in new[] { "ENDIANNESS?", "ENDIAN BIG", "TRIGGER?", "TRIGGER START ON", "UPSAMPLE OFF" })
                        Assert.Equal(Err, client.Send(command));
                    Assert.Equal("OK", client.Send("STOP"));
                    Assert.Equal("LITTLE", client.Send("ENDIANNESS?"));
                }
            });
        }
    }
}
