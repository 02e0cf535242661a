// Stand-in for the Trigno driver library (DF.Trigno, the "SDK DLL"): a simulated Trigno base. No base,
// USB link or driver is here, so the hardware is read from TrignoBase.xml in the Trigno home folder
// (TRIGNO_HOME, else the program's folder): the bases, their paired sensors with the raw counts each
// channel reads while the sensor lies still, the sensors waiting to pair, and the trigger input's pulses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using NationalInstruments.Analysis.Dsp.Filters;

namespace DF.Trigno
{
    public class Sensor
    {
        public uint sensorID;
        public ushort sensorFw;
        public byte digitalIO;     // mode: bit 0 gyro (DGM pin 1), bit 1 acc (DGM pin 2)
    }

    public class SensorInfo
    {
        public byte Type;
        public uint Serial;
        public ushort Firmware;
    }

    // one radio frame of a sensor: its raw counts (EMG, acc x y z, gyro x y z, mag x y z)
    public class Frame
    {
        public short[] Counts = new short[10];
    }

    public class Trigger
    {
        public bool startTrigReceived;
        public bool stopTrigReceived;
        public bool startFlag;
    }

    // the USB link to one base
    public class BaseComms
    {
        internal readonly XElement m_base;

        internal BaseComms(XElement baseElement)
        {
            m_base = baseElement;
        }

        // number of sensor slots
        public int BaseSize()
        {
            return (int)m_base.Attribute("Slots");
        }

        public static int CountConnectedBases()
        {
            return WS.LoadHardware().Elements("Base").Count();
        }
    }

    public class WS
    {
        private const double FrameRate = 148.148148148;   // frames per second and slot

        internal static string Home
        {
            get { return Environment.GetEnvironmentVariable("TRIGNO_HOME") ?? AppDomain.CurrentDomain.BaseDirectory; }
        }

        private static string HardwareFile
        {
            get { return Path.Combine(Home, "TrignoBase.xml"); }
        }

        private static string LockFile
        {
            get { return Path.Combine(Home, "TrignoBase.pid"); }
        }

        // resampling position of each upsampled stream, kept with its filter
        private static readonly ConditionalWeakTable<IirFilterBase, StrongBox<double>> s_upsamplePhase =
            new ConditionalWeakTable<IirFilterBase, StrongBox<double>>();

        public BaseComms[] BaseCommsInstances;
        public Sensor[] sensors = Enumerable.Range(0, 16).Select(i => new Sensor()).ToArray();
        public SensorInfo[][] sensorInfo;
        public Trigger[] trigger = { new Trigger() };
        public bool FlashModified;

        private readonly Dictionary<uint, short[]> m_counts = new Dictionary<uint, short[]>();
        private readonly ushort[,] m_pins = new ushort[2, 2];
        private readonly double m_startPulse = double.MaxValue, m_stopPulse = double.MaxValue;
        private bool m_radioOn, m_started, m_startArmed, m_stopArmed;
        private readonly Stopwatch m_clock = new Stopwatch();
        private long m_framesSent;

