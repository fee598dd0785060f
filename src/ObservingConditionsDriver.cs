/*
 * Exposes an Ecowitt weather gateway as a COM-visible ASCOM ObservingConditions V2 device, with
 * all hardware access going through the shared EcowittHardware.Instance. Each driver instance
 * records whether it holds one acquired connection and releases it on disconnect or disposal,
 * while Connected and EnsureConnected look at the shared hardware state instead. Weather
 * properties read a fresh snapshot per call and turn absent values into DriverException messages;
 * unsupported properties throw NotImplemented exceptions. Construction registers the object with
 * ServerLifetime, and disposal or finalization releases that registration at most once.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using ASCOM;
using ASCOM.DeviceInterface;

namespace BriviLia
{
    [ComVisible(true)]
    [Guid(DriverConstants.ClassId)]
    [ProgId(DriverConstants.DriverId)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IObservingConditionsV2))]
    public sealed class ObservingConditionsDriver : IObservingConditionsV2
    {
        /// <summary>
        /// Guards the four flags below, which the Connect and Disconnect background tasks change
        /// from other threads.
        /// </summary>
        private readonly object _instanceSync = new object();
        /// <summary>
        /// True only while this instance holds an acquisition on the shared hardware, so each
        /// instance releases at most what it acquired.
        /// </summary>
        private bool _thisClientConnected;
        /// <summary>
        /// True while a Connect or Disconnect background task is running; Connect and Disconnect
        /// return early while it is set.
        /// </summary>
        private bool _connecting;
        private bool _disposed;
        /// <summary>
        /// Keeps ServerLifetime.ReleaseObject to a single call per instance even if Dispose runs
        /// from both Dispose() and the finalizer.
        /// </summary>
        private bool _serverObjectReleased;

        public ObservingConditionsDriver()
        {
            // Paired with the single ReleaseObject in ReleaseServerObjectOnce.
            ServerLifetime.AddObject();
        }

        ~ObservingConditionsDriver()
        {
            // Runs the same release path as Dispose(), so a client that never disposes still gives
            // back its hardware acquisition and server registration.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            lock (_instanceSync)
            {
                // A second Dispose returns here without releasing the hardware again.
                if (_disposed) return;
                if (_thisClientConnected)
                {
                    EcowittHardware.Instance.ReleaseConnection();
                    _thisClientConnected = false;
                }

                // Set inside the lock, so a Connect task that finishes after this point sees it
                // and gives its new acquisition straight back.
                _disposed = true;
            }

            // Called after leaving the lock; ReleaseServerObjectOnce takes the lock itself to
            // check its own flag.
            ReleaseServerObjectOnce();
        }

        private void ReleaseServerObjectOnce()
        {
            lock (_instanceSync)
            {
                // The flag is set under the lock, but the ReleaseObject call runs outside it.
                if (_serverObjectReleased) return;
                _serverObjectReleased = true;
            }

            ServerLifetime.ReleaseObject();
        }

        #region IASCOMDevice

        public string Name => "APT Ecowitt driver";

        public string Description
        {
            get
            {
                // Unlike Name and DriverInfo, this getter throws NotConnectedException while the
                // hardware is disconnected.
                EnsureConnected();
                return DriverConstants.DriverDescription;
            }
        }

        public string DriverInfo =>
            "APT Ecowitt driver v1.0" + Environment.NewLine +
            "ASCOM ObservingConditions V2 local-server driver." + Environment.NewLine +
            "Reads Ecowitt /get_livedata_info over the LAN HTTP API.";

        public string DriverVersion => DriverConstants.DriverVersion;

        public short InterfaceVersion => DriverConstants.InterfaceVersion;

        public bool Connected
        {
            // Reads the shared hardware state, so this returns true when any client has connected,
            // even if this instance has not.
            get => EcowittHardware.Instance.IsConnected;
            set
            {
                ThrowIfDisposed();
                // The setter blocks until the hardware call finishes, unlike the asynchronous
                // Connect and Disconnect methods.
                if (value) ConnectSynchronouslyForThisClient();
                else DisconnectSynchronouslyForThisClient();
            }
        }

        public bool Connecting
        {
            get
            {
                lock (_instanceSync)
                {
                    return _connecting;
                }
            }
        }

        public void Connect()
        {
            ThrowIfDisposed();
            lock (_instanceSync)
            {
                // Returns without starting a task if this instance is already connected or already
                // changing state.
                if (_thisClientConnected || _connecting) return;
                _connecting = true;
            }

            Task.Run(() =>
            {
                try
                {
                    // Runs on a thread-pool thread; callers poll Connecting until it turns false
                    // and then read Connected.
                    EcowittHardware.Instance.AcquireConnection();
                    lock (_instanceSync)
                    {
                        // Dispose ran while the acquisition was in progress, so the new
                        // acquisition is released at once and this instance is not marked
                        // connected.
                        if (_disposed)
                        {
                            EcowittHardware.Instance.ReleaseConnection();
                            return;
                        }

                        _thisClientConnected = true;
                    }
                }
                catch
                {
                    // ASCOM asynchronous transitions report failures through Connected=false.
                }
                finally
                {
                    // Runs on success, failure and the disposed case alike, so Connecting always
                    // turns false when the task ends.
                    lock (_instanceSync)
                    {
                        _connecting = false;
                    }
                }
            });
        }

        public void Disconnect()
        {
            ThrowIfDisposed();
            lock (_instanceSync)
            {
                // Nothing to do when this instance neither holds nor is acquiring a connection.
                if ((!_thisClientConnected && !_connecting) || _disposed) return;
                // A Connect still in progress is not interrupted; a Disconnect called then returns
                // and does nothing.
                if (_connecting) return;
                _connecting = true;
            }

            Task.Run(() =>
            {
                try
                {
                    lock (_instanceSync)
                    {
                        // Checked again inside the task because Dispose may already have released
                        // this instance's acquisition.
                        if (_thisClientConnected)
                        {
                            EcowittHardware.Instance.ReleaseConnection();
                            _thisClientConnected = false;
                        }
                    }
                }
                finally
                {
                    lock (_instanceSync)
                    {
                        _connecting = false;
                    }
                }
            });
        }

        public void SetupDialog()
        {
            ThrowIfDisposed();
            // Settings can change only while no client at all holds the shared connection.
            if (EcowittHardware.Instance.IsConnected)
            {
                MessageBox.Show(
                    "Disconnect all clients from the driver before changing its Ecowitt network settings.",
                    "APT Ecowitt driver",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new SetupDialog(DriverSettings.Load()))
            {
                var foregroundWindow = NativeMethods.GetForegroundWindow();
                // Without a foreground window the dialog opens unowned; otherwise that window is
                // its owner, so it appears in front of the calling application.
                var result = foregroundWindow == IntPtr.Zero
                    ? dialog.ShowDialog()
                    : dialog.ShowDialog(new WindowHandleWrapper(foregroundWindow));

                if (result == DialogResult.OK)
                {
                    // Settings are saved only on OK; Cancel or closing the dialog leaves the
                    // stored settings as they were.
                    dialog.GetSettings().Save();
                }
            }
        }

        public ArrayList SupportedActions
        {
            get
            {
                EnsureConnected();
                // Returns a new empty list on each call; Action and the Command methods below
                // throw after the connection check.
                return new ArrayList();
            }
        }

        public string Action(string ActionName, string ActionParameters)
        {
            EnsureConnected();
            throw new MethodNotImplementedException("Action");
        }

        public void CommandBlind(string Command, bool Raw)
        {
            EnsureConnected();
            throw new MethodNotImplementedException("CommandBlind");
        }

        public bool CommandBool(string Command, bool Raw)
        {
            EnsureConnected();
            throw new MethodNotImplementedException("CommandBool");
        }

        public string CommandString(string Command, bool Raw)
        {
            EnsureConnected();
            throw new MethodNotImplementedException("CommandString");
        }

        #endregion

        #region IObservingConditionsV2

        public double AveragePeriod
        {
            get
            {
                EnsureConnected();
                return 0.0;
            }
            set
            {
                EnsureConnected();
                // Ecowitt readings represent the gateway's immediate latest
                // sample for each measurement, not an ASCOM-configured
                // averaging interval.
                if (Math.Abs(value) > 0.000000000001)
                {
                    throw new InvalidValueException(
                        "AveragePeriod",
                        value.ToString(CultureInfo.InvariantCulture),
                        "0.0");
                }
            }
        }

        public double CloudCover
        {
            get
            {
                EnsureConnected();
                throw UnsupportedProperty("CloudCover");
            }
        }

        /// <summary>
        /// Each of these getters checks the connection and fetches its own snapshot, so two
        /// properties read one after another may come from different snapshots.
        /// </summary>
        public double DewPoint => GetRequiredValue("DewPoint", s => s.DewPointC);

        public double Humidity => GetRequiredValue("Humidity", s => s.HumidityPercent);

        public double Pressure => GetRequiredValue("Pressure", s => s.PressureHpa);

        public double RainRate => GetRequiredValue("RainRate", s => s.RainRateMmPerHour);

        public double SkyBrightness => GetRequiredValue("SkyBrightness", s => s.SkyBrightnessLux);

        public double SkyQuality
        {
            get
            {
                EnsureConnected();
                throw UnsupportedProperty("SkyQuality");
            }
        }

        public double SkyTemperature
        {
            get
            {
                EnsureConnected();
                throw UnsupportedProperty("SkyTemperature");
            }
        }

        public double StarFWHM
        {
            get
            {
                EnsureConnected();
                throw UnsupportedProperty("StarFWHM");
            }
        }

        public double Temperature => GetRequiredValue("Temperature", s => s.TemperatureC);

        public double WindDirection => GetRequiredValue("WindDirection", s => s.WindDirectionDegrees);

        public double WindGust
        {
            get
            {
                EnsureConnected();
                // Gust is read from the hardware's two-minute gust value, not from the snapshot
                // used by the other wind properties.
                var gust = EcowittHardware.Instance.GetTwoMinuteWindGust();
                if (!gust.HasValue) throw MissingLatestValue("WindGust");
                return gust.Value;
            }
        }

        public double WindSpeed => GetRequiredValue("WindSpeed", s => s.WindSpeedMps);

        public void Refresh()
        {
            EnsureConnected();
            EcowittHardware.Instance.RequestRefresh();
        }

        public string SensorDescription(string PropertyName)
        {
            // Works without a connection; names are matched after trimming and lowercasing, so "
            // DewPoint " matches "dewpoint".
            switch (NormalizePropertyName(PropertyName, allowEmpty: false))
            {
                case "temperature":
                    return GetTemperatureHumiditySourceDescription("temperature");
                case "humidity":
                    return GetTemperatureHumiditySourceDescription("humidity");
                case "dewpoint":
                    return GetDewPointSourceDescription();
                case "pressure":
                    return "Ecowitt gateway/console absolute local barometric pressure";
                case "rainrate":
                    return "Ecowitt GW2000/3000 piezoelectric rain-rate sensor";
                case "skybrightness":
                    return "Ecowitt GW2000/3000 solar/ambient illuminance sensor (lux; not an SQM)";
                case "winddirection":
                    return "Ecowitt GW2000/3000 ultrasonic wind direction";
                case "windspeed":
                    return "Ecowitt GW2000/3000 ultrasonic wind speed";
                case "windgust":
                    return "Maximum Ecowitt GW2000/3000 gust sample retained over the preceding two minutes";
                case "cloudcover":
                case "skyquality":
                case "skytemperature":
                case "starfwhm":
                    // These are valid ASCOM names that this driver does not implement, so they
                    // throw MethodNotImplementedException instead of an invalid-name error.
                    throw new MethodNotImplementedException("SensorDescription(" + PropertyName + ")");
                default:
                    // A null name becomes empty, matches no case and ends here, and the message
                    // shows "<null>".
                    throw InvalidPropertyName("SensorDescription", PropertyName);
            }
        }

        private static string GetTemperatureHumiditySourceDescription(string measurement)
        {
            // Reads the saved settings on each call, so the description follows the most recently
            // saved setup choice.
            var settings = DriverSettings.Load();
            var locationDescription = settings.TempHumiditySource == TemperatureHumiditySource.Indoors
                ? "indoor"
                : "outdoor";

            return "Ecowitt gateway " + locationDescription + " " + measurement +
                   " channel selected in the driver setup";
        }

        private static string GetDewPointSourceDescription()
        {
            var settings = DriverSettings.Load();
            if (settings.TempHumiditySource == TemperatureHumiditySource.Indoors)
            {
                return "Dew point calculated from the selected Ecowitt indoor temperature and humidity";
            }

            return "Ecowitt outdoor dew point; calculated from the selected outdoor temperature and humidity if not supplied";
        }

        public double TimeSinceLastUpdate(string PropertyName)
        {
            EnsureConnected();
            var normalized = NormalizePropertyName(PropertyName, allowEmpty: true);
            // An empty, null or whitespace-only name skips validation and is passed to the
            // hardware as an empty string.
            if (!string.IsNullOrEmpty(normalized))
            {
                switch (normalized)
                {
                    case "temperature":
                    case "humidity":
                    case "dewpoint":
                    case "pressure":
                    case "rainrate":
                    case "windgust":
                    case "skybrightness":
                    case "winddirection":
                    case "windspeed":
                        // Implemented names fall through to the shared hardware lookup below with
                        // their lowercased form.
                        break;
                    case "cloudcover":
                    case "skyquality":
                    case "skytemperature":
                    case "starfwhm":
                        throw new MethodNotImplementedException("TimeSinceLastUpdate(" + PropertyName + ")");
                    default:
                        throw InvalidPropertyName("TimeSinceLastUpdate", PropertyName);
                }
            }

            return EcowittHardware.Instance.GetTimeSinceLastUpdate(normalized);
        }

        public IStateValueCollection DeviceState
        {
            get
            {
                EnsureConnected();
                // All values come from this one snapshot, except the gust, which is fetched
                // separately.
                var snapshot = EcowittHardware.Instance.GetSnapshot();
                var state = new StateValueCollection();
                // Absent readings are left out instead of being added as errors, so the collection
                // holds only the values the gateway supplied.
                AddIfPresent(state, "DewPoint", snapshot.DewPointC);
                AddIfPresent(state, "Humidity", snapshot.HumidityPercent);
                AddIfPresent(state, "Pressure", snapshot.PressureHpa);
                AddIfPresent(state, "RainRate", snapshot.RainRateMmPerHour);
                AddIfPresent(state, "SkyBrightness", snapshot.SkyBrightnessLux);
                AddIfPresent(state, "Temperature", snapshot.TemperatureC);
                AddIfPresent(state, "WindDirection", snapshot.WindDirectionDegrees);
                AddIfPresent(state, "WindSpeed", snapshot.WindSpeedMps);
                AddIfPresent(state, "WindGust", EcowittHardware.Instance.GetTwoMinuteWindGust());
                // Adds the snapshot's UTC timestamp as the collection's time stamp entry.
                state.Add(new StateValue(snapshot.TimestampUtc));
                return state;
            }
        }

        #endregion

        private void ConnectSynchronouslyForThisClient()
        {
            lock (_instanceSync)
            {
                // Already connected: returns without a second acquisition, so the hardware is
                // never acquired twice for one instance.
                if (_thisClientConnected) return;
            }

            // Called outside the lock, so a slow acquisition does not block Connecting or other
            // callers that only need the flags.
            EcowittHardware.Instance.AcquireConnection();
            lock (_instanceSync)
            {
                if (_disposed)
                {
                    EcowittHardware.Instance.ReleaseConnection();
                    // The acquisition is released before throwing, so disposal during a
                    // synchronous connect leaves no acquisition held.
                    throw new ObjectDisposedException(nameof(ObservingConditionsDriver));
                }

                _thisClientConnected = true;
            }
        }

        private void DisconnectSynchronouslyForThisClient()
        {
            lock (_instanceSync)
            {
                // Disconnecting an instance that never connected is a no-op and does not affect
                // other clients' connections.
                if (!_thisClientConnected) return;
                EcowittHardware.Instance.ReleaseConnection();
                _thisClientConnected = false;
            }
        }

        private double GetRequiredValue(string propertyName, Func<WeatherSnapshot, double?> selector)
        {
            EnsureConnected();
            // The selector picks one nullable field; for example, s => s.PressureHpa returning
            // null produces a DriverException naming Pressure.
            var value = selector(EcowittHardware.Instance.GetSnapshot());
            if (!value.HasValue) throw MissingLatestValue(propertyName);
            return value.Value;
        }

        private static void AddIfPresent(StateValueCollection state, string name, double? value)
        {
            // Nulls are dropped here, so DeviceState never contains an entry without a value.
            if (value.HasValue) state.Add(name, value.Value);
        }

        private static PropertyNotImplementedException UnsupportedProperty(string name)
        {
            // The false argument marks this as a property getter in the ASCOM exception.
            return new PropertyNotImplementedException(name, false);
        }

        private static DriverException MissingLatestValue(string name)
        {
            // A non-blank last error is added to the message, so the client can tell a network
            // failure from a reading the gateway did not report.
            var error = EcowittHardware.Instance.LastError;
            if (!string.IsNullOrWhiteSpace(error))
            {
                return new DriverException(
                    "No current Ecowitt value is available for " + name + ". " +
                    "Last network error: " + error);
            }

            return new DriverException(
                "Ecowitt did not supply a current value for " + name + ".");
        }

        private static string NormalizePropertyName(string name, bool allowEmpty)
        {
            if (name == null) name = string.Empty;
            // Lowercasing uses the invariant culture, so the match does not depend on the system
            // locale.
            var normalized = name.Trim().ToLowerInvariant();
            return allowEmpty && normalized.Length == 0 ? string.Empty : normalized;
        }

        private static InvalidValueException InvalidPropertyName(string method, string supplied)
        {
            // The supplied name is echoed unchanged, not normalized, so the message shows exactly
            // what the client passed.
            return new InvalidValueException(
                method,
                supplied ?? "<null>",
                "CloudCover, DewPoint, Humidity, Pressure, RainRate, SkyBrightness, " +
                "SkyQuality, SkyTemperature, StarFWHM, Temperature, WindDirection, " +
                "WindGust or WindSpeed");
        }

        private void EnsureConnected()
        {
            ThrowIfDisposed();
            // Tests the shared hardware state, not this instance's own flag, so an instance can
            // read values while another client holds the connection.
            if (!EcowittHardware.Instance.IsConnected)
            {
                throw new NotConnectedException("APT Ecowitt driver is not connected.");
            }
        }

        private void ThrowIfDisposed()
        {
            lock (_instanceSync)
            {
                // Checked under the lock so the disposed flag is read consistently with Dispose
                // and the background tasks.
                if (_disposed) throw new ObjectDisposedException(nameof(ObservingConditionsDriver));
            }
        }

        internal sealed class WindowHandleWrapper : IWin32Window
        {
            public WindowHandleWrapper(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        internal static class NativeMethods
        {
            /// <summary>
            /// Returns IntPtr.Zero when no window has focus; SetupDialog checks for that value.
            /// </summary>
            [DllImport("user32.dll")]
            internal static extern IntPtr GetForegroundWindow();
        }
    }
}
