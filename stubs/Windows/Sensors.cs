// Stand-in for Windows' Sensor API (SensorsApi, PortableDeviceApi and Ole32's PROPERTYKEY, as Vanara wraps them):
// the hinge sensor is the [HingeSensor] section of the stand-in machine.
using Stubs;
using static Vanara.PInvoke.PortableDeviceApi;
using static Vanara.PInvoke.SensorsApi;

namespace Vanara.PInvoke;

public static class Ole32
{
    public readonly record struct PROPERTYKEY(Guid fmtid, uint pid);
}

public static class PortableDeviceApi
{
    public interface IPortableDeviceValues
    {
        HRESULT SetUnsignedIntegerValue(ref Ole32.PROPERTYKEY key, uint value);
        HRESULT SetIUnknownValue(ref Ole32.PROPERTYKEY key, object value);
        int GetSignedIntegerValue(ref Ole32.PROPERTYKEY key);
    }

    public class PortableDeviceValues : IPortableDeviceValues
    {
        internal Dictionary<Ole32.PROPERTYKEY, object> Values { get; } = [];

        public HRESULT SetUnsignedIntegerValue(ref Ole32.PROPERTYKEY key, uint value) => Set(key, value);
        public HRESULT SetIUnknownValue(ref Ole32.PROPERTYKEY key, object value) => Set(key, value);
        public int GetSignedIntegerValue(ref Ole32.PROPERTYKEY key) => Convert.ToInt32(Values[key]);

        private HRESULT Set(Ole32.PROPERTYKEY key, object value)
        {
            Values[key] = value;
            return HRESULT.S_OK;
        }
    }

    public interface IPortableDeviceKeyCollection
    {
        void Add(ref Ole32.PROPERTYKEY key);
    }

    public class PortableDeviceKeyCollection : IPortableDeviceKeyCollection
    {
        internal List<Ole32.PROPERTYKEY> Keys { get; } = [];

        public void Add(ref Ole32.PROPERTYKEY key) => Keys.Add(key);
    }
}

public static class SensorsApi
{
    public static class Sensors
    {
        private static readonly Guid SENSOR_DATA_TYPE_CUSTOM_GUID = new("b14c764f-07cf-41e8-9d82-ebe3d0776a6f");
        public static readonly Ole32.PROPERTYKEY SENSOR_DATA_TYPE_CUSTOM_VALUE1 = new(SENSOR_DATA_TYPE_CUSTOM_GUID, 7);
        public static readonly Ole32.PROPERTYKEY SENSOR_DATA_TYPE_CUSTOM_VALUE2 = new(SENSOR_DATA_TYPE_CUSTOM_GUID, 8);
        internal static readonly Ole32.PROPERTYKEY SENSOR_PROPERTY_CURRENT_REPORT_INTERVAL = new(new Guid("7F8383EC-D3EC-495C-A8CF-B8BBE85C2920"), 13);
    }

    public enum SensorState
    {
        SENSOR_STATE_READY = 0,
        SENSOR_STATE_NOT_AVAILABLE = 1,
    }

    public interface ISensorEvents
    {
        HRESULT OnStateChanged(ISensor pSensor, SensorState state);
        HRESULT OnDataUpdated(ISensor pSensor, ISensorDataReport pNewData);
        HRESULT OnEvent(ISensor pSensor, in Guid eventID, IPortableDeviceValues pEventData);
        HRESULT OnLeave(in Guid ID);
    }

    public interface ISensorDataReport
    {
        IPortableDeviceValues GetSensorValues(IPortableDeviceKeyCollection pKeys);
    }

    public interface ISensor
    {
        void SetEventSink(ISensorEvents? pEvents);
        HRESULT SetProperties(IPortableDeviceValues pProperties, out IPortableDeviceValues ppResults);
        ISensorDataReport GetData();
    }

    public interface ISensorManager
    {
        ISensor? GetSensorByID(ref Guid sensorID);
    }

    public class SensorManager : ISensorManager
    {
        private static readonly Guid HingeSensorId = new("020b0000-0000-0000-0000-000000000000");

        public ISensor? GetSensorByID(ref Guid sensorID) =>
            sensorID == HingeSensorId && StandInMachine.Section("HingeSensor") != null ? new HingeSensor() : null;
    }

    /// <summary>Reports Hinge and Screen of [HingeSensor] to its event sink when they change, looked at every report interval.</summary>
    private sealed class HingeSensor : ISensor
    {
        private ISensorEvents? _sink;
        private Timer? _timer;
        private HingeReport? _last;

        /// <summary>
        /// Setting a sink starts no reports here, unlike Windows: data events begin only once
        /// SetProperties sets a report interval.
        /// </summary>
        public void SetEventSink(ISensorEvents? pEvents) => _sink = pEvents;

        public HRESULT SetProperties(IPortableDeviceValues pProperties, out IPortableDeviceValues ppResults)
        {
            // The given values come back as the results, and every property but the report
            // interval is ignored, whereas Windows returns a separate result collection holding
            // one status per property.
            ppResults = pProperties;
            if (((PortableDeviceValues)pProperties).Values.TryGetValue(Sensors.SENSOR_PROPERTY_CURRENT_REPORT_INTERVAL, out var interval))
            {
                _timer?.Dispose();
                // The timer looks at the section at once and then every interval milliseconds; an
                // interval of 0 makes it look only once, whereas Windows takes 0 as the sensor's
                // default interval.
                _timer = new Timer(_ => LookAtSensor(), null, 0, Convert.ToInt32(interval));
            }

            return HRESULT.S_OK;
        }

        public ISensorDataReport GetData()
        {
            var keys = StandInMachine.Section("HingeSensor");
            return new HingeReport(int.Parse(keys?["Hinge"] ?? "0"), int.Parse(keys?["Screen"] ?? "0"));
        }

        private void LookAtSensor()
        {
            lock (this)
            {
                var report = (HingeReport)GetData();
                if (report == _last)
                    return;

                _last = report;
                try
                {
                    _sink?.OnDataUpdated(this, report);
                }
                catch (PlatformNotSupportedException)
                {
                    // The sink releases the report as a COM object, which only Windows has.
                }
            }
        }
    }

    private sealed record HingeReport(int Hinge, int Screen) : ISensorDataReport
    {
        public IPortableDeviceValues GetSensorValues(IPortableDeviceKeyCollection pKeys)
        {
            var values = new PortableDeviceValues();
            foreach (var key in ((PortableDeviceKeyCollection)pKeys).Keys)
                values.Values[key] = key == Sensors.SENSOR_DATA_TYPE_CUSTOM_VALUE1 ? Hinge : Screen;
            return values;
        }
    }
}