        public WS()
        {
            File.WriteAllText(LockFile, Process.GetCurrentProcess().Id.ToString());

            XElement hardware = LoadHardware();
            BaseCommsInstances = hardware.Elements("Base").Select(b => new BaseComms(b)).ToArray();
            sensorInfo = BaseCommsInstances.Select(b => Enumerable.Range(0, 16).Select(i => new SensorInfo()).ToArray()).ToArray();
            TakeCounts(hardware);

            for (int b = 0; b < BaseCount; b++)
            {
                XElement flash = BaseCommsInstances[b].m_base;
                WSSettings settings = WSSettingsManager.Get().Settings[b];
                settings.SerialAddress = HexBytes((string)flash.Attribute("Serial"));
                settings.FirmwareVersion = HexBytes((string)flash.Attribute("Firmware"));

                foreach (XElement sensor in flash.Elements("Sensor"))
                {
                    int slot = (int)sensor.Attribute("Slot") - 1;
                    sensorInfo[b][slot] = new SensorInfo
                    {
                        Type = (byte)(int)sensor.Attribute("Type"),
                        Serial = (uint)sensor.Attribute("Serial"),
                        Firmware = Convert.ToUInt16((string)sensor.Attribute("Firmware"), 16)
                    };
                    int mode = (int)sensor.Attribute("Mode");
                    m_pins[b, 0] |= (ushort)((mode & 1) << slot);
                    m_pins[b, 1] |= (ushort)((mode >> 1 & 1) << slot);
                    if (b == 0)
                    {
                        sensors[slot].sensorID = sensorInfo[b][slot].Serial;
                        sensors[slot].sensorFw = sensorInfo[b][slot].Firmware;
                    }
                }
                SetDigitalIOPins(b, m_pins[b, 0], m_pins[b, 1]);
            }

            XElement pulses = hardware.Element("Trigger");
            if (pulses != null)
            {
                m_startPulse = (double)pulses.Attribute("Start");
                m_stopPulse = (double)pulses.Attribute("Stop");
            }
        }

        internal static XElement LoadHardware()
        {
            return File.Exists(HardwareFile) ? XDocument.Load(HardwareFile).Root : new XElement("TrignoBase");
        }

        // the raw counts of the sensors in the hardware file not yet known
        private void TakeCounts(XElement hardware)
        {
            foreach (XElement sensor in hardware.Descendants().Where(e => e.Name == "Sensor" || e.Name == "Pair"))
            {
                uint serial = (uint)sensor.Attribute("Serial");
                if (!m_counts.ContainsKey(serial)) m_counts[serial] = ((string)sensor.Attribute("Counts")).Split(' ').Select(short.Parse).ToArray();
            }
        }

        private static byte[] HexBytes(string text)
        {
            return text.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        // true while another process has the base
        public static bool InstanceRunning()
        {
            int pid;
            if (!File.Exists(LockFile) || !int.TryParse(File.ReadAllText(LockFile), out pid) || pid == Process.GetCurrentProcess().Id)
            {
                return false;
            }
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;   // gone
            }
        }

        public int BaseCount
        {
            get { return BaseCommsInstances.Length; }
        }

        public void GetFlash(int index, out int slots, out int port, out DateTime date, out string name)
        {
            XElement flash = BaseCommsInstances[index].m_base;
            slots = BaseCommsInstances[index].BaseSize();
            port = index;
            date = (DateTime)flash.Attribute("Date");
            name = (string)flash.Attribute("Name");
        }

        public SensorInfo GetSensorInfo(int baseId, int slot)
        {
            return sensorInfo[baseId][slot];
        }

        private IEnumerable<int> PairedSlots(int baseId)
        {
            return Enumerable.Range(0, 16).Where(s => sensorInfo[baseId][s].Serial != 0);
        }

        // get saved base info, fill the gains of the paired sensors
        public void ReportSensorUsageInfo()
        {
            for (int b = 0; b < BaseCount; b++)
            {
                foreach (int s in PairedSlots(b)) UpdateGainAndOffset(16 * b + s, sensorInfo[b][s]);
            }
        }

