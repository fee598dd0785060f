/*
 * Checks that DriverSettings survives a save and load through the stored profile, and that saving
 * and loading pull the poll interval and HTTP timeout back into range. The tests share one real
 * settings store, so each test saves before it loads.
 */
using ASCOM.Utilities;
using Xunit;

namespace BriviLia.Tests
{
    public class DriverSettingsTests
    {
        [Fact]
        public void SaveThenLoad_KeepsEveryValue()
        {
            new DriverSettings
            {
                GatewayAddress = "gateway.local:8080",
                PollIntervalSeconds = 42,
                HttpTimeoutMilliseconds = 7000,
                TempHumiditySource = TemperatureHumiditySource.Indoors
            }.Save();

            var loaded = DriverSettings.Load();

            Assert.Equal("gateway.local:8080", loaded.GatewayAddress);
            Assert.Equal(42, loaded.PollIntervalSeconds);
            Assert.Equal(7000, loaded.HttpTimeoutMilliseconds);
            Assert.Equal(TemperatureHumiditySource.Indoors, loaded.TempHumiditySource);
        }

        [Fact]
        public void Save_ClampsPollIntervalAndTimeout()
        {
            // 2 s is raised to 5 and 60000 ms lowered to 30000, which shows the limits the stored
            // values are held to.
            new DriverSettings { PollIntervalSeconds = 2, HttpTimeoutMilliseconds = 60000 }.Save();

            var loaded = DriverSettings.Load();

            Assert.Equal(5, loaded.PollIntervalSeconds);
            Assert.Equal(30000, loaded.HttpTimeoutMilliseconds);
        }

        [Fact]
        public void Load_ReadsStoredTextOtherThanIndoorsAsOutdoors()
        {
            // Writes raw text under the key DriverSettings reads, bypassing Save, to see how Load
            // treats values Save would never produce.
            using (var profile = new Profile { DeviceType = "ObservingConditions" })
            {
                profile.WriteValue(DriverConstants.DriverId, "TemperatureHumiditySource", "Indoor", string.Empty);
                profile.WriteValue(DriverConstants.DriverId, "PollIntervalSeconds", "600", string.Empty);
            }

            var loaded = DriverSettings.Load();

            // "Indoor" is not the exact enum text, so Load falls back to Outdoors rather than
            // failing. The stored 600 s comes back as 300, so Load clamps as well.
            Assert.Equal(TemperatureHumiditySource.Outdoors, loaded.TempHumiditySource);
            Assert.Equal(300, loaded.PollIntervalSeconds);
        }
    }
}
