/*
 * Holds a single weather reading, with each measured value as a nullable double where null means
 * no value is available. It carries the indoor and outdoor temperature and humidity, plus separate
 * TemperatureC, HumidityPercent and DewPointC values, together with the source setting and the raw
 * JSON text. ToShortString turns the values into a one-line, culture-independent summary.
 */
using System;
using System.Globalization;

namespace BriviLia
{
    internal sealed class WeatherSnapshot
    {
        public DateTime TimestampUtc { get; set; }
        
        /// <summary>
        /// The property shares its name with its enum type, so inside this class the name can mean
        /// either one.
        /// </summary>
        public TemperatureHumiditySource TemperatureHumiditySource { get; set; }

        public double? IndoorTemperatureC { get; set; }
        
        public double? IndoorHumidityPercent { get; set; }
       
        public double? OutdoorTemperatureC { get; set; }
        
        public double? OutdoorHumidityPercent { get; set; }
        
        public double? OutdoorDewPointC { get; set; }

        public double? TemperatureC { get; set; }

        public double? HumidityPercent { get; set; }

        public double? DewPointC { get; set; }

        public double? PressureHpa { get; set; }

        public double? RainRateMmPerHour { get; set; }

        public double? SkyBrightnessLux { get; set; }

        public double? WindDirectionDegrees { get; set; }

        public double? WindSpeedMps { get; set; }

        public double? InstantWindGustMps { get; set; }

        public string RawJson { get; set; }
        /// <summary>
        /// Shows only the TemperatureC, HumidityPercent and DewPointC values, tagged with the
        /// source setting; the indoor and outdoor values and RawJson are not included. Wind is
        /// printed as direction/speed.
        /// </summary>
        public string ToShortString()
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "T/RH={0}: T={1}, RH={2}, DP={3}, P={4}, Rain={5}, Wind={6}/{7}, Gust={8}, Light={9}",
                TemperatureHumiditySource,
                Format(TemperatureC, "C"),
                Format(HumidityPercent, "%"),
                Format(DewPointC, "C"),
                Format(PressureHpa, "hPa"),
                Format(RainRateMmPerHour, "mm/h"),
                Format(WindDirectionDegrees, "deg"),
                Format(WindSpeedMps, "m/s"),
                Format(InstantWindGustMps, "m/s"),
                Format(SkyBrightnessLux, "lux"));
        }

        /// <summary>
        /// Keeps at most three decimals with invariant formatting, so 12.34567 with "C" becomes
        /// "12.346 C" and 1013.0 with "hPa" becomes "1013 hPa".
        /// </summary>
        private static string Format(double? value, string unit)
        {
            if (value == null)
            {
                return "n/a";
            }

            return value.Value.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit;
        }
    }
}