        // slot: 0-15 on the first base, 16-31 on the second
        public void UpdateGainAndOffset(int slot, SensorInfo si)
        {
            int b = slot / 16, s = slot % 16;
            WSSettings settings = WSSettingsManager.Get().Settings[b];
            float[][] gains = { settings.HFChannelGain, settings.LFChannel1Gain, settings.LFChannel2Gain, settings.LFChannel3Gain };
            float[][] offsets = { settings.HFChannelOffsets, settings.LFChannel1Offsets, settings.LFChannel2Offsets, settings.LFChannel3Offsets };
            float[][] imuGains = { settings.ImuEmgGain, settings.ImChannel1Gain, settings.ImChannel2Gain, settings.ImChannel3Gain,
                settings.ImChannel4Gain, settings.ImChannel5Gain, settings.ImChannel6Gain, settings.ImChannel7Gain,
                settings.ImChannel8Gain, settings.ImChannel9Gain };
            for (int c = 0; c < imuGains.Length; c++)
            {
                imuGains[c][s] = WSSettings.GetSensorGain(s, si.Type, c, b);
                if (c < gains.Length)
                {
                    gains[c][s] = imuGains[c][s];
                    offsets[c][s] = WSSettings.GetSensorOffset(s, si.Type, c, b);
                }
            }
            if (!m_counts.ContainsKey(si.Serial)) TakeCounts(LoadHardware());   // a sensor paired while the program runs
            if (b == 0)
            {
                sensors[s].sensorID = si.Serial;
                sensors[s].sensorFw = si.Firmware;
            }
        }

        public void SaveSensorUsageInfo()
        {
            SmartCache cache = new SmartCache();
            for (int b = 0; b < BaseCount; b++)
            {
                foreach (int s in PairedSlots(b)) cache.Add(sensorInfo[b][s], true);
            }
            cache.SaveTable();
        }

        // write the paired sensors to the bases' flash (TrignoBase.xml)
        public void WriteFlashSensorData()
        {
            if (!FlashModified) return;
            XDocument document = XDocument.Load(HardwareFile);
            XElement[] bases = document.Root.Elements("Base").ToArray();
            for (int b = 0; b < BaseCount; b++)
            {
                bases[b].Elements("Sensor").Remove();
                foreach (int s in PairedSlots(b))
                {
                    SensorInfo si = sensorInfo[b][s];
                    short[] counts;
                    m_counts.TryGetValue(si.Serial, out counts);
                    bases[b].Add(new XElement("Sensor", new XAttribute("Slot", s + 1), new XAttribute("Type", si.Type),
                        new XAttribute("Serial", si.Serial), new XAttribute("Firmware", si.Firmware.ToString("x4")),
                        new XAttribute("Mode", (m_pins[b, 0] >> s & 1) | (m_pins[b, 1] >> s & 1) << 1),
                        new XAttribute("Counts", string.Join(" ", counts ?? new short[4]))));
                }
            }
            document.Save(HardwareFile);
            FlashModified = false;
        }

        // radio on, sensors scanned, no data collection
        public void StartMonitorMode()
        {
            m_radioOn = true;
            m_started = false;
        }

        public bool InMonitorMode()
        {
            return m_radioOn;
        }

        // start data collection
        public void Start()
        {
            m_radioOn = true;
            m_started = true;
            m_framesSent = 0;
            m_clock.Restart();
        }

        // stop data collection, radio stays on
        public void Stop()
        {
            m_started = false;
        }

        // radio off
        public void StopBase()
        {
            m_radioOn = false;
            m_started = false;
        }

        public void SetDigitalIOPins(int baseId, ushort pin1, ushort pin2)
        {
            m_pins[baseId, 0] = pin1;
            m_pins[baseId, 1] = pin2;
            if (baseId != 0) return;
            for (int i = 0; i < 16; i++)
            {
                sensors[i].digitalIO = (byte)((pin1 >> i & 1) | (pin2 >> i & 1) << 1);
            }
        }

        public ushort GetDigitalIOPin1(int baseId)
        {
            return m_pins[baseId, 0];
        }

        public ushort GetDigitalIOPin2(int baseId)
        {
            return m_pins[baseId, 1];
        }

        // arm the trigger input; the simulated base always sends every slot
        public void ConfigNoSensorCheck(int sensorCount, bool[] channelEnable, bool triggerStart, bool triggerStop)
        {
            m_startArmed = triggerStart;
            m_stopArmed = triggerStop;
        }

