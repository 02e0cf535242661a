using System.Windows.Forms;
using DF.Trigno;
using Xunit;

namespace SensorBaseControl.Tests
{
    public class WindowTests
    {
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
                        Assert.Equal("Delsys Trigno System Digital Protocol Version 2.6.9 ", client.Greeting);
                    }
                    window.Close();
                });
            }
        }
    }
}
