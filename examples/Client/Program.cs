/*
 * Runs the driver once from the command line. It builds the driver directly and holds it only as
 * IObservingConditionsV2. It can open the setup dialog, then connects and waits for the attempt to
 * settle. It prints each reading with its sensor description, the age of the data and the
 * DeviceState entries, then refreshes, disconnects and disposes. The exit code is 1 when the
 * connection does not come up and 0 after a full run.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using ASCOM.DeviceInterface;

namespace BriviLia.Examples.Client
{
    /// <summary>
    /// Uses the driver as an astronomy program does: creates it as the COM class factory would,
    /// then talks to it only through IObservingConditionsV2.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            IObservingConditionsV2 driver = new ObservingConditionsDriver();
            if (args.Contains("--setup"))
            {
                driver.SetupDialog();
            }

            // Connect returns before the connection is made, and Connecting stays true until it
            // finishes, so Connected is only checked after the wait.
            driver.Connect();
            WaitWhileConnecting(driver);
            // A failed Connect raises nothing here; the failure shows only as Connected still
            // false.
            if (!driver.Connected)
            {
                Console.WriteLine("Could not connect to the gateway; check its address with --setup.");
                driver.Dispose();
                return 1;
            }

            // Each property is read inside a lambda so PrintReading can catch what that one read
            // throws, such as a missing reading or an unimplemented one, and the rest still print.
            PrintReading(driver, "Temperature", () => driver.Temperature);
            PrintReading(driver, "Humidity", () => driver.Humidity);
            PrintReading(driver, "DewPoint", () => driver.DewPoint);
            PrintReading(driver, "Pressure", () => driver.Pressure);
            PrintReading(driver, "RainRate", () => driver.RainRate);
            PrintReading(driver, "SkyBrightness", () => driver.SkyBrightness);
            PrintReading(driver, "WindDirection", () => driver.WindDirection);
            PrintReading(driver, "WindSpeed", () => driver.WindSpeed);
            PrintReading(driver, "WindGust", () => driver.WindGust);
            PrintReading(driver, "CloudCover", () => driver.CloudCover);

            // The empty name asks for the age of the data as a whole rather than of one named
            // property.
            Console.WriteLine("Seconds since the last update: " + driver.TimeSinceLastUpdate("").ToString("0.#", CultureInfo.InvariantCulture));
            Console.WriteLine("DeviceState:");
            foreach (StateValue entry in driver.DeviceState)
            {
                Console.WriteLine("  " + entry.Name + " = " + Convert.ToString(entry.Value, CultureInfo.InvariantCulture));
            }

            driver.Refresh();
            driver.Disconnect();
            WaitWhileConnecting(driver);
            driver.Dispose();
            return 0;
        }

        private static void WaitWhileConnecting(IObservingConditionsV2 driver)
        {
            // Polls every 100 ms with no time limit, so an attempt that never ends keeps the
            // program here.
            while (driver.Connecting)
            {
                Thread.Sleep(100);
            }
        }

        private static void PrintReading(IObservingConditionsV2 driver, string name, Func<double> read)
        {
            string text;
            try
            {
                // The name is also the SensorDescription argument, so each label in Main must be
                // the exact property name; a description that throws is reported like a failed
                // read.
                text = read().ToString("0.###", CultureInfo.InvariantCulture) + " (" + driver.SensorDescription(name) + ")";
            }
            catch (Exception ex)
            {
                text = ex.Message;
            }

            Console.WriteLine(name + ": " + text);
        }
    }
}