        /* GetRawData
         * Adds to each of the 16 slot lists the frames of the time since the last call (none before an armed
         * start trigger's pulse); waits for the next frame like a USB read. False once an armed stop trigger's
         * pulse has come.
         */
        public bool GetRawData(List<Frame>[] frames)
        {
            double from = m_startArmed ? m_startPulse : 0.0;
            long due = m_started ? (long)((m_clock.Elapsed.TotalSeconds - from) * FrameRate) : 0;
            if (due <= m_framesSent)
            {
                Thread.Sleep(5);
                return true;
            }
            if (m_startArmed && !trigger[0].startTrigReceived)
            {
                trigger[0].startTrigReceived = true;
                trigger[0].startFlag = true;
            }
            for (int slot = 0; slot < 16; slot++)
            {
                short[] counts = null;
                if (sensors[slot].sensorID != 0) m_counts.TryGetValue(sensors[slot].sensorID, out counts);
                for (long n = m_framesSent; n < due; n++)
                {
                    Frame frame = new Frame();
                    if (counts != null) Array.Copy(counts, frame.Counts, Math.Min(counts.Length, 10));
                    frames[slot].Add(frame);
                }
            }
            m_framesSent = due;
            if (m_stopArmed && m_clock.Elapsed.TotalSeconds >= m_stopPulse)
            {
                trigger[0].stopTrigReceived = true;
                return false;
            }
            return true;
        }

        // the collection thread has taken the new trigger information
        public void TriggerHandled()
        {
            trigger[0].startFlag = false;
        }

        /* Parse10BitFrame
         * A frame holds 13 EMG samples (1925.9 Hz) and one sample of each acc axis (148.1 Hz).
         * The simulated frames carry plain counts, so the sensor's layout and the trigger bits are not read.
         */
        public static void Parse10BitFrame(List<Frame> frames, List<float> emg, List<float> accX, List<float> accY, List<float> accZ,
            Sensor sensor, Trigger trigger)
        {
            foreach (Frame frame in frames)
            {
                emg.AddRange(Enumerable.Repeat((float)frame.Counts[0], 13));
                accX.Add(frame.Counts[1]);
                accY.Add(frame.Counts[2]);
                accZ.Add(frame.Counts[3]);
            }
        }

        /* ParseImuSdk
         * Takes the frames two at a time and removes them: a pair holds 15 EMG samples (1111.1 Hz), two of each
         * acc and gyro axis (148.1 Hz) and one of each mag axis (74.1 Hz). An odd last frame waits for the next call.
         */
        public static void ParseImuSdk(Sensor sensor, List<Frame> frames, List<float> emg, List<float> accX, List<float> accY, List<float> accZ,
            List<float> gyroX, List<float> gyroY, List<float> gyroZ, List<float> magX, List<float> magY, List<float> magZ, Trigger trigger)
        {
            List<float>[] twice = { accX, accY, accZ, gyroX, gyroY, gyroZ };
            List<float>[] once = { magX, magY, magZ };
            while (frames.Count >= 2)
            {
                emg.AddRange(Enumerable.Repeat((float)frames[0].Counts[0], 15));
                for (int f = 0; f < 2; f++)
                {
                    for (int c = 0; c < twice.Length; c++) twice[c].Add(frames[f].Counts[1 + c]);
                }
                for (int c = 0; c < once.Length; c++) once[c].Add(frames[0].Counts[7 + c]);
                frames.RemoveRange(0, 2);
            }
        }

        /* UpsampleEMG
         * Resamples a stream's samples from rate to 2000 Hz (sample and hold) through the stream's low-pass filter,
         * carrying the resampling position to the stream's next call.
         */
        public static List<float> UpsampleEMG(float rate, List<float> samples, IirFilterBase filter)
        {
            StrongBox<double> phase = s_upsamplePhase.GetOrCreateValue(filter);
            List<float> upsampled = new List<float>();
            double position = phase.Value;
            for (; position < samples.Count; position += rate / 2000.0)
            {
                upsampled.Add(filter.FilterSample(samples[(int)position]));
            }
            phase.Value = position - samples.Count;
            return upsampled;
        }
    }
}
