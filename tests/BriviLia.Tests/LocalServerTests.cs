/*
 * Exercises the COM local server from outside and inside. BriviLia.exe is run under mono to
 * register and unregister, with checks on the class and ProgID keys and the Profile entry. A
 * /comserver run must exit by itself, and DriverClassFactory.CreateInstance is also called
 * directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using ASCOM.Utilities;
using Microsoft.Win32;
using Xunit;

namespace BriviLia.Tests
{
    public class LocalServerTests
    {
        /// <summary>
        /// Class registration key for the driver's class ID, which the registry stores in braces.
        /// </summary>
        private const string ClassKey = @"SOFTWARE\Classes\CLSID\{" + DriverConstants.ClassId + "}";

        [Fact]
        public void RegserverThenUnregserver_WritesAndRemovesTheRegistration()
        {
            Assert.Equal(0, RunServer("/regserver /silent", 30));

            using (var localServer = Registry.LocalMachine.OpenSubKey(ClassKey + @"\LocalServer32"))
            using (var progId = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + DriverConstants.DriverId + @"\CLSID"))
            {
                // The server path is stored quoted and followed by /comserver, so a COM launch
                // starts the exe in server mode.
                Assert.EndsWith("BriviLia.exe\" /comserver", (string)localServer.GetValue(""));
                Assert.Equal("{" + DriverConstants.ClassId + "}", progId.GetValue(""));
            }

            Assert.True(IsProfileRegistered());

            Assert.Equal(0, RunServer("/unregserver /silent", 30));

            using (var classKey = Registry.LocalMachine.OpenSubKey(ClassKey))
            {
                // Unregistering removes the whole class key, not only its values.
                Assert.Null(classKey);
            }

            Assert.False(IsProfileRegistered());
        }

        [Fact]
        public void Comserver_ExitsByItselfOnceIdle()
        {
            // Passes only if the server leaves by itself with exit code 0 within 60 s, since
            // nothing here creates an object from it.
            Assert.Equal(0, RunServer("/comserver /silent", 60));
        }

        [Fact]
        public void CreateInstance_RefusesAggregationAndMakesADriver()
        {
            var factory = new DriverClassFactory();
            // The IUnknown interface ID.
            Guid unknownId = new Guid("00000000-0000-0000-C000-000000000046");
            IntPtr pointer;

            // A nonzero outer pointer asks for aggregation; the factory refuses with this HRESULT
            // and hands back a null pointer.
            Assert.Equal(unchecked((int)0x80040110), factory.CreateInstance(new IntPtr(1), ref unknownId, out pointer));
            Assert.Equal(IntPtr.Zero, pointer);

            // Without an outer object the call returns 0 and an IUnknown pointer to a new
            // ObservingConditionsDriver; Release drops the reference CreateInstance added.
            Assert.Equal(0, factory.CreateInstance(IntPtr.Zero, ref unknownId, out pointer));
            Assert.NotEqual(IntPtr.Zero, pointer);
            Assert.IsType<ObservingConditionsDriver>(Marshal.GetObjectForIUnknown(pointer));
            Marshal.Release(pointer);
        }

        private static bool IsProfileRegistered()
        {
            using (var profile = new Profile { DeviceType = "ObservingConditions" })
            {
                return profile.IsRegistered(DriverConstants.DriverId);
            }
        }

        private static int RunServer(string arguments, int timeoutSeconds)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BriviLia.exe");
            // Runs the exe through mono found on the path; a timeout fails the test with the
            // arguments in the message.
            using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(timeoutSeconds * 1000), "BriviLia.exe " + arguments + " did not exit.");
                return process.ExitCode;
            }
        }
    }
}
