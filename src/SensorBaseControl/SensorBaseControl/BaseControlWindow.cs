/*
 * Drives one or two wireless bases through a shared WS object from a WinForms window, and serves
 * them to TCP clients through a TrignoSdkServer when the first base's settings enable digital
 * output. The constructor does all setup in order: base detection, WS creation, monitor mode,
 * status control wiring, digital I/O pins, a second column of controls when there is a second
 * base, and a height cut based on base size. Button handlers, the pairing callback and the system
 * menu then stop and restart the base around configuration. A 500 ms timer copies SDK client state
 * into the status label and two icons. Closing stops the base and saves sensor data.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;

using DF.Trigno;

namespace SensorBaseControl 
{
    public partial class BaseControlWindow : Form
    {
        /// <summary>
        /// The one WS instance, created in the constructor and shared with MainControl, the SDK
        /// server and every ConfigDialog.
        /// </summary>
        private WS ws;
		/// <summary>
		/// Shown in the window title and copied to the SDK server; the About box reports the entry
		/// assembly version instead.
		/// </summary>
		public string version = "2.6.9";
        // Provides a SDK server interface based on the TCP/IP protocol.
        private TrignoSdkServer sdkServer;
        /// <summary>
        /// Created only when two bases are found, so it stays null otherwise; every handler outside
        /// the two-base block checks it for null first.
        /// </summary>
        private System.Windows.Forms.Button configureButton2;

		public BaseControlWindow()
		{
            // if the wireless subsystem isn't powered on, abort
            if (BaseComms.CountConnectedBases() == 0)
            {
                // The dialog is modal and construction carries on after it closes; if WS still
                // finds no base, the BaseCount check below ends the process.
                BasePresentDialog presentDialog = new BasePresentDialog();
                presentDialog.ShowDialog();
            }
            
			AutoScaleMode = AutoScaleMode.Dpi;
			InitializeComponent();

			Text = "Evrelix Trigno Control Utility " + version;
			// Set again because InitializeComponent assigns AutoScaleMode.Inherit, which overwrote
			// the value set before it.
			AutoScaleMode = AutoScaleMode.Dpi;

            ws = new WS();	// use SDK DLL to get to the base(s)
            // Exits the whole process, not just the form, so no window is shown when WS reaches no
            // base.
            if (ws.BaseCount == 0) Environment.Exit(0);

            ws.ReportSensorUsageInfo();	// get saved base info,check for new sensors
            ws.StartMonitorMode();

			// MainControl gets ws before Start, and the pair handler lets it call
			// PairInitiated_Click when pairing begins.
			MainControl.ws = ws;
            MainControl.SetPairHandler(new System.EventHandler(PairInitiated_Click));
			MainControl.Start();

            WSSettings Settings = WSSettingsManager.Get().Settings[0];
            // Index 0 is used for the settings, the flash read and the pins alike, so all three
            // refer to the same base.
            UpdateSerialLabel(Settings, labelBaseID, 0);
            ws.SetDigitalIOPins(0, Settings.DGMDigPin1, Settings.DGMDigPin2);

            ws.StopBase();
            ws.Start();

            if (MainControl.BaseCount == 2)
            {
                // for the second base, make a tweaked "copy" of the mainwindow labelBaseID
                Settings = WSSettingsManager.Get().Settings[1];
                ws.SetDigitalIOPins(1, Settings.DGMDigPin1, Settings.DGMDigPin2);
                ws.StopBase();
                ws.Start();
                System.Windows.Forms.Label label = new System.Windows.Forms.Label();
                label.Font = labelBaseID.Font;
                label.ForeColor = labelBaseID.ForeColor;
                label.BackColor = labelBaseID.BackColor;
                // The offset uses MainControl.Width before it is doubled below, so each copy sits
                // one status-control width to the right of its original; labelBaseID at X 311 with
                // width 453 gives X 764.
                label.Location = new Point(labelBaseID.Location.X + MainControl.Width, labelBaseID.Location.Y);
                label.Size = labelBaseID.Size;
                label.TextAlign = labelBaseID.TextAlign;
                UpdateSerialLabel(Settings, label, 1);
                Controls.Add(label);

                // make a second "copy" of the configButton
                configureButton2 = new System.Windows.Forms.Button();
                configureButton2.Image = ConfigureButton.Image;
                configureButton2.Location = new Point(ConfigureButton.Location.X + MainControl.Width, ConfigureButton.Location.Y);
                configureButton2.Name = "ConfigureButton2";
                configureButton2.Size = ConfigureButton.Size;
                configureButton2.Text = ConfigureButton.Text;
                configureButton2.TextAlign = ConfigureButton.TextAlign;
                configureButton2.TextImageRelation = ConfigureButton.TextImageRelation;
                configureButton2.UseVisualStyleBackColor = ConfigureButton.UseVisualStyleBackColor;
                configureButton2.Click += new System.EventHandler(ConfigureButton2_Click);
                Controls.Add(configureButton2);

                // make the window wider for the second base
                this.Width = this.Width + MainControl.Width;
                // and widen the status control to span both bases
                MainControl.Width = MainControl.Width * 2;
            }

            // now adjust the size of the window for the size of the base
            // first get the maximum base size for any base found
            int depth = 0;

            ws.StopBase();
            for (int channel = 0; channel < ws.BaseCount; channel++)
            {
                // BaseSize is read while the base is stopped, and depth ends as the largest value
                // over all bases.
                depth = Math.Max(depth, ws.BaseCommsInstances[channel].BaseSize());
            }
            ws.Start();
            
            // Integer ceiling division by four: a largest BaseSize of 8 gives 2, 9 gives 3 and 16
            // gives 4.
            depth = (depth + 3) / 4;    // snap size up to nearest 4
            // Each missing group of four removes 81 pixels: depth 2 gives a delta of 162 and depth
            // 4 gives 0. A depth above 4 makes delta negative and the window grows.
            int delta = (4 - depth) * 81;   // reduce the height by this much

            // adjust controls that move when the mainwindow height changes
            Height = Height - delta;
            // The bottom-row controls move up by the same delta so they stay at the bottom edge;
            // MainControl keeps its height.
            CloseButton.Top -= delta;
            labelRunning.Top -= delta;
            ConfigureButton.Top -= delta;
            buttonReconnect.Top -= delta;
            pictureBoxSdkTrigger.Top -= delta;
            pictureBoxSdkStreaming.Top -= delta;
            if (MainControl.BaseCount == 2)
            {
                configureButton2.Top -= delta;
                // After the shift this button overlaps the widened MainControl. A control added
                // later sits lower in the z-order, so the button is brought forward to stay
                // visible and clickable.
                configureButton2.BringToFront();
            }

            // establish System Menu for BaseControlWindow
            SetupSystemMenu();

            // see if the control server setting on the first base is set
            if (WSSettingsManager.Get().Settings[0].EnableDigitalOutput)
            {
                // yes, so lets allow SDK export
                sdkServer = new TrignoSdkServer( ws );
                sdkServer.version = version;
                // The icons start in the idle state until the timer first reports client activity.
                pictureBoxSdkTrigger.Image = SensorBaseControl.Properties.Resources.sdk_trigger_disabled;
                pictureBoxSdkStreaming.Image = SensorBaseControl.Properties.Resources.sdk_datastream_off;
                // The timer is enabled only here, together with sdkServer, so timer1_Tick can use
                // sdkServer without a null check.
                timer1.Enabled = true;
            }
		}

        // update the serial and name label to show device details
        void UpdateSerialLabel(WSSettings settings, Label label, int index)
        {
            // Packs the three serial bytes big-endian into one value; bytes 0xF1, 0xF2, 0xF3 give
            // 0xF1F2F3.
            uint serial = (uint)settings.SerialAddress[0] << 16 |
                          (uint)settings.SerialAddress[1] << 8 |
                          (uint)settings.SerialAddress[2];
            // Subtracting 0xF0F0F0 turns that example into 0x010203, or 66051; the format below
            // prints it zero-padded to at least four digits.
            serial -= 0xF0F0F0;	// map serial number into "normal" range

            int unknown;
            int port;
            DateTime date;
            string name;
            // Reads flash for the base at index, but only the stored name is used; the other
            // outputs are discarded.
            ws.GetFlash(index, out unknown, out port, out date, out name);
            label.Text = String.Format("{0} (BID-{1:0000})", name, serial);
        }

        /// <summary>Raises the Closing event.</summary>
        /// <param name="e">A CancelEventArgs that contains the event data.</param>
        /// <returns>None</returns>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // turn off radio; snapshot settings.
            ws.StopBase();
            // The base is stopped first, so the radio is off before sensor data is written to
            // flash and usage info is saved.
            ws.WriteFlashSensorData();
            ws.SaveSensorUsageInfo();
            
            base.OnClosing(e);
        }

		private void StartButton_Click(object sender, EventArgs e)
		{
			// The configure buttons are disabled while running because configuration stops the
			// base.
			StartButton.Enabled = false;
            ConfigureButton.Enabled = false;
            if (configureButton2 != null) configureButton2.Enabled = false;
			StopButton.Enabled = true;
			labelRunning.Text = "Running";
			labelRunning.BackColor = System.Drawing.Color.LimeGreen;

			ws.Start();
		}

		private void StopButton_Click(object sender, EventArgs e)
		{
			StartButton.Enabled = true;
            ConfigureButton.Enabled = true;
            if (configureButton2 != null) configureButton2.Enabled = true;
			StopButton.Enabled = false;
			labelRunning.Text = "Stopped";
			labelRunning.BackColor = System.Drawing.Color.Orange;

			ws.Stop();
		}

		private void CloseButton_Click(object sender, EventArgs e)
		{
			Close();
		}

        /// <summary>
        /// Returns true when any SDK client has RunStatus RUNNING, and false with no server or an
        /// empty config list.
        /// </summary>
        private bool IsSdkStreaming()
        {
            bool isStreaming = false;
            if (sdkServer == null)
            {
                return isStreaming;
            }

            foreach (SdkConfigParams config in sdkServer.configs)
            {
                isStreaming = isStreaming || (config.RunStatus == SdkConfigParams.Status.RUNNING);
            }
            return isStreaming;
        }

        /// <summary>
        /// Acts only when SDK clients are streaming; otherwise nothing is stopped here. Choosing
        /// Cancel leaves streaming untouched.
        /// </summary>
        private void PairInitiated_Click(object sender, EventArgs e)
        {
            // whenever a pairing even initiates, shut everything down
            // cleanly, otherwise something just doesn't work locally.

            if (IsSdkStreaming())
            {
                if (MessageBox.Show(this, "Currently streaming samples.  Disconnect from all clients?", 
                    "Disconnect?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
                {
                    return;
                }

                sdkServer.Disconnect();
                ws.StopBase();
                ws.StartMonitorMode();    // might be scanning
                // buttonReconnect sits at labelRunning's position and was added to Controls first,
                // so it covers the status label until buttonReconnect_Click hides it.
                buttonReconnect.Visible = true;
            }
        }

		private void ConfigureButton_Click(object sender, EventArgs e)
    	{
            // The streaming state is captured before Disconnect so the Reconnect button can be
            // offered after the dialog closes.
            bool isStreaming = IsSdkStreaming();
            if (isStreaming)
            {
                if (MessageBox.Show(this, "Currently streaming samples.  Disconnect from all clients?", 
                    "Disconnect?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
                {
                    return;
                }
                sdkServer.Disconnect();
            }
                        
            // The base is stopped on every path, streaming or not, before the modal dialog opens.
            ws.StopBase();
            ConfigDialog dialog = new ConfigDialog(0, true, ws);
            dialog.ShowDialog();

            // apply possible port change to DGM settings
            WSSettings settings = WSSettingsManager.Get().Settings[0];
            // Settings[0] is read again after the dialog, so any pin change made there reaches
            // base 0.
            ws.SetDigitalIOPins(0, settings.DGMDigPin1, settings.DGMDigPin2);

            ws.StartMonitorMode();    // might be scanning
            if (isStreaming)
            {
                buttonReconnect.Visible = true;
            }
        }

        private void buttonReconnect_Click(object sender, EventArgs e)
        {
            // The button becomes visible only on paths where sdkServer was streaming, so sdkServer
            // is non-null here.
            sdkServer.Reconnect();
            buttonReconnect.Visible = false;
        }

        /// <summary>
        /// Handles the second base, index 1. Unlike ConfigureButton_Click it does not check SDK
        /// streaming, and it ends with ws.Start instead of StartMonitorMode.
        /// </summary>
        private void ConfigureButton2_Click(object sender, EventArgs e)
        {
            ws.StopBase();
            ConfigDialog dialog = new ConfigDialog(1, true, ws);
            dialog.ShowDialog();

            // apply possible port change to DGM settings
            WSSettings settings = WSSettingsManager.Get().Settings[1];
            ws.SetDigitalIOPins(1, settings.DGMDigPin1, settings.DGMDigPin2);

            ws.Start();
        }

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			base.OnPaintBackground(e);
			// Paints a 25-pixel vertical gradient, white to the control color, across the top
			// behind the transparent banner and label.
			using (System.Drawing.Drawing2D.LinearGradientBrush br = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.Point(0, 0), new System.Drawing.Point(0, 25), Color.White, SystemColors.Control))
			{
				e.Graphics.FillRectangle(br, new System.Drawing.Rectangle(0, 0, this.Width, 25));
			}
		}

		private void BaseControlWindow_Load(object sender, EventArgs e)
		{
			// Runs after the constructor has already started monitor mode; if WS reports it is not
			// in monitor mode, the window closes after the message.
			if (!ws.InMonitorMode()) 
			{
				MessageBox.Show("This application can not run without a wireless base connected.", "No Base", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				Close();
			}
		}

		private void SetupSystemMenu()
		{
			int hSysMenu;
			// With bRevert 0 the call returns the window's own copy of the system menu for
			// editing; reading Handle creates the window handle if it does not exist yet.
			hSysMenu = GetSystemMenu(Handle.ToInt32(), 0);
			// Appends an entry with flags 0xA00 and no text, then two items whose IDs are the MNI
			// constants checked in WndProc.
			AppendMenu(hSysMenu, 0xA00, 0, null);
			AppendMenu(hSysMenu, 0, MNI_ABOUT, "About Trigno Control Utility...");
            AppendMenu(hSysMenu, 0, MNI_HELP, "Trigno Control Utility and SDK Help...");
		}

		protected override void WndProc(ref Message m)
		{
			// Default handling runs first for every message, so the added menu entries only add
			// behaviour.
			base.WndProc(ref m);				// pass message to the normal windows handler

			// handle the system menu control if it fired our mesage...
			if (m.Msg == WM_SYSCOMMAND)
			{
				if (m.WParam.ToInt32() == MNI_ABOUT)		// user wants to see the about messagebox...
				{
					// Reports the entry assembly version, which may differ from the version field
					// in the title.
					MessageBox.Show("Trigno Control Utility Version " + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString() + "\r\n\r\nCopyright Evrelix, Inc. 2010-2012", "About", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				} 
                else if (m.WParam.ToInt32() == MNI_HELP)
                {
                    try
                    {
                        // Any exception from opening the help file is caught and reported rather
                        // than ending the application.
                        Help.ShowHelp(this, "emgsdk.chm");
                    }
                    catch
                    {
                        MessageBox.Show("Sorry, but the help system is not available.");
                    }
                }
			}
		}

		private const int WM_SYSCOMMAND = 0x112;
		/// <summary>
		/// Command IDs of the appended menu items, compared against WParam of WM_SYSCOMMAND.
		/// </summary>
		private const int MNI_ABOUT = 1001;
        private const int MNI_HELP = 1002;

        /// <summary>
        /// Runs every 500 ms once enabled. With clients present, local Start and Stop are disabled
        /// and the label shows the count, e.g. "Remote (2 users)". No code in this class re-enables
        /// both buttons, so after the last client leaves the zero-user branch applies. If either
        /// button is enabled, the tick returns early and the local display is left alone.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (sdkServer.configs.Count > 0)
            {
                StartButton.Enabled = false;
                StopButton.Enabled = false;

                if (sdkServer.configs.Count == 1)
                    labelRunning.Text = "Remote (" + sdkServer.configs.Count + " user)";
                else
                    labelRunning.Text = "Remote (" + sdkServer.configs.Count + " users)";
            }
            else if (!StartButton.Enabled && !StopButton.Enabled && sdkServer.configs.Count == 0)
            {
                labelRunning.Text = "Remote (0 users)";
            }
            else
                return;

            bool isStreaming = IsSdkStreaming();
            
            // update the trigger icon
            bool isTrigger = false;
            bool isListening = false;
            // If any client asks for a trigger start, the trigger icon is shown: armed if any
            // client is still waiting, received otherwise.
            foreach (SdkConfigParams config in sdkServer.configs)
            {
                isTrigger = isTrigger || config.triggerStartIn;
                isListening = isListening || config.waitingForTrigger;
            }
            
            if (!isTrigger)
            {
                pictureBoxSdkTrigger.Image = SensorBaseControl.Properties.Resources.sdk_trigger_disabled;
            }
            else
            {
                if (isListening)
                {
                    pictureBoxSdkTrigger.Image = SensorBaseControl.Properties.Resources.sdk_trigger_armed;
                }
                else
                {
                    pictureBoxSdkTrigger.Image = SensorBaseControl.Properties.Resources.sdk_trigger_recv;
                }
            }

            // update the main display
            if (isStreaming)
            {
                // While streaming, only the second configure button is disabled here.
                if (configureButton2 != null) configureButton2.Enabled = false;
                labelRunning.BackColor = Color.LimeGreen;
                pictureBoxSdkStreaming.Image = SensorBaseControl.Properties.Resources.sdk_datastream_on;
            }
            else
            {
                ConfigureButton.Enabled = true;
                if (configureButton2 != null) configureButton2.Enabled = true;
                labelRunning.BackColor = Color.Orange;
                pictureBoxSdkStreaming.Image = SensorBaseControl.Properties.Resources.sdk_datastream_off;
                // When not streaming, the trigger icon is reset to disabled, overriding the choice
                // made above.
                pictureBoxSdkTrigger.Image = SensorBaseControl.Properties.Resources.sdk_trigger_disabled;
            }
        }
    }
}
