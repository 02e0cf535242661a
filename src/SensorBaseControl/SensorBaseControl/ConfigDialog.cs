/*
 * Hosts a TrignoConfigControl for one base; the three-argument constructor stores base index, show
 * flag and WS before InitializeComponent passes them to the control.
 */
using System.Windows.Forms;

using DF.Trigno;

namespace SensorBaseControl
{
    public partial class ConfigDialog : Form
    {
        private int m_baseId;
        private bool m_show; 
        private WS m_ws;
        
        public ConfigDialog()
        {
            InitializeComponent();
        }

        public ConfigDialog(int baseId, bool show, WS ws)
        {
            m_baseId = baseId;
            m_show = show;
            m_ws = ws;
            InitializeComponent();
        }
    }
}
