using System;
using System.Globalization;
using ASCOM.Utilities;

namespace BriviLia
{
    /// <summary>
    /// Stores the driver’s persistent user-configurable settings.
    ///
    /// This class provides helper methods for loading and saving those values
    /// using the ASCOM Profile mechanism.
    /// </summary>
    internal sealed class DriverSettings
    {
        /// <summary>
        /// These key names are the persistent contract with saved profiles; renaming one makes
        /// existing user settings invisible.
        /// </summary>
        private const string GatewayAddressKey = "GatewayAddress";
        private const string PollIntervalKey = "PollIntervalSeconds";
        private const string HttpTimeoutKey = "HttpTimeoutMilliseconds";
        private const string TemperatureHumiditySourceKey = "TemperatureHumiditySource";
        /// <summary>
        /// An empty gateway address means none has been configured.
        /// </summary>
        private const string DefaultGatewayAddress = "";
        private const int DefaultPollInterval = 10;
        private const int MinimumPollInterval = 5;
        private const int MaximumPollInterval = 300;
        private const int DefaultHttpTimeoutMilliseconds = 5000;
        private const int MinimumHttpTimeoutMilliseconds = 1000;
        private const int MaximumHttpTimeoutMilliseconds = 30000;
        private const string DefaultTempHumiditySource = "Outdoors";
        /// <summary>
        /// Initial values match the defaults used by Load, so a new instance that is saved without
        /// changes behaves like a fresh profile.
        /// </summary>
        public string GatewayAddress { get; set; } = string.Empty;

        /// <summary>
        /// Left as the enum's default member, Outdoors, which is also the Load default.
        /// </summary>
        public TemperatureHumiditySource TempHumiditySource { get; set; }

        public int PollIntervalSeconds { get; set; } = DefaultPollInterval;

        public int HttpTimeoutMilliseconds { get; set; } = DefaultHttpTimeoutMilliseconds;

        /// <summary>
        /// Loads settings from the ASCOM Profile.
        /// </summary>
        /// <returns>
        /// Current configured values, or sensible defaults if the user has not
        /// yet saved custom settings.
        /// </returns>
        public static DriverSettings Load()
        {
            using (Profile profile = new Profile())
            {
                profile.DeviceType = "ObservingConditions";

                return new DriverSettings
                {
                    GatewayAddress = profile.GetValue(
                        DriverConstants.DriverId,
                        GatewayAddressKey,
                        string.Empty,
                        DefaultGatewayAddress),
                    PollIntervalSeconds = ParseInt(
                        profile.GetValue(
                            DriverConstants.DriverId,
                            PollIntervalKey,
                            string.Empty,
                            DefaultPollInterval.ToString(CultureInfo.InvariantCulture)),
                        DefaultPollInterval,
                        MinimumPollInterval,
                        MaximumPollInterval),
                    HttpTimeoutMilliseconds = ParseInt(
                        profile.GetValue(
                            DriverConstants.DriverId,
                            HttpTimeoutKey,
                            string.Empty,
                            DefaultHttpTimeoutMilliseconds.ToString(CultureInfo.InvariantCulture)),
                        DefaultHttpTimeoutMilliseconds,
                        MinimumHttpTimeoutMilliseconds,
                        MaximumHttpTimeoutMilliseconds),
                    TempHumiditySource = ParseTemperatureHumiditySource(
                        profile.GetValue(
                            DriverConstants.DriverId,
                            TemperatureHumiditySourceKey,
                            string.Empty,
                            DefaultTempHumiditySource))
                };
            }
        }

        /// <summary>
        /// Saves the current settings into the ASCOM Profile.
        /// </summary>
        public void Save()
        {
            // Values are clamped before writing, e.g. a poll interval of 2 is stored as 5 and one
            // of 600 as 300.
            PollIntervalSeconds = Math.Max(MinimumPollInterval, Math.Min(MaximumPollInterval, PollIntervalSeconds));

            HttpTimeoutMilliseconds = Math.Max(
                MinimumHttpTimeoutMilliseconds,
                Math.Min(MaximumHttpTimeoutMilliseconds, HttpTimeoutMilliseconds));

            using (Profile profile = new Profile())
            {
                profile.DeviceType = "ObservingConditions";

                profile.WriteValue(
                    DriverConstants.DriverId,
                    GatewayAddressKey,
                    GatewayAddress ?? string.Empty,
                    string.Empty);

                profile.WriteValue(
                    DriverConstants.DriverId,
                    PollIntervalKey,
                    PollIntervalSeconds.ToString(CultureInfo.InvariantCulture),
                    string.Empty);

                profile.WriteValue(
                    DriverConstants.DriverId,
                    HttpTimeoutKey,
                    HttpTimeoutMilliseconds.ToString(CultureInfo.InvariantCulture),
                    string.Empty);

                // Stored as the enum member name, which ParseTemperatureHumiditySource reads back
                // without regard to case.
                profile.WriteValue(
                    DriverConstants.DriverId,
                    TemperatureHumiditySourceKey,
                    TempHumiditySource.ToString(),
                    string.Empty);
            }
        }

        /// <summary>
        /// Parses an integer Profile value and clamps it into the supplied range.
        /// </summary>
        /// <param name="text">Raw text from the ASCOM Profile.</param>
        /// <param name="defaultValue">
        /// Value to use when the text is missing or invalid.
        /// </param>
        /// <param name="min">Minimum permitted value.</param>
        /// <param name="max">Maximum permitted value.</param>
        /// <returns>
        /// Parsed integer constrained to the supplied minimum and maximum.
        /// </returns>
        private static int ParseInt(string text, int defaultValue, int min, int max)
        {
            int value;
            if (!int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value))
            {
                value = defaultValue;
            }

            return Math.Max(min, Math.Min(max, value));
        }
        /// <summary>
        /// Only "Indoors", in any case, selects the indoor sensor; empty, unknown or misspelled
        /// text selects Outdoors.
        /// </summary>
        private static TemperatureHumiditySource ParseTemperatureHumiditySource(string text)
        {
            return string.Equals(text, TemperatureHumiditySource.Indoors.ToString(), StringComparison.OrdinalIgnoreCase)
                ? TemperatureHumiditySource.Indoors
                : TemperatureHumiditySource.Outdoors;
        }
    }
}
