// Stand-in for the ASCOM Platform's ObservingConditions device interface and its DeviceState
// types, written for this project so that it builds and runs where the ASCOM Platform is not
// installed.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ASCOM.DeviceInterface
{
    /// <summary>
    /// The interface through which astronomy programs call an ObservingConditions driver.
    /// </summary>
    public interface IObservingConditionsV2
    {
        string Name { get; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        bool Connected { get; set; }
        bool Connecting { get; }
        void Connect();
        void Disconnect();
        void SetupDialog();
        ArrayList SupportedActions { get; }
        string Action(string ActionName, string ActionParameters);
        void CommandBlind(string Command, bool Raw);
        bool CommandBool(string Command, bool Raw);
        string CommandString(string Command, bool Raw);
        double AveragePeriod { get; set; }
        double CloudCover { get; }
        double DewPoint { get; }
        double Humidity { get; }
        double Pressure { get; }
        double RainRate { get; }
        double SkyBrightness { get; }
        double SkyQuality { get; }
        double SkyTemperature { get; }
        double StarFWHM { get; }
        double Temperature { get; }
        double WindDirection { get; }
        double WindGust { get; }
        double WindSpeed { get; }
        void Refresh();
        string SensorDescription(string PropertyName);
        double TimeSinceLastUpdate(string PropertyName);
        IStateValueCollection DeviceState { get; }
        void Dispose();
    }

    /// <summary>
    /// The named values that make up a device's state.
    /// </summary>
    public interface IStateValueCollection : IEnumerable<StateValue>
    {
    }

    public sealed class StateValueCollection : List<StateValue>, IStateValueCollection
    {
        public void Add(string name, object value)
        {
            Add(new StateValue(name, value));
        }
    }

    public sealed class StateValue
    {
        public StateValue(string name, object value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// The entry that tells when the state was read.
        /// </summary>
        public StateValue(DateTime timeStamp)
            : this("TimeStamp", timeStamp)
        {
        }

        public string Name { get; }

        public object Value { get; }
    }
}
