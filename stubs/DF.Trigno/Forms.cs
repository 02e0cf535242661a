// Stand-ins for the Trigno driver library's forms and controls (DF.Trigno), working on the simulated base.
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;

namespace DF.Trigno
{
    // shown when no base is connected
    public class BasePresentDialog : Form
    {
        public BasePresentDialog()
        {
            Text = "No Trigno Base";
            ClientSize = new Size(360, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Label message = new Label { Location = new Point(12, 12), Size = new Size(336, 50),
                Text = "No Trigno base was found. Connect the base to a USB port and power it on." };
            Button ok = new Button { Name = "OkButton", Text = "OK", Location = new Point(273, 72), DialogResult = DialogResult.OK };
            Controls.Add(message);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }

    // waits for a sensor whose button is held (a Pair entry of TrignoBase.xml) and takes the first
    public class PairingWait : Form
    {
        public int sensorNumber;
        public byte sensorType = 31;     // 31: no sensor paired
        public uint id;
        public ushort fw;

        private readonly Label m_message = new Label { Location = new Point(12, 12), Size = new Size(296, 40) };
        private readonly Timer m_poll = new Timer { Interval = 250 };

        public PairingWait()
        {
            Text = "Pairing";
            ClientSize = new Size(320, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Button cancel = new Button { Name = "CancelButton", Text = "Cancel", Location = new Point(233, 65), DialogResult = DialogResult.Cancel };
            Controls.Add(m_message);
            Controls.Add(cancel);
            CancelButton = cancel;
            m_poll.Tick += Poll;
        }

        protected override void OnLoad(EventArgs e)
        {
            m_message.Text = "Press and hold the button of the sensor to pair with slot " + (sensorNumber + 1) + ".";
            m_poll.Start();
            base.OnLoad(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            m_poll.Dispose();
            base.OnFormClosed(e);
        }

        private void Poll(object sender, EventArgs e)
        {
            XElement waiting = WS.LoadHardware().Element("Pair");
            if (waiting == null) return;
            sensorType = (byte)(int)waiting.Attribute("Type");
            id = (uint)waiting.Attribute("Serial");
            fw = Convert.ToUInt16((string)waiting.Attribute("Firmware"), 16);
            DialogResult = DialogResult.OK;
        }
    }

    // the slots of each base: the paired sensor and a Pair button
    public class StatusControl : UserControl
    {
        private const int SlotWidth = 113, SlotHeight = 81, SlotsTop = 50;   // the window's Start/Stop buttons sit above the slots

        public WS ws;
        private EventHandler m_pairHandler;

        public int BaseCount
        {
            get { return ws.BaseCount; }
        }

        public void SetPairHandler(EventHandler handler)
        {
            m_pairHandler = handler;
        }

        // show each slot's sensor
        public void Start()
        {
            Controls.Clear();
            for (int b = 0; b < BaseCount; b++)
            {
                for (int s = 0; s < ws.BaseCommsInstances[b].BaseSize(); s++)
                {
                    int slot = 16 * b + s;
                    Point corner = new Point(4 * SlotWidth * b + s % 4 * SlotWidth, SlotsTop + s / 4 * SlotHeight);
                    Label sensor = new Label { Name = "labelSensor" + (slot + 1), BorderStyle = BorderStyle.FixedSingle,
                        Location = corner, Size = new Size(SlotWidth - 4, SlotHeight - 4) };
                    Button pair = new Button { Name = "buttonPair" + (slot + 1), Text = "Pair", Size = new Size(48, 22),
                        Location = new Point(corner.X + SlotWidth - 56, corner.Y + SlotHeight - 30) };
                    pair.Click += (sender, e) =>
                    {
                        if (m_pairHandler != null) m_pairHandler(sender, e);
                        Pair(slot);
                    };
                    Controls.Add(pair);
                    Controls.Add(sensor);
                    ShowSensor(slot);
                }
            }

            // and keep showing them: a sensor may also be paired through the SDK
            Timer refresh = new Timer { Interval = 500 };
            refresh.Tick += (sender, e) =>
            {
                foreach (Control label in Controls)
                {
                    if (label is Label) ShowSensor(int.Parse(label.Name.Substring("labelSensor".Length)) - 1);
                }
            };
            Disposed += (sender, e) => refresh.Dispose();
            refresh.Start();
        }

        private void ShowSensor(int slot)
        {
            SensorInfo si = ws.sensorInfo[slot / 16][slot % 16];
            Controls["labelSensor" + (slot + 1)].Text = (slot % 16 + 1) + Environment.NewLine +
                ((si.Serial == 0) ? "(empty)" : "Type " + si.Type + Environment.NewLine + String.Format("SID-{0:0000}", si.Serial));
        }

        private void Pair(int slot)
        {
            ws.StopBase();
            PairingWait wait = new PairingWait();
            wait.sensorNumber = slot;
            wait.ShowDialog(this);
            if (wait.sensorType != 31)
            {
                SensorInfo si = ws.GetSensorInfo(slot / 16, slot % 16);
                si.Type = wait.sensorType;
                si.Serial = wait.id;
                si.Firmware = wait.fw;
                ws.UpdateGainAndOffset(slot, si);
                ws.FlashModified = true;
                WSSettingsManager.Get().SaveSettings(true, slot / 16);
            }
            ws.StartMonitorMode();
            ShowSensor(slot);
        }
    }

    // a property grid on a base's settings, saved on every change
    public class TrignoConfigControl : UserControl
    {
        public TrignoConfigControl(int baseId, WS ws, bool show, bool readOnly)
        {
            PropertyGrid grid = new PropertyGrid { Name = "propertyGrid", Dock = DockStyle.Fill, HelpVisible = show, Enabled = !readOnly,
                SelectedObject = WSSettingsManager.Get().Settings[baseId] };
            grid.PropertyValueChanged += (sender, e) => WSSettingsManager.Get().SaveSettings(true, baseId);
            Controls.Add(grid);
        }
    }
}
