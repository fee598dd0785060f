/*
 * Drives SetupDialog's controls directly. Test connection is clicked first with no address, then
 * against a TestGateway. Edited controls are then read back through GetSettings. Controls are
 * found by type, text or position, so layout changes can break these lookups.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BriviLia.Tests
{
    public class SetupDialogTests
    {
        [Fact]
        public void TestConnection_AsksForAnAddressThenReadsTheGateway()
        {
            using (var gateway = new TestGateway(ObservingConditionsDriverTests.Response))
            using (var dialog = new SetupDialog(new DriverSettings()))
            {
                // Showing the form makes the button visible, which PerformClick needs before it
                // raises Click.
                dialog.Show();
                var address = dialog.Controls.OfType<TextBox>().Single();
                var test = dialog.Controls.OfType<Button>().Single(button => button.Text == "Test connection");
                // The status label is the one placed 221 pixels from the top.
                var status = dialog.Controls.OfType<Label>().Single(label => label.Top == 221);

                test.PerformClick();
                Assert.Equal("Enter the gateway IP address or host name first.", status.Text);

                address.Text = gateway.Address;
                test.PerformClick();
                var deadline = DateTime.UtcNow.AddSeconds(10);
                // The result arrives later, so the loop pumps window messages with DoEvents until
                // the status reads Success or 10 s pass.
                while (!status.Text.StartsWith("Success: ") && DateTime.UtcNow < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }

                // A fresh DriverSettings gives Outdoors, so the status shows 68 °F as 20 C and 55
                // % rather than the wh25 indoor values.
                Assert.StartsWith("Success: T/RH=Outdoors: T=20 C, RH=55 %", status.Text);
            }
        }

        [Fact]
        public void GetSettings_ReturnsWhatTheControlsHold()
        {
            using (var dialog = new SetupDialog(new DriverSettings { GatewayAddress = "old", PollIntervalSeconds = 10 }))
            {
                // Spaces around the address are trimmed. The first NumericUpDown holds the poll
                // interval and the second the HTTP timeout, and the Indoors radio button sits
                // inside the single group box.
                dialog.Controls.OfType<TextBox>().Single().Text = " 10.0.0.5 ";
                var numbers = dialog.Controls.OfType<NumericUpDown>().ToArray();
                numbers[0].Value = 60;
                numbers[1].Value = 2000;
                dialog.Controls.OfType<GroupBox>().Single().Controls.OfType<RadioButton>().Single(radio => radio.Text == "Indoors").Checked = true;

                var settings = dialog.GetSettings();

                Assert.Equal("10.0.0.5", settings.GatewayAddress);
                Assert.Equal(60, settings.PollIntervalSeconds);
                Assert.Equal(2000, settings.HttpTimeoutMilliseconds);
                Assert.Equal(TemperatureHumiditySource.Indoors, settings.TempHumiditySource);
            }
        }
    }
}
