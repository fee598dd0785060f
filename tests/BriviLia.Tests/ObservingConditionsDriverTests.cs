/*
 * Drives ObservingConditionsDriver against a TestGateway on the loopback address. Each test builds
 * drivers that read the saved settings, connects them, and checks readings, errors, shared
 * connections, refresh behaviour and the rest of the interface. The constructor saves settings
 * aimed at a fresh gateway. Dispose disposes every driver made through NewDriver, then the
 * gateway. Response and SaveSettings are reused by other test classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ASCOM;
using ASCOM.DeviceInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriviLia.Tests
{
    public sealed class ObservingConditionsDriverTests : IDisposable
    {
        /// <summary>
        /// Temperatures are in °F, so the outdoor 68 and 50 become 20 °C and 10 °C. The wh25 block
        /// supplies the pressure of 1005 hPa and the indoor 22 °C and 40 %.
        /// </summary>
        internal const string Response = @"{
            ""common_list"": [
                {""id"": ""0x02"", ""val"": ""68.0"", ""unit"": ""F""},
                {""id"": ""0x07"", ""val"": ""55%""},
                {""id"": ""0x03"", ""val"": ""50.0"", ""unit"": ""F""},
                {""id"": ""0x0A"", ""val"": ""180""},
                {""id"": ""0x0B"", ""val"": ""36 km/h""},
                {""id"": ""0x0C"", ""val"": ""72 km/h""},
                {""id"": ""0x15"", ""val"": ""10 W/m2""}
            ],
            ""piezoRain"": [{""id"": ""0x0E"", ""val"": ""2.5 mm/Hr""}],
            ""wh25"": [{""intemp"": ""22.0"", ""inhumi"": ""40%"", ""abs"": ""1005.0 hPa""}]
        }";

        private readonly TestGateway _gateway = new TestGateway(Response);
        private readonly List<ObservingConditionsDriver> _drivers = new List<ObservingConditionsDriver>();

        public ObservingConditionsDriverTests()
        {
            // xUnit makes a new instance for each test, so every test starts with settings aimed
            // at its own gateway and the Outdoors choice.
            SaveSettings(_gateway.Address, TemperatureHumiditySource.Outdoors);
        }

        public void Dispose()
        {
            _drivers.ForEach(driver => driver.Dispose());
            _gateway.Dispose();
        }

        [Fact]
        public void Connected_ServesEveryReadingInMetricUnits()
        {
            var driver = NewDriver();
            // Setting Connected to true blocks until the connection is up, so readings are
            // available on the next line without waiting as Connect needs.
            driver.Connected = true;

            Assert.True(driver.Connected);
            Assert.Equal(20.0, driver.Temperature, 6);
            Assert.Equal(55.0, driver.Humidity, 6);
            Assert.Equal(10.0, driver.DewPoint, 6);
            Assert.Equal(1005.0, driver.Pressure, 6);
            Assert.Equal(2.5, driver.RainRate, 6);
            // 10 W/m² times 126.7 gives 1267 lux; the 72 km/h gust and 36 km/h speed become 20 and
            // 10 m/s.
            Assert.Equal(1267.0, driver.SkyBrightness, 6);
            Assert.Equal(180.0, driver.WindDirection, 6);
            Assert.Equal(10.0, driver.WindSpeed, 6);
            Assert.Equal(20.0, driver.WindGust, 6);
        }

        [Fact]
        public void Readings_ReportMissingUnsupportedAndUnconnected()
        {
            _gateway.Response = @"{""common_list"": [{""id"": ""0x02"", ""val"": ""20.0"", ""unit"": ""C""}]}";
            var driver = NewDriver();
            Assert.Throws<NotConnectedException>(() => driver.Temperature);

            driver.Connected = true;

            // Assert.Throws matches the exact type, so a reading the gateway did not send raises a
            // plain DriverException. CloudCover and StarFWHM raise
            // PropertyNotImplementedException.
            Assert.Throws<DriverException>(() => driver.Pressure);
            Assert.Throws<DriverException>(() => driver.WindGust);
            Assert.Throws<PropertyNotImplementedException>(() => driver.CloudCover);
            Assert.Throws<PropertyNotImplementedException>(() => driver.StarFWHM);
        }

        [Fact]
        public void Connecting_FailsWithoutAddressOrListener()
        {
            var driver = NewDriver();
            // The driver exists before the settings change, so the address is read when
            // connecting. An empty address and a port with nothing listening both make the
            // synchronous connect throw.
            SaveSettings(string.Empty, TemperatureHumiditySource.Outdoors);
            Assert.Throws<DriverException>(() => driver.Connected = true);

            SaveSettings("127.0.0.1:" + TestGateway.FreePort(), TemperatureHumiditySource.Outdoors);
            Assert.Throws<DriverException>(() => driver.Connected = true);

            // The asynchronous Connect raises nothing for the same failure; it only ends with
            // Connected false.
            driver.Connect();
            WaitWhileConnecting(driver);
            Assert.False(driver.Connected);
        }

        [Fact]
        public void Connect_SharesOneGatewayConnectionBetweenClients()
        {
            var first = NewDriver();
            var second = NewDriver();

            // One driver connects asynchronously, the other synchronously; the gateway's single
            // request shows the second reused the first one's connection and data.
            first.Connect();
            WaitWhileConnecting(first);
            Assert.True(first.Connected);
            second.Connected = true;
            Assert.Equal(1, _gateway.RequestCount);

            // After the first client leaves, the shared connection stays up for the second; once
            // the second leaves too, neither is connected.
            first.Disconnect();
            WaitWhileConnecting(first);
            Assert.Equal(20.0, second.Temperature, 6);

            second.Connected = false;
            Assert.False(first.Connected);
            Assert.Throws<NotConnectedException>(() => second.Temperature);
        }

        [Fact]
        public void WindGust_KeepsTheHighestGustAfterRefresh()
        {
            var driver = NewDriver();
            driver.Connected = true;
            // New data lowers the gust to 18 km/h (5 m/s) and the speed to 9 km/h (2.5 m/s).
            // Waiting for the speed to fall below 5 proves the new data arrived, yet the gust
            // still reports the earlier 20 m/s.
            _gateway.Response = Response.Replace("72 km/h", "18 km/h").Replace("36 km/h", "9 km/h");

            driver.Refresh();
            WaitUntil(() => driver.WindSpeed < 5.0);

            Assert.Equal(20.0, driver.WindGust, 6);
        }

        [Fact]
        public void Reconnect_IgnoresTheFetchLeftPendingByTheLastRelease()
        {
            var driver = NewDriver();
            driver.Connected = true;
            // The fetch started by Refresh is held 1.5 s in the old gateway, and the driver
            // disconnects while it is still pending.
            _gateway.DelayMilliseconds = 1500;
            driver.Refresh();
            WaitUntil(() => _gateway.RequestCount == 2);
            driver.Connected = false;

            // The new gateway reports 50 °F, that is 10 °C. After 2 s the old 20 °C reply has come
            // back, yet the temperature reads 10, so that reply was dropped. The single request
            // also shows Refresh right after connecting added no second fetch.
            using (var next = new TestGateway(Response.Replace("68.0", "50.0")))
            {
                SaveSettings(next.Address, TemperatureHumiditySource.Outdoors);
                driver.Connected = true;
                driver.Refresh();
                Thread.Sleep(2000);

                Assert.Equal(1, next.RequestCount);
                Assert.Equal(10.0, driver.Temperature, 6);
            }
        }

        [Fact]
        public void TimeSinceLastUpdate_ChecksTheName()
        {
            var driver = NewDriver();
            driver.Connected = true;

            // A named reading and the empty name both give an age under 5 s. An unknown name
            // raises InvalidValueException, while SkyQuality raises MethodNotImplementedException.
            Assert.InRange(driver.TimeSinceLastUpdate("Temperature"), 0.0, 5.0);
            Assert.InRange(driver.TimeSinceLastUpdate(""), 0.0, 5.0);
            Assert.Throws<InvalidValueException>(() => driver.TimeSinceLastUpdate("Visibility"));
            Assert.Throws<MethodNotImplementedException>(() => driver.TimeSinceLastUpdate("SkyQuality"));
        }

        [Fact]
        public void SensorDescription_FollowsTheSavedIndoorsChoiceWithoutConnection()
        {
            SaveSettings(_gateway.Address, TemperatureHumiditySource.Indoors);
            var driver = NewDriver();

            // No connection is made; the description follows the saved Indoors choice, and the
            // name is matched after trimming and regardless of case.
            Assert.Contains("indoor temperature", driver.SensorDescription("Temperature"));
            Assert.Contains("indoor", driver.SensorDescription(" dewpoint "));
            Assert.Throws<InvalidValueException>(() => driver.SensorDescription("Visibility"));
        }

        [Fact]
        public void DeviceState_HoldsTheReadingsAndTimestamp()
        {
            var driver = NewDriver();
            driver.Connected = true;

            // Ten entries, one of them a DateTime TimeStamp; reading values are boxed doubles, so
            // the casts unbox them.
            var state = driver.DeviceState.ToDictionary(entry => entry.Name, entry => entry.Value);

            Assert.Equal(20.0, (double)state["Temperature"], 6);
            Assert.Equal(20.0, (double)state["WindGust"], 6);
            Assert.Equal(10, state.Count);
            Assert.IsType<DateTime>(state["TimeStamp"]);
        }

        [Fact]
        public void RestOfSurface_OffersNoActionsAndOnlyAZeroAveragePeriod()
        {
            var driver = NewDriver();
            driver.Connected = true;

            Assert.Empty(driver.SupportedActions);
            Assert.Throws<MethodNotImplementedException>(() => driver.CommandString("GetData", false));
            // An AveragePeriod of 0 is accepted; 5 raises InvalidValueException.
            driver.AveragePeriod = 0.0;
            Assert.Throws<InvalidValueException>(() => driver.AveragePeriod = 5.0);
        }

        internal static void SaveSettings(string address, TemperatureHumiditySource source)
        {
            // Only the address and temperature source are set; the poll interval and timeout are
            // saved as a new DriverSettings holds them.
            new DriverSettings { GatewayAddress = address, TempHumiditySource = source }.Save();
        }

        private ObservingConditionsDriver NewDriver()
        {
            var driver = new ObservingConditionsDriver();
            _drivers.Add(driver);
            return driver;
        }

        private static void WaitWhileConnecting(IObservingConditionsV2 driver)
        {
            WaitUntil(() => !driver.Connecting);
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Polls every 20 ms for up to 10 s, then asserts the condition once more so a timeout
            // fails the test instead of letting it go on.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }

            Assert.True(condition());
        }
    }
}
