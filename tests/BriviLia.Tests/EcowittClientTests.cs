/*
 * Feeds EcowittClient.ParseLiveData hand-written gateway JSON and checks the snapshot it builds.
 * The tests cover conversion to metric and which section supplies a value when several could. They
 * also cover the Indoors choice of temperature and humidity, and the refusal of responses that
 * hold no usable readings.
 */
using System.IO;
using Xunit;

namespace BriviLia.Tests
{
    public class EcowittClientTests
    {
        /// <summary>
        /// Imperial input that mixes unit styles: some values carry a separate unit field, some put
        /// the unit inside val, some have none, and two ids lack the 0x prefix yet are still read.
        /// </summary>
        private const string ImperialResponse = @"{
            ""common_list"": [
                {""id"": ""0x02"", ""val"": ""68"", ""unit"": ""°F""},
                {""id"": ""0x07"", ""val"": ""55%""},
                {""id"": ""3"", ""val"": ""50"", ""unit"": ""°F""},
                {""id"": ""8"", ""val"": ""29.92"", ""unit"": ""inHg""},
                {""id"": ""0x0A"", ""val"": ""-90""},
                {""id"": ""0x0B"", ""val"": ""36 km/h""},
                {""id"": ""0x0C"", ""val"": ""10"", ""unit"": ""mph""},
                {""id"": ""0x15"", ""val"": ""100 W/m²""}
            ],
            ""rain"": [{""id"": ""0x0E"", ""val"": ""0.12 in/Hr""}]
        }";

        [Fact]
        public void ParseLiveData_ConvertsEveryReadingToMetric()
        {
            var snapshot = EcowittClient.ParseLiveData(ImperialResponse);

            // Worked conversions: 68 °F to 20 °C, 50 °F to 10 °C, 29.92 inHg to 1013.207 hPa, 36
            // km/h to 10 m/s, 10 mph to 4.4704 m/s, 100 W/m² to 12670 lux (126.7 lux per W/m²) and
            // 0.12 in/h to 3.048 mm/h.
            Assert.Equal(20.0, snapshot.TemperatureC.Value, 6);
            Assert.Equal(55.0, snapshot.HumidityPercent.Value, 6);
            Assert.Equal(10.0, snapshot.DewPointC.Value, 6);
            Assert.Equal(1013.207, snapshot.PressureHpa.Value, 3);
            // A direction of -90 comes back as 270 degrees.
            Assert.Equal(270.0, snapshot.WindDirectionDegrees.Value, 6);
            Assert.Equal(10.0, snapshot.WindSpeedMps.Value, 6);
            Assert.Equal(4.4704, snapshot.InstantWindGustMps.Value, 6);
            Assert.Equal(12670.0, snapshot.SkyBrightnessLux.Value, 6);
            Assert.Equal(3.048, snapshot.RainRateMmPerHour.Value, 6);
        }

        [Fact]
        public void ParseLiveData_FallsBackToWh25AndPrefersPiezoRain()
        {
            // Pressure appears only as the wh25 abs field, so that is the value used, and
            // piezoRain's 1.5 mm/h wins over rain's 9.0 for the same id.
            const string json = @"{
                ""common_list"": [{""id"": ""0x02"", ""val"": ""15.0"", ""unit"": ""C""}],
                ""rain"": [{""id"": ""0x0E"", ""val"": ""9.0 mm/Hr""}],
                ""piezoRain"": [{""id"": ""0x0E"", ""val"": ""1.5 mm/Hr""}],
                ""wh25"": [{""intemp"": ""21.0"", ""intemp_unit"": ""C"", ""inhumi"": ""40%"", ""abs"": ""1001.5 hPa""}]
            }";

            var snapshot = EcowittClient.ParseLiveData(json);

            Assert.Equal(21.0, snapshot.IndoorTemperatureC.Value, 6);
            Assert.Equal(40.0, snapshot.IndoorHumidityPercent.Value, 6);
            Assert.Equal(1001.5, snapshot.PressureHpa.Value, 6);
            Assert.Equal(1.5, snapshot.RainRateMmPerHour.Value, 6);
            // The common_list 15 °C still fills TemperatureC; the wh25 21 °C is kept apart as
            // IndoorTemperatureC.
            Assert.Equal(15.0, snapshot.TemperatureC.Value, 6);
        }

        [Fact]
        public void ParseLiveData_IndoorsUsesIndoorValuesAndComputesTheDewPoint()
        {
            const string json = @"{
                ""common_list"": [
                    {""id"": ""0x01"", ""val"": ""20.0"", ""unit"": ""C""},
                    {""id"": ""0x06"", ""val"": ""50%""},
                    {""id"": ""0x02"", ""val"": ""5.0"", ""unit"": ""C""},
                    {""id"": ""0x07"", ""val"": ""90%""},
                    {""id"": ""0x03"", ""val"": ""3.5"", ""unit"": ""C""}
                ]
            }";

            // With Indoors, the 20 °C and 50 % entries fill TemperatureC and HumidityPercent. The
            // dew point is worked out from them, about 9.26 °C, rather than taken from the 3.5 °C
            // entry.
            var snapshot = EcowittClient.ParseLiveData(json, TemperatureHumiditySource.Indoors);

            Assert.Equal(20.0, snapshot.TemperatureC.Value, 6);
            Assert.Equal(50.0, snapshot.HumidityPercent.Value, 6);
            Assert.Equal(9.26, snapshot.DewPointC.Value, 2);
        }

        [Theory]
        [InlineData("")]
        [InlineData("[1, 2, 3]")]
        [InlineData(@"{""common_list"": [{""id"": ""0x0C"", ""val"": ""5 m/s""}], ""model"": ""GW2000""}")]
        public void ParseLiveData_RejectsResponsesWithoutReadings(string json)
        {
            // Empty text, a JSON array, and an object whose only reading is a wind gust all raise
            // InvalidDataException, so a gust alone does not make a response acceptable.
            Assert.Throws<InvalidDataException>(() => EcowittClient.ParseLiveData(json));
        }
    }
}
