namespace SensorBaseControl 
{
	partial class BaseControlWindow
	{

		#region Win32APIistuff
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		static extern int GetSystemMenu(int hwnd, int bRevert);

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		static extern int AppendMenu(int hMenu, int Flagsw, int IDNewItem, string lpNewItem);

		#endregion
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BaseControlWindow));
            this.CloseButton = new System.Windows.Forms.Button();
            this.labelRunning = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.pictureBoxSdkTrigger = new System.Windows.Forms.PictureBox();
            this.StopButton = new System.Windows.Forms.Button();
            this.StartButton = new System.Windows.Forms.Button();
            this.pictureBoxSdkStreaming = new System.Windows.Forms.PictureBox();
            this.labelBaseID = new System.Windows.Forms.Label();
            this.MainControl = new DF.Trigno.StatusControl();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.ConfigureButton = new System.Windows.Forms.Button();
            this.buttonReconnect = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSdkTrigger)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSdkStreaming)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // CloseButton
            // 
            this.CloseButton.Location = new System.Drawing.Point(12, 443);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(72, 36);
            this.CloseButton.TabIndex = 3;
            this.CloseButton.Text = "Close";
            this.CloseButton.UseVisualStyleBackColor = true;
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // labelRunning
            // 
            this.labelRunning.BackColor = System.Drawing.Color.Orange;
            this.labelRunning.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelRunning.Location = new System.Drawing.Point(128, 442);
            this.labelRunning.Name = "labelRunning";
            this.labelRunning.Size = new System.Drawing.Size(215, 36);
            this.labelRunning.TabIndex = 6;
            this.labelRunning.Text = "Stopped";
            this.labelRunning.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pictureBoxSdkTrigger
            // 
            this.pictureBoxSdkTrigger.Location = new System.Drawing.Point(90, 444);
            this.pictureBoxSdkTrigger.Name = "pictureBoxSdkTrigger";
            this.pictureBoxSdkTrigger.Size = new System.Drawing.Size(32, 16);
            this.pictureBoxSdkTrigger.TabIndex = 10;
            this.pictureBoxSdkTrigger.TabStop = false;
            this.toolTip1.SetToolTip(this.pictureBoxSdkTrigger, "Trigger Status");
            // 
            // StopButton
            // 
            this.StopButton.Enabled = false;
            this.StopButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.StopButton.Image = global::SensorBaseControl.Properties.Resources.stop;
            this.StopButton.Location = new System.Drawing.Point(128, 43);
            this.StopButton.Name = "StopButton";
            this.StopButton.Size = new System.Drawing.Size(107, 42);
            this.StopButton.TabIndex = 2;
            this.StopButton.Text = "Stop Analog";
            this.StopButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.StopButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.toolTip1.SetToolTip(this.StopButton, "Trigger data collection stop");
            this.StopButton.Click += new System.EventHandler(this.StopButton_Click);
            // 
            // StartButton
            // 
            this.StartButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.StartButton.Image = global::SensorBaseControl.Properties.Resources.start;
            this.StartButton.Location = new System.Drawing.Point(12, 43);
            this.StartButton.Name = "StartButton";
            this.StartButton.Size = new System.Drawing.Size(110, 42);
            this.StartButton.TabIndex = 1;
            this.StartButton.Text = "Start Analog";
            this.StartButton.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.StartButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.toolTip1.SetToolTip(this.StartButton, "Trigger data collection start");
            this.StartButton.Click += new System.EventHandler(this.StartButton_Click);
            // 
            // pictureBoxSdkStreaming
            // 
            this.pictureBoxSdkStreaming.Location = new System.Drawing.Point(90, 462);
            this.pictureBoxSdkStreaming.Name = "pictureBoxSdkStreaming";
            this.pictureBoxSdkStreaming.Size = new System.Drawing.Size(32, 16);
            this.pictureBoxSdkStreaming.TabIndex = 10;
            this.pictureBoxSdkStreaming.TabStop = false;
            this.toolTip1.SetToolTip(this.pictureBoxSdkStreaming, "Streaming data...");
            // 
            // labelBaseID
            // 
            this.labelBaseID.BackColor = System.Drawing.Color.Transparent;
            this.labelBaseID.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelBaseID.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.labelBaseID.Location = new System.Drawing.Point(311, 9);
            this.labelBaseID.Name = "labelBaseID";
            this.labelBaseID.Size = new System.Drawing.Size(150, 23);
            this.labelBaseID.TabIndex = 8;
            this.labelBaseID.Text = "label1";
            this.labelBaseID.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // MainControl
            // 
            this.MainControl.Location = new System.Drawing.Point(12, 40);
            this.MainControl.Name = "MainControl";
            this.MainControl.Size = new System.Drawing.Size(453, 401);
            this.MainControl.TabIndex = 9;
            // 
            // timer1
            // 
            this.timer1.Interval = 500;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.Image = global::SensorBaseControl.Properties.Resources.banner;
            this.pictureBox1.Location = new System.Drawing.Point(12, 6);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(447, 29);
            this.pictureBox1.TabIndex = 7;
            this.pictureBox1.TabStop = false;
            // 
            // ConfigureButton
            // 
            this.ConfigureButton.Image = global::SensorBaseControl.Properties.Resources.config;
            this.ConfigureButton.Location = new System.Drawing.Point(349, 443);
            this.ConfigureButton.Name = "ConfigureButton";
            this.ConfigureButton.Size = new System.Drawing.Size(110, 36);
            this.ConfigureButton.TabIndex = 4;
            this.ConfigureButton.Text = "Configure";
            this.ConfigureButton.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.ConfigureButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.ConfigureButton.UseVisualStyleBackColor = true;
            this.ConfigureButton.Click += new System.EventHandler(this.ConfigureButton_Click);
            // 
            // buttonReconnect
            // 
            this.buttonReconnect.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
            this.buttonReconnect.Location = new System.Drawing.Point(128, 442);
            this.buttonReconnect.Name = "buttonReconnect";
            this.buttonReconnect.Size = new System.Drawing.Size(215, 36);
            this.buttonReconnect.TabIndex = 11;
            this.buttonReconnect.Text = "Reconnect";
            this.buttonReconnect.UseVisualStyleBackColor = true;
            this.buttonReconnect.Visible = false;
            this.buttonReconnect.Click += new System.EventHandler(this.buttonReconnect_Click);
            // 
            // BaseControlWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(471, 491);
            this.Controls.Add(this.buttonReconnect);
            this.Controls.Add(this.pictureBoxSdkStreaming);
            this.Controls.Add(this.pictureBoxSdkTrigger);
            this.Controls.Add(this.labelBaseID);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.labelRunning);
            this.Controls.Add(this.ConfigureButton);
            this.Controls.Add(this.CloseButton);
            this.Controls.Add(this.StopButton);
            this.Controls.Add(this.StartButton);
            this.Controls.Add(this.MainControl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "BaseControlWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.BaseControlWindow_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSdkTrigger)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSdkStreaming)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Button StartButton;
		private System.Windows.Forms.Button StopButton;
		private System.Windows.Forms.Button CloseButton;
		private System.Windows.Forms.Button ConfigureButton;
		private System.Windows.Forms.Label labelRunning;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label labelBaseID;
		private DF.Trigno.StatusControl MainControl;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.PictureBox pictureBoxSdkTrigger;
		private System.Windows.Forms.PictureBox pictureBoxSdkStreaming;
		private System.Windows.Forms.Button buttonReconnect;
	}
}
