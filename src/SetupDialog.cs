/*
 * Builds a fixed-size dialog that edits driver settings. The constructor copies the incoming
 * DriverSettings into controls, clamping numeric values to the spinner ranges. After the form is
 * shown, GetSettings reads the controls back into a new DriverSettings. The Test connection button
 * reads live data on a worker thread using the address, timeout and source currently entered, not
 * the saved ones. It then shows the snapshot or the error text in a status label, so the
 * connection can be checked before the values are accepted.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BriviLia
{
    internal sealed class SetupDialog : Form
    {
        private readonly TextBox _gatewayTextBox;
        private readonly NumericUpDown _pollInterval;
        private readonly NumericUpDown _timeout;
        private readonly RadioButton _outdoorsRadio;
        private readonly RadioButton _indoorsRadio;
        private readonly Label _statusLabel;
        private readonly Button _testButton;

        public SetupDialog(DriverSettings settings)
        {
            Text = "Skyframe Ecowitt driver setup";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(580, 415);

            Label intro = new Label
            {
                Left = 16,
                Top = 14,
                Width = 548,
                Height = 38,
                Text = "Enter the IP address or host name of the Ecowitt gateway/console. The weather sensors themselves are not the LAN endpoint."
            };

            Label hostLabel = new Label { Left = 16, Top = 67, Width = 150, Text = "Gateway address:" };
            // A null stored address shows as an empty box.
            _gatewayTextBox = new TextBox { Left = 170, Top = 63, Width = 286, Text = settings.GatewayAddress ?? String.Empty };
            Label hostHint = new Label
            {
                Left = 170,
                Top = 88,
                Width = 390,
                Text = "Example: 192.168.1.120 or http://192.168.1.120"
            };

            Label pollLabel = new Label { Left = 16, Top = 124, Width = 150, Text = "Poll interval (s):" };
            // Value is clamped because NumericUpDown throws when Value lies outside
            // Minimum..Maximum; a stored 2 shows as 5 and 600 shows as 300.
            _pollInterval = new NumericUpDown
            {
                Left = 170,
                Top = 120,
                Width = 90,
                Minimum = 5,
                Maximum = 300,
                Value = Math.Max(5, Math.Min(300, settings.PollIntervalSeconds))
            };
            Label timeoutLabel = new Label { Left = 290, Top = 124, Width = 130, Text = "HTTP timeout (ms):" };
            // Clamped the same way, so a stored 500 shows as 1000; the arrows step by a whole
            // second.
            _timeout = new NumericUpDown
            {
                Left = 430,
                Top = 120,
                Width = 110,
                Minimum = 1000,
                Maximum = 30000,
                Increment = 1000,
                Value = Math.Max(1000, Math.Min(30000, settings.HttpTimeoutMilliseconds))
            };

            GroupBox sourceGroup = new GroupBox
            {
                Left = 16,
                Top = 153,
                Width = 548,
                Height = 56,
                Text = "Temperature/Humidity"
            };
            // Checked for every value except Indoors, so exactly one radio starts checked even for
            // an unexpected enum value.
            _outdoorsRadio = new RadioButton
            {
                Left = 154,
                Top = 22,
                Width = 95,
                Text = "Outdoors",
                Checked = settings.TempHumiditySource != TemperatureHumiditySource.Indoors
            };
            _indoorsRadio = new RadioButton
            {
                Left = 278,
                Top = 22,
                Width = 95,
                Text = "Indoors",
                Checked = settings.TempHumiditySource == TemperatureHumiditySource.Indoors
            };
            // Placing both radios in the same group box makes them mutually exclusive.
            sourceGroup.Controls.Add(_outdoorsRadio);
            sourceGroup.Controls.Add(_indoorsRadio);

            _testButton = new Button { Left = 16, Top = 224, Width = 110, Height = 28, Text = "Test connection" };
            _testButton.Click += TestButtonOnClick;
            _statusLabel = new Label { Left = 140, Top = 221, Width = 424, Height = 58, Text = "" };

            Label promo = new Label
            {
                Left = 16,
                Top = 256,
                Width = 548,
                Height = 110,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Made by the authors of Skyframe (Sky Imaging Suite)\r\n\r\nwww.skyframe.example\r\n\r\nSupport is welcome! :)"
            };

            // Clicking either button closes the form with its DialogResult, and
            // AcceptButton/CancelButton also map Enter and Esc to them.
            Button ok = new Button { Left = 376, Top = 365, Width = 90, Height = 28, Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Left = 474, Top = 365, Width = 90, Height = 28, Text = "Cancel", DialogResult = DialogResult.Cancel };
            AcceptButton = ok;
            CancelButton = cancel;

            Controls.AddRange(new Control[]
            {
                intro, hostLabel, _gatewayTextBox, hostHint,
                pollLabel, _pollInterval, timeoutLabel, _timeout,
                sourceGroup,
                _testButton, _statusLabel, promo, ok, cancel
            });
        }

        /// <summary>
        /// Returns a new object rather than changing the one passed to the constructor. The address
        /// is only trimmed and may be empty; the numbers are already within the spinner ranges.
        /// </summary>
        public DriverSettings GetSettings()
        {
            return new DriverSettings
            {
                GatewayAddress = _gatewayTextBox.Text.Trim(),
                PollIntervalSeconds = (int)_pollInterval.Value,
                HttpTimeoutMilliseconds = (int)_timeout.Value,
                TempHumiditySource = GetSelectedTemperatureHumiditySource()
            };
        }

        /// <summary>
        /// Indoors only when its radio is checked; otherwise Outdoors.
        /// </summary>
        private TemperatureHumiditySource GetSelectedTemperatureHumiditySource()
        {
            return _indoorsRadio.Checked
                ? TemperatureHumiditySource.Indoors
                : TemperatureHumiditySource.Outdoors;
        }

        /// <summary>
        /// An async void handler has no caller to receive exceptions, so all failures are caught
        /// below and shown as text.
        /// </summary>
        private async void TestButtonOnClick(object sender, EventArgs e)
        {
            string address = _gatewayTextBox.Text.Trim();
            if (String.IsNullOrWhiteSpace(address))
            {
                _statusLabel.Text = "Enter the gateway IP address or host name first.";
                return;
            }

            // Disabling the button prevents overlapping tests while a request runs; finally
            // re-enables it whether the read succeeds or fails.
            _testButton.Enabled = false;
            _statusLabel.Text = "Reading /get_livedata_info?...";
            try
            {
                // Control values are read here on the UI thread because the lambda below runs on a
                // thread-pool thread.
                int timeout = (int)_timeout.Value;
                var source = GetSelectedTemperatureHumiditySource();
                // Constructing the client and calling GetLiveData run off the UI thread so the
                // form stays responsive; await resumes on the UI context, which makes the label
                // updates that follow valid.
                var snapshot = await System.Threading.Tasks.Task.Run(() => new EcowittClient(address, timeout, source).GetLiveData());
                _statusLabel.Text = "Success: " + snapshot.ToShortString();
            }
            catch (Exception ex)
            {
                // Any exception, including a timeout, is reduced to its message.
                _statusLabel.Text = "Failed: " + ex.Message;
            }
            finally
            {
                _testButton.Enabled = true;
            }
        }
    }
}
