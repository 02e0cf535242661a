/*
 * Refuses to start when WS.InstanceRunning reports another program using the base; otherwise runs
 * BaseControlWindow on an STA thread. Any exception escaping startup or the message loop is shown
 * with its stack trace in a message box.
 */
using System;
using System.Windows.Forms;

using DF.Trigno;

namespace SensorBaseControl
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			try
			{
				if (WS.InstanceRunning() == true)
				{
					MessageBox.Show("Another program is already communicating with the Trigno base.", "Error Loading Trigno Base Driver", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
				}

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new BaseControlWindow());
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + e.StackTrace.ToString());
            }
        }
    }
}
