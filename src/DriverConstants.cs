/*
 * Holds the fixed driver identity strings, interface version and class id used to describe and
 * register the driver. Also declares the standard COM class-factory interface and the enum that
 * selects whether outdoor or indoor temperature/humidity readings are used.
 */
using System;
using System.Runtime.InteropServices;

namespace BriviLia
{
    internal static class DriverConstants
    {
        public const string DriverId = "ASCOM.BradeVan.ObservingConditions";
        public const string DriverName = "Skyframe Ecowitt driver";
        public const string DriverDescription = "Ecowitt GW2000/3000 weather conditions via LAN gateway";
        public const string DriverVersion = "1.0";
        public const short InterfaceVersion = 2;

        public const string ClassId = "5E7C6D0D-2532-4F2E-90B7-912F4FF1C012";
    }

    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IClassFactory
    {
        /// <summary>
        /// PreserveSig makes each method return its HRESULT as the int result instead of having
        /// failures raised as exceptions.
        /// </summary>
        [PreserveSig]
        int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

        [PreserveSig]
        int LockServer([MarshalAs(UnmanagedType.Bool)] bool fLock);
    }

    /// <summary>
    /// The setup dialog treats any value other than Indoors as Outdoors.
    /// </summary>
    internal enum TemperatureHumiditySource
    {
        Outdoors = 0,
        Indoors = 1
    }
}
