/*
 * Runs as a Windows COM local server for an ASCOM ObservingConditions driver, and registers or
 * unregisters itself when given a command-line switch. Main picks the mode from the first
 * argument: the register paths need administrator rights and write COM class keys in both registry
 * views plus an ASCOM Profile entry. Any other argument starts LocalServer, which publishes a
 * class factory that builds a new ObservingConditionsDriver per CreateInstance call and then pumps
 * a WinForms message loop. ServerLifetime keeps shared counters and a last-activity time, which
 * ServerApplicationContext polls to end that loop once the server is unused and idle.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace BriviLia
{
    internal static class Program
    {
        /// <summary>
        /// Puts the main thread in a single-threaded apartment, as WinForms message boxes and the
        /// message loop require.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Only the first argument selects the mode; with no arguments the command is empty and
            // the server starts.
            string command = args.FirstOrDefault() ?? string.Empty;
            // The silent switch counts at any position, so "/register /silent" registers without
            // showing a dialog, and failures then only show up in the exit code.
            bool silent = args.Any(item =>
                string.Equals(item, "/silent", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item, "-silent", StringComparison.OrdinalIgnoreCase));

            try
            {
                // Register and unregister end the process with 0 instead of starting the server.
                if (IsCommand(command, "/regserver", "-regserver", "/register", "-register"))
                {
                    // Writing under HKEY_LOCAL_MACHINE needs elevation, so this check throws
                    // before any key is touched, and the catch below turns that into exit code 1.
                    RequireAdministrator("register");
                    ComRegistrar.Register();

                    if (!silent)
                    {
                        MessageBox.Show(
                            "APT Ecowitt driver was registered successfully.",
                            "APT Ecowitt driver",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }

                    return 0;
                }

                if (IsCommand(command, "/unregserver", "-unregserver", "/unregister", "-unregister"))
                {
                    RequireAdministrator("unregister");
                    ComRegistrar.Unregister();

                    if (!silent)
                    {
                        MessageBox.Show(
                            "APT Ecowitt driver was unregistered successfully.",
                            "APT Ecowitt driver",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }

                    return 0;
                }

                // Any command that is neither register nor unregister falls through to here,
                // including the "/comserver" argument that Register writes into LocalServer32.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until the idle timer ends the message loop, then returns its exit code.
                return LocalServer.Run();
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, is shown unless silent; either
                // way the process returns 1.
                if (!silent)
                {
                    MessageBox.Show(
                        ex.ToString(),
                        "APT Ecowitt driver",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                return 1;
            }
        }

        /// <summary>
        /// Matches case-insensitively against every listed spelling, so "/REGSERVER" and
        /// "-register" both count.
        /// </summary>
        private static bool IsCommand(string value, params string[] possibilities)
        {
            return possibilities.Any(item => string.Equals(value, item, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Checks the current Windows identity for the built-in Administrators role, and throws
        /// with the operation name in the message when it is missing.
        /// </summary>
        private static void RequireAdministrator(string operation)
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            bool isAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator);
            if (!isAdministrator)
            {
                throw new InvalidOperationException("Administrator rights are required to " + operation + " the ASCOM COM local server.");
            }
        }
    }

    /// <summary>
    /// Registers the class factory with COM, runs the message loop while clients may connect, and
    /// revokes the registration when the loop ends.
    /// </summary>
    internal static class LocalServer
    {
        /// <summary>
        /// Makes the class available to out-of-process clients only.
        /// </summary>
        private const uint CLSCTX_LOCAL_SERVER = 0x4;
        /// <summary>
        /// Lets one registration serve any number of activations, so every client gets its object
        /// from this same process.
        /// </summary>
        private const uint REGCLS_MULTIPLEUSE = 0x1;
        public static int Run()
        {
            Guid clsid = new Guid(DriverConstants.ClassId);
            // Held in a static field for as long as the registration lasts.
            _classFactory = new DriverClassFactory();

            int hr = CoRegisterClassObject(
                ref clsid,
                _classFactory,
                CLSCTX_LOCAL_SERVER,
                REGCLS_MULTIPLEUSE,
                out _registrationCookie);

            // A negative HRESULT means failure; it is thrown as an exception before the message
            // loop starts, so Main reports it and returns 1.
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            try
            {
                using (ServerApplicationContext context = new ServerApplicationContext())
                {
                    // Returns only after the context calls ExitThread.
                    Application.Run(context);
                }
            }
            finally
            {
                // The cookie is zeroed after revoking, so the class object is revoked at most
                // once.
                if (_registrationCookie != 0)
                {
                    CoRevokeClassObject(_registrationCookie);
                    _registrationCookie = 0;
                }

                _classFactory = null;
            }

            return 0;
        }

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(
            ref Guid rclsid,
            [MarshalAs(UnmanagedType.Interface)] IClassFactory pUnk,
            uint dwClsContext,
            uint flags,
            out uint lpdwRegister);

        [DllImport("ole32.dll")]
        private static extern int CoRevokeClassObject(uint dwRegister);

        private static uint _registrationCookie;
        private static DriverClassFactory _classFactory;
    }

    /// <summary>
    /// Creates driver objects for COM clients and forwards server lock requests to ServerLifetime.
    /// </summary>
    internal sealed class DriverClassFactory : IClassFactory
    {
        public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;

            // Aggregation is refused: any non-null outer unknown gets CLASS_E_NOAGGREGATION, with
            // ppvObject left as zero.
            if (pUnkOuter != IntPtr.Zero)
            {
                return CLASS_E_NOAGGREGATION;
            }

            try
            {
                ObservingConditionsDriver driver = new ObservingConditionsDriver();
                // Getting the IUnknown adds a reference, which the finally block releases; the
                // reference handed to the caller comes from QueryInterface.
                IntPtr unknown = Marshal.GetIUnknownForObject(driver);

                try
                {
                    // Returns the QueryInterface HRESULT, so asking for an interface the driver
                    // does not implement fails here and ppvObject is left as zero.
                    return Marshal.QueryInterface(unknown, ref riid, out ppvObject);
                }
                finally
                {
                    Marshal.Release(unknown);
                }
            }
            catch (Exception ex)
            {
                // Exceptions must not cross the COM boundary, so a constructor failure is returned
                // as its HRESULT instead.
                return Marshal.GetHRForException(ex);
            }
        }

        public int LockServer(bool fLock)
        {
            if (fLock)
            {
                Interlocked.Increment(ref _serverLocks);
                ServerLifetime.AddServerLock();
            }
            else
            {
                // Never takes the local count below zero; ServerLifetime is still told of the
                // release either way.
                if (Interlocked.CompareExchange(ref _serverLocks, 0, 0) > 0)
                {
                    Interlocked.Decrement(ref _serverLocks);
                }

                ServerLifetime.ReleaseServerLock();
            }

            return S_OK;
        }

        private const int S_OK = 0;
        private const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);

        private int _serverLocks;
    }

    /// <summary>
    /// Process-wide counters of live objects and server locks, plus the time of the last change to
    /// either, read by the idle timer to decide when to exit.
    /// </summary>
    internal static class ServerLifetime
    {
        private static int _objectCount;
        private static int _serverLockCount;

        /// <summary>
        /// CompareExchange with equal values is used as an atomic read.
        /// </summary>
        public static int ObjectCount { get { return Interlocked.CompareExchange(ref _objectCount, 0, 0); } }
        public static int ServerLockCount { get { return Interlocked.CompareExchange(ref _serverLockCount, 0, 0); } }

        public static void AddObject()
        {
            Interlocked.Increment(ref _objectCount);
            Touch();
        }

        /// <summary>
        /// Like the lock release, an extra release leaves the count at zero rather than going
        /// negative, and still counts as activity.
        /// </summary>
        public static void ReleaseObject()
        {
            if (Interlocked.CompareExchange(ref _objectCount, 0, 0) > 0)
            {
                Interlocked.Decrement(ref _objectCount);
            }

            Touch();
        }

        public static void AddServerLock()
        {
            Interlocked.Increment(ref _serverLockCount);
            Touch();
        }

        public static void ReleaseServerLock()
        {
            if (Interlocked.CompareExchange(ref _serverLockCount, 0, 0) > 0)
            {
                Interlocked.Decrement(ref _serverLockCount);
            }

            Touch();
        }

        /// <summary>
        /// Time since the last add or release, or since the statics were initialized if nothing has
        /// been counted yet.
        /// </summary>
        public static TimeSpan IdleTime
        {
            get
            {
                long last = Interlocked.Read(ref _lastActivityTicks);
                DateTime lastUtc = new DateTime(last, DateTimeKind.Utc);
                return DateTime.UtcNow - lastUtc;
            }
        }

        private static void Touch()
        {
            Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);
        }

        private static long _lastActivityTicks = DateTime.UtcNow.Ticks;
    }

    /// <summary>
    /// Message-loop context that ends the loop once no objects or locks remain and there has been
    /// no activity for over 30 seconds.
    /// </summary>
    internal sealed class ServerApplicationContext : ApplicationContext
    {
        public ServerApplicationContext()
        {
            // A WinForms timer ticks on the message-loop thread, so ExitThread is called from the
            // thread that runs the loop.
            _timer = new Timer
            {
                Interval = 5000
            };

            _timer.Tick += TimerOnTick;
            _timer.Start();
        }

        private void TimerOnTick(object sender, EventArgs e)
        {
            // Forces a collection and runs pending finalizers before the counts are read.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // With ticks every 5 seconds and the last activity at 0 s, the tick at 30 s still sees
            // an idle time of only about 30 s, so the exit usually comes on the tick near 35 s.
            if (ServerLifetime.ObjectCount == 0 &&
                ServerLifetime.ServerLockCount == 0 &&
                ServerLifetime.IdleTime > TimeSpan.FromSeconds(30))
            {
                _timer.Stop();
                ExitThread();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
            }

            base.Dispose(disposing);
        }

        private readonly Timer _timer;
    }

    /// <summary>
    /// Writes and removes the COM class and ProgID keys in both the 64-bit and 32-bit registry
    /// views, so clients of either bitness can find the server, and keeps the ASCOM Profile entry
    /// in step.
    /// </summary>
    internal static class ComRegistrar
    {
        public static void Register()
        {
            string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // The registry uses the braced, upper-case GUID form, so a ClassId of "abcd-…" becomes
            // "{ABCD-…}".
            string clsid = "{" + DriverConstants.ClassId.ToUpperInvariant() + "}";
            // The executable path is quoted so that paths containing spaces stay one argument.
            string localServerCommand = "\"" + exePath + "\" /comserver";

            WriteComRegistration(RegistryView.Registry64, clsid, localServerCommand);
            WriteComRegistration(RegistryView.Registry32, clsid, localServerCommand);

            using (ASCOM.Utilities.Profile profile = new ASCOM.Utilities.Profile())
            {
                profile.DeviceType = "ObservingConditions";

                // An existing Profile registration is kept as it is, so registering twice keeps
                // the stored settings.
                if (!profile.IsRegistered(DriverConstants.DriverId))
                {
                    profile.Register(
                        DriverConstants.DriverId,
                        "APT Ecowitt driver");
                }
            }
        }

        public static void Unregister()
        {
            string clsid = "{" + DriverConstants.ClassId.ToUpperInvariant() + "}";

            DeleteComRegistration(RegistryView.Registry64, clsid);
            DeleteComRegistration(RegistryView.Registry32, clsid);

            using (ASCOM.Utilities.Profile profile = new ASCOM.Utilities.Profile())
            {
                profile.DeviceType = "ObservingConditions";
                profile.Unregister(DriverConstants.DriverId);
            }
        }

        /// <summary>
        /// CreateSubKey opens existing keys or creates missing ones, so running this again
        /// overwrites the same values.
        /// </summary>
        private static void WriteComRegistration(RegistryView view, string clsid, string localServerCommand)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey classes = hklm.CreateSubKey(@"SOFTWARE\Classes"))
            {
                // ProgID key whose CLSID subkey points to the class GUID.
                using (RegistryKey progIdKey = classes.CreateSubKey(DriverConstants.DriverId))
                {
                    progIdKey.SetValue("", "APT Ecowitt driver", RegistryValueKind.String);

                    using (RegistryKey clsidPointer = progIdKey.CreateSubKey("CLSID"))
                    {
                        clsidPointer.SetValue("", clsid, RegistryValueKind.String);
                    }
                }

                // CLSID key whose LocalServer32 subkey gives the command COM runs to start this
                // server, and whose ProgID subkey points back.
                using (RegistryKey classKey = classes.CreateSubKey(@"CLSID\" + clsid))
                {
                    classKey.SetValue("", "APT Ecowitt driver", RegistryValueKind.String);

                    using (RegistryKey localServer = classKey.CreateSubKey("LocalServer32"))
                    {
                        localServer.SetValue("", localServerCommand, RegistryValueKind.String);
                    }

                    using (RegistryKey progId = classKey.CreateSubKey("ProgID"))
                    {
                        progId.SetValue("", DriverConstants.DriverId, RegistryValueKind.String);
                    }
                }
            }
        }

        /// <summary>
        /// Deleting is best effort, so unregistering a driver that was never registered still
        /// succeeds.
        /// </summary>
        private static void DeleteComRegistration(RegistryView view, string clsid)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey classes = hklm.OpenSubKey(@"SOFTWARE\Classes", true))
            {
                // If the Classes key cannot be opened, there is nothing to delete in this view.
                if (classes == null)
                {
                    return;
                }

                // Each delete is tried on its own and errors are swallowed, so a failure on the
                // ProgID key still lets the CLSID key be removed.
                try
                {
                    classes.DeleteSubKeyTree(DriverConstants.DriverId, false);
                }
                catch
                {
                }

                try
                {
                    classes.DeleteSubKeyTree(@"CLSID\" + clsid, false);
                }
                catch
                {
                }
            }
        }
    }
}
