/*
 * Fetches live weather readings from an Ecowitt gateway over HTTP and turns them into a
 * WeatherSnapshot in metric units. GetLiveData downloads the JSON and passes it to ParseLiveData,
 * which deserializes it into dictionaries. It finds readings by numeric id in arrays such as
 * common_list and rain, or by key name in the first matching wh25 object. Each reading is then
 * converted according to its unit text, and the generic temperature, humidity and dew-point fields
 * are filled from either the indoor or the outdoor readings. Parsing is static and keeps no state,
 * while an instance holds only the base URL, timeout and chosen source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BriviLia
{
    internal sealed class EcowittClient
    {
        /// <summary>
        /// Multiplier applied by ConvertIlluminance when the solar reading has a W/m² unit; for
        /// example, 500 W/m² becomes 63,350 lux.
        /// </summary>
        private const double LuxPerWattPerSquareMetre = 126.7;

        private readonly string _baseUrl;
        private readonly int _timeoutMilliseconds;
        private readonly TemperatureHumiditySource _temperatureHumiditySource;

        public EcowittClient(string gatewayAddress, int timeoutMilliseconds, TemperatureHumiditySource temperatureHumiditySource = TemperatureHumiditySource.Outdoors)
        {
            if (string.IsNullOrWhiteSpace(gatewayAddress)) throw new ArgumentException("The Ecowitt gateway address is empty.", "gatewayAddress");

            var address = gatewayAddress.Trim();
            if (!address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                address = "http://" + address;
            }

            _baseUrl = address.TrimEnd('/');
            // Any timeout below one second, including zero or a negative value, becomes 1000 ms;
            // the same value is used for both the connect timeout and the read timeout.
            _timeoutMilliseconds = Math.Max(1000, timeoutMilliseconds);
            _temperatureHumiditySource = temperatureHumiditySource;
        }

        public WeatherSnapshot GetLiveData()
        {
            // The snapshot's temperature and humidity source is the one fixed when this client was
            // constructed.
            var json = DownloadString(_baseUrl + "/get_livedata_info?");
            return ParseLiveData(json, _temperatureHumiditySource);
        }

        private string DownloadString(string url)
        {
            // Each call builds a fresh request with keep-alive off and no proxy, so every poll
            // opens its own direct connection and nothing is reused between calls.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = _timeoutMilliseconds;
            request.ReadWriteTimeout = _timeoutMilliseconds;
            request.KeepAlive = false;
            request.Proxy = null;

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // HttpWebRequest.GetResponse already throws WebException for error statuses, so
                // this check only rejects other non-200 results, such as 204.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new IOException("Ecowitt returned HTTP " + (int)response.StatusCode + " " + response.StatusDescription + ".");

                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Overload for callers that parse stored JSON; it defaults to the outdoor readings.
        /// </summary>
        internal static WeatherSnapshot ParseLiveData(string json)
        {
            return ParseLiveData(json, TemperatureHumiditySource.Outdoors);
        }

        internal static WeatherSnapshot ParseLiveData(string json, TemperatureHumiditySource temperatureHumiditySource)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("Ecowitt returned an empty response.");

            // JavaScriptSerializer yields Dictionary<string, object> for objects and object arrays
            // for JSON arrays. An input longer than 1048576 characters is rejected, and a
            // top-level array or scalar fails the cast below.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
            var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) throw new InvalidDataException("Ecowitt live-data response is not a JSON object.");

            // TimestampUtc records when the text was parsed, not any time reported by the gateway.
            var snapshot = new WeatherSnapshot
            {
                TimestampUtc = DateTime.UtcNow,
                RawJson = json,
                TemperatureHumiditySource = temperatureHumiditySource
            };

            // Ecowitt common_list IDs:
            // 1 indoor temperature, 2 outdoor temperature, 3 dew point,
            // 6 indoor humidity, 7 outdoor humidity, 8 pressure, 10 wind direction,
            // 11 wind speed, 12 gust, 14 rain rate,
            // 21 solar radiation (used for brightness).
            snapshot.IndoorTemperatureC = ConvertTemperature(FindCommon(root, 1));
            // Indoor and outdoor temperature and humidity are read before the wh25 fallbacks and
            // before ApplyTemperatureHumiditySource, which both depend on these fields.
            snapshot.OutdoorTemperatureC = ConvertTemperature(FindCommon(root, 2));
            snapshot.OutdoorDewPointC = ConvertTemperature(FindCommon(root, 3));
            snapshot.IndoorHumidityPercent = ConvertHumidity(FindCommon(root, 6));
            snapshot.OutdoorHumidityPercent = ConvertHumidity(FindCommon(root, 7));

            // Fall back to the wh25 indoor sensor when common_list ID 1 is absent or empty.
            if (!snapshot.IndoorTemperatureC.HasValue)
            {
                // Uses the first wh25 entry that has an "intemp" key, taking its unit from
                // "intemp_unit" when present.
                snapshot.IndoorTemperatureC = ConvertTemperature(FindNamedValueInFirstObject(root, "wh25", "intemp"));
            }

            if (!snapshot.IndoorHumidityPercent.HasValue)
            {
                snapshot.IndoorHumidityPercent = ConvertHumidity(FindNamedValueInFirstObject(root, "wh25", "inhumi"));
            }

            // Must run after the wh25 fallbacks, or the indoor source would miss values that exist
            // only in wh25.
            ApplyTemperatureHumiditySource(snapshot, temperatureHumiditySource);

            snapshot.PressureHpa = ConvertPressure(FindCommon(root, 8));
            snapshot.WindDirectionDegrees = ConvertDirection(FindCommon(root, 10));
            snapshot.WindSpeedMps = ConvertWindSpeed(FindCommon(root, 11));
            snapshot.InstantWindGustMps = ConvertWindSpeed(FindCommon(root, 12));
            // The id 21 reading may be reported in W/m² or in lux; ConvertIlluminance chooses the
            // conversion from the unit text.
            snapshot.SkyBrightnessLux = ConvertIlluminance(FindCommon(root, 21));

            // Uses id 14 from piezoRain first and consults the rain array only when piezoRain
            // yields nothing, which includes an id 14 entry that has no val or value key.
            var rain = FindArrayValueById(root, "piezoRain", 14);
            if (rain == null) rain = FindArrayValueById(root, "rain", 14);
            snapshot.RainRateMmPerHour = ConvertRainRate(rain);

            // Fall back to the absolute pressure in the "wh25" object.
            if (!snapshot.PressureHpa.HasValue)
            {
                // Reached only when common_list id 8 gave no pressure; the absolute pressure is
                // converted by the same unit rules.
                var absPressure = FindNamedValueInFirstObject(root, "wh25", "abs");
                snapshot.PressureHpa = ConvertPressure(absPressure);
            }

            // Keep the driver usable even when one optional sensor is missing in a particular Ecowitt response.
            if (!HasAnyUsefulValue(snapshot))
                throw new InvalidDataException("Ecowitt returned JSON, but no supported weather fields were found.");

            // Gust and dew point are not counted by HasAnyUsefulValue, so a response with only
            // those readings still throws above.
            return snapshot;
        }

        /// <summary>
        /// For the indoor source the dew point is always calculated, because common_list id 3 is an
        /// outdoor reading. For the outdoor source the reported dew point is used, and it is
        /// calculated only when missing and both temperature and humidity exist.
        /// </summary>
        private static void ApplyTemperatureHumiditySource(WeatherSnapshot snapshot, TemperatureHumiditySource temperatureHumiditySource)
        {
            snapshot.TemperatureHumiditySource = temperatureHumiditySource;
            if (temperatureHumiditySource == TemperatureHumiditySource.Indoors)
            {
                snapshot.TemperatureC = snapshot.IndoorTemperatureC;
                snapshot.HumidityPercent = snapshot.IndoorHumidityPercent;
                snapshot.DewPointC = (snapshot.TemperatureC.HasValue && snapshot.HumidityPercent.HasValue)
                    ? CalculateDewPoint(snapshot.TemperatureC.Value, snapshot.HumidityPercent.Value)
                    : (double?)null;
                return;
            }

            snapshot.TemperatureC = snapshot.OutdoorTemperatureC;
            snapshot.HumidityPercent = snapshot.OutdoorHumidityPercent;
            snapshot.DewPointC = snapshot.OutdoorDewPointC;
            if (!snapshot.DewPointC.HasValue && snapshot.TemperatureC.HasValue && snapshot.HumidityPercent.HasValue)
            {
                snapshot.DewPointC = CalculateDewPoint(snapshot.TemperatureC.Value, snapshot.HumidityPercent.Value);
            }
        }

        private static bool HasAnyUsefulValue(WeatherSnapshot snapshot)
        {
            return snapshot.IndoorTemperatureC.HasValue || snapshot.IndoorHumidityPercent.HasValue ||
                   snapshot.OutdoorTemperatureC.HasValue || snapshot.OutdoorHumidityPercent.HasValue ||
                   snapshot.PressureHpa.HasValue || snapshot.RainRateMmPerHour.HasValue ||
                   snapshot.WindSpeedMps.HasValue || snapshot.WindDirectionDegrees.HasValue ||
                   snapshot.SkyBrightnessLux.HasValue;
        }

        /// <summary>
        /// Id lookup in the common_list array.
        /// </summary>
        private static ValueWithUnit FindCommon(Dictionary<string, object> root, int requestedId)
        {
            return FindArrayValueById(root, "common_list", requestedId);
        }

        /// <summary>
        /// Returns the first object whose id parses to the requested value, so later duplicates are
        /// ignored. If that object has neither "val" nor "value", the search stops with null
        /// instead of trying later entries. Items that are not objects, or that lack a parseable
        /// id, are skipped.
        /// </summary>
        private static ValueWithUnit FindArrayValueById(Dictionary<string, object> root, string arrayName, int requestedId)
        {
            object arrayObject;
            if (!TryGetValueIgnoreCase(root, arrayName, out arrayObject)) return null;

            var array = ToEnumerable(arrayObject);
            if (array == null) return null;

            foreach (var item in array)
            {
                var obj = item as Dictionary<string, object>;
                object idObject;
                if (obj == null || !TryGetValueIgnoreCase(obj, "id", out idObject)) continue;

                // Ids are compared as numbers, so "0x0B", "11" and a JSON number 11 all match id
                // 11.
                var parsedId = ParseId(Convert.ToString(idObject, CultureInfo.InvariantCulture));
                if (!parsedId.HasValue) continue;
                if (parsedId.Value != requestedId) continue;

                object valueObject;
                if (!TryGetValueIgnoreCase(obj, "val", out valueObject) &&
                    !TryGetValueIgnoreCase(obj, "value", out valueObject)) return null;

                object unitObject;
                TryGetValueIgnoreCase(obj, "unit", out unitObject);
                return ParseValueWithUnit(valueObject, unitObject);
            }

            return null;
        }

        /// <summary>
        /// Returns the value from the first array object that contains valueName; objects without
        /// that key are skipped. The unit is read from the key valueName + "_unit".
        /// </summary>
        private static ValueWithUnit FindNamedValueInFirstObject(Dictionary<string, object> root, string arrayName, string valueName)
        {
            object arrayObject;
            if (!TryGetValueIgnoreCase(root, arrayName, out arrayObject)) return null;

            var array = ToEnumerable(arrayObject);
            if (array == null) return null;

            foreach (var item in array)
            {
                var obj = item as Dictionary<string, object>;
                if (obj == null) continue;

                object valueObject;
                if (!TryGetValueIgnoreCase(obj, valueName, out valueObject)) continue;

                object unitObject;
                TryGetValueIgnoreCase(obj, valueName + "_unit", out unitObject);
                return ParseValueWithUnit(valueObject, unitObject);
            }

            return null;
        }

        private static IEnumerable ToEnumerable(object value)
        {
            // A string also implements IEnumerable, so it is excluded here to avoid walking its
            // characters as if they were array items.
            if (value == null || value is string) return null;
            return value as IEnumerable;
        }

        private static bool TryGetValueIgnoreCase(Dictionary<string, object> dictionary, string key, out object value)
        {
            // Tries an exact key first, then a case-insensitive scan. When keys differ only by
            // case, the first one in enumeration order wins.
            if (dictionary.TryGetValue(key, out value)) return true;

            foreach (var pair in dictionary)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            }

            value = null;
            return false;
        }

        private static int? ParseId(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            var cleaned = text.Trim();
            int id;
            // A "0x" prefix means hexadecimal, so "0x15" gives 21. Other text is read as a signed
            // decimal integer, so "2.0" gives null and that entry is skipped.
            if (cleaned.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(cleaned.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out id)) return id;
            }
            else if (int.TryParse(cleaned, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                return id;
            }

            return null;
        }

        private static ValueWithUnit ParseValueWithUnit(object valueObject, object separateUnitObject)
        {
            if (valueObject == null) return null;

            // Numbers from the deserializer take this branch, and their unit can come only from
            // the separate unit field.
            if (valueObject is int || valueObject is long || valueObject is float || valueObject is double || valueObject is decimal)
            {
                var numeric = Convert.ToDouble(valueObject, CultureInfo.InvariantCulture);
                var numericUnit = separateUnitObject == null ? string.Empty : Convert.ToString(separateUnitObject, CultureInfo.InvariantCulture);
                return new ValueWithUnit(numeric, numericUnit);
            }

            var text = Convert.ToString(valueObject, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Takes the first number in the text and accepts either a comma or a dot as the
            // decimal mark. For example, "29.92 inHg" gives 29.92 with inline unit "inHg", and
            // "1,5 mm/Hr" gives 1.5.
            var match = Regex.Match(text, @"[-+]?(?:\d+(?:[\.,]\d*)?|[\.,]\d+)");
            if (!match.Success) return null;

            double value;
            if (!double.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return null;

            var inlineUnit = text.Substring(match.Index + match.Length).Trim();
            var suppliedUnit = separateUnitObject == null ? string.Empty : Convert.ToString(separateUnitObject, CultureInfo.InvariantCulture).Trim();
            // A non-blank separate unit field takes priority over unit text that follows the
            // number.
            var unit = string.IsNullOrWhiteSpace(suppliedUnit) ? inlineUnit : suppliedUnit;
            return new ValueWithUnit(value, unit);
        }

        private static double? ConvertTemperature(ValueWithUnit value)
        {
            if (value == null) return null;

            var unit = NormalizeUnit(value.Unit);
            // Any normalized unit containing "f" is treated as Fahrenheit, so 68 °F becomes 20 °C.
            // Anything else, including an empty unit, is taken as Celsius.
            if (unit.Contains("f")) return (value.Value - 32.0) * 5.0 / 9.0;
            return value.Value;
        }

        private static double? ConvertHumidity(ValueWithUnit value)
        {
            if (value == null) return null;
            // The unit is ignored; values are clamped into 0–100, so 104 becomes 100.
            return Clamp(value.Value, 0.0, 100.0);
        }

        private static double? ConvertPressure(ValueWithUnit value)
        {
            if (value == null) return null;

            var unit = NormalizeUnit(value.Unit);
            // The checks run in order, and anything unmatched is kept as hPa. For example, 29.92
            // inHg gives about 1013.2 hPa, and 101.3 kPa gives 1013.
            if (unit.Contains("inhg")) return value.Value * 33.8638866667;
            if (unit.Contains("mmhg")) return value.Value * 1.33322387415;
            if (unit.Contains("kpa")) return value.Value * 10.0;
            if (unit == "pa" || unit.EndsWith(" pa")) return value.Value / 100.0;
            return value.Value;
        }

        private static double? ConvertWindSpeed(ValueWithUnit value)
        {
            if (value == null) return null;

            var unit = NormalizeUnit(value.Unit);
            // The result is in m/s, and an unrecognized or empty unit is kept as-is; for example,
            // 18 km/h gives 5 m/s and 10 mph gives 4.47 m/s.
            if (unit.Contains("km/h") || unit.Contains("kmh") || unit.Contains("kph")) return value.Value / 3.6;
            if (unit.Contains("mph")) return value.Value * 0.44704;
            if (unit.Contains("knot") || unit == "kt" || unit == "kts") return value.Value * 0.514444444;
            return value.Value;
        }

        private static double? ConvertDirection(ValueWithUnit value)
        {
            if (value == null) return null;
            // The C# remainder keeps the sign of the dividend, hence the correction; 370 becomes
            // 10 and -90 becomes 270, both in the range 0 up to but not including 360.
            var degrees = value.Value % 360.0;
            if (degrees < 0.0) degrees += 360.0;
            return degrees;
        }

        private static double? ConvertRainRate(ValueWithUnit value)
        {
            if (value == null) return null;

            var unit = NormalizeUnit(value.Unit);
            // A unit containing "in" is treated as inches, so 0.1 in/Hr gives 2.54 mm/h. Negative
            // results are floored to zero in both branches.
            if (unit.Contains("in")) return Math.Max(0.0, value.Value * 25.4);
            return Math.Max(0.0, value.Value);
        }

        private static double? ConvertIlluminance(ValueWithUnit value)
        {
            if (value == null) return null;

            var unit = NormalizeUnit(value.Unit);
            // Kilolux is checked before W/m², and any other unit is taken as lux; negative
            // readings become zero.
            if (unit.Contains("klux") || unit.Contains("klx")) return Math.Max(0.0, value.Value * 1000.0);
            if (unit.Contains("w/m2") || unit.Contains("w/m^2") || unit.Contains("watt")) return Math.Max(0.0, value.Value * LuxPerWattPerSquareMetre);
            return Math.Max(0.0, value.Value);
        }

        private static double CalculateDewPoint(double temperatureC, double humidityPercent)
        {
            // Uses the Magnus formula with coefficients 17.62 and 243.12. Humidity is floored at
            // 0.1% so the logarithm never receives zero. For example, 20 °C at 50% gives gamma ≈
            // -0.693 + 1.339 = 0.646, so the dew point is 243.12 × 0.646 / 16.974 ≈ 9.3 °C.
            var h = Clamp(humidityPercent, 0.1, 100.0) / 100.0;
            var gamma = Math.Log(h) + (17.62 * temperatureC) / (243.12 + temperatureC);
            return 243.12 * gamma / (17.62 - gamma);
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        private static string NormalizeUnit(string unit)
        {
            if (string.IsNullOrWhiteSpace(unit)) return string.Empty;
            // Lower-cases the text, removes degree signs and spaces, and maps ℃, ℉ and the
            // superscript 2. For example, "° F" becomes "f" and "W/m²" becomes "w/m2", so the
            // converters can match on simple substrings.
            return unit.Trim().ToLowerInvariant().Replace("°", "").Replace("℃", "c").Replace("℉", "f").Replace("²", "2").Replace(" ", "");
        }

        /// <summary>
        /// Read-only pair of a parsed number and its raw unit text; a null unit is stored as an
        /// empty string.
        /// </summary>
        private sealed class ValueWithUnit
        {
            public ValueWithUnit(double value, string unit)
            {
                Value = value;
                Unit = unit ?? string.Empty;
            }

            public double Value { get; private set; }
            public string Unit { get; private set; }
        }
    }
}
