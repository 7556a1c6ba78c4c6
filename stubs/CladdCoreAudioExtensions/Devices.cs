// Stand-in for the maker's CladdCoreAudioExtensions library (not served): the Core Audio endpoints, their
// audio sessions and their notifications, read from the [Device <endpoint id>] sections of the stand-in machine.
using CladdCoreAudioExtensions.Enums;
using CladdCoreAudioExtensions.Events;
using CladdCoreAudioExtensions.Interfaces;
using CladdCoreAudioExtensions.Models;
using IniParser.Model;
using NAudio.CoreAudioApi;
using Stubs;

namespace CladdCoreAudioExtensions.Interfaces
{
    public interface IDevice
    {
        string Id { get; }
        string FriendlyName { get; }
        DataFlow Flow { get; }
        EndpointFormFactor FormFactor { get; }
        DeviceAudioSessions DeviceAudioSessions { get; }
    }

    public interface ICLMMDeviceEnumerator
    {
        IDevice GetDevice(string id);
    }
}

namespace CladdCoreAudioExtensions.Models
{
    public class ApoDevice : IDevice
    {
        internal const string SECTION_PREFIX = "Device ";

        public string Id { get; }
        public string FriendlyName { get; }
        public DataFlow Flow { get; }
        public EndpointFormFactor FormFactor { get; }
        public DeviceAudioSessions DeviceAudioSessions { get; }
        public bool IsCirrusApoEnabled { get; }

        internal ApoDevice(string id, KeyDataCollection keys)
        {
            Id = id;
            FriendlyName = keys["Name"] ?? id;
            Flow = Enum.Parse<DataFlow>(keys["Flow"] ?? nameof(DataFlow.Render), ignoreCase: true);
            FormFactor = Enum.Parse<EndpointFormFactor>(keys["FormFactor"] ?? nameof(EndpointFormFactor.UnknownFormFactor), ignoreCase: true);
            IsCirrusApoEnabled = bool.TryParse(keys["CirrusApo"], out var cirrus) && cirrus;
            DeviceAudioSessions = new DeviceAudioSessions(id);
        }
    }

    /// <summary>The audio sessions on one endpoint: its Sessions line, exe:pid pairs.</summary>
    public sealed class DeviceAudioSessions(string deviceId)
    {
        private Dictionary<string, int>? _lastSeen;

        public Dictionary<string, int> GetExeToPidMap()
        {
            var sessions = StandInMachine.Section(ApoDevice.SECTION_PREFIX + deviceId)?["Sessions"] ?? "";
            return sessions.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(session => session.Split(':'))
                .GroupBy(parts => parts[0])
                .ToDictionary(group => group.Key, group => int.Parse(group.First()[^1]));
        }

        /// <summary>True when the sessions differ from what the last call saw.</summary>
        public bool CheckSessionStatesChanged()
        {
            var current = GetExeToPidMap();
            var changed = _lastSeen == null || !CladdCommon.Helper.DictionaryHelper.DictionariesEqual(current, _lastSeen);
            _lastSeen = current;
            return changed;
        }

        public void Invalidate() => _lastSeen = null;
    }
}

namespace CladdCoreAudioExtensions.Events
{
    public class DeviceEventArgs(IDevice device, DeviceEventArgs.Type changeType) : EventArgs
    {
        public enum Type
        {
            Added,
            Removed,
        }

        public IDevice Device { get; } = device;
        public Type ChangeType { get; } = changeType;
    }
}

namespace CladdCoreAudioExtensions.Helper
{
    public sealed class LANVIVEXDeviceEnumerator : ICLMMDeviceEnumerator
    {
        public IDevice GetDevice(string id) =>
            new ApoDevice(id, StandInMachine.Section(ApoDevice.SECTION_PREFIX + id) ?? throw new KeyNotFoundException("No audio endpoint " + id));
    }

    /// <summary>Notices endpoints that appear or go, looking at the stand-in machine every second.</summary>
    public sealed class AudioDeviceNotificationClient : IDisposable
    {
        private readonly Timer _timer;

        public HashSet<string> DeviceIds { get; private set; } = ReadDeviceIds();

        public event Action<string, DeviceEventArgs.Type>? DeviceChanged;

        public AudioDeviceNotificationClient()
        {
            _timer = new Timer(_ => Poll(), null, 1000, 1000);
        }

        private static HashSet<string> ReadDeviceIds() =>
            StandInMachine.Read().Sections.Select(section => section.SectionName)
                .Where(name => name.StartsWith(ApoDevice.SECTION_PREFIX))
                .Select(name => name[ApoDevice.SECTION_PREFIX.Length..]).ToHashSet();

        private void Poll()
        {
            lock (_timer)
            {
                var previous = DeviceIds;
                DeviceIds = ReadDeviceIds();
                foreach (var id in previous.Except(DeviceIds))
                    DeviceChanged?.Invoke(id, DeviceEventArgs.Type.Removed);
                foreach (var id in DeviceIds.Except(previous))
                    DeviceChanged?.Invoke(id, DeviceEventArgs.Type.Added);
            }
        }

        public void Dispose() => _timer.Dispose();
    }

    public sealed class DeviceManager<T> : IDisposable where T : class, IDevice
    {
        private readonly AudioDeviceNotificationClient _notificationClient;
        private readonly Dictionary<string, T> _devices;

        public ICLMMDeviceEnumerator DeviceEnumerator { get; }

        public event EventHandler<DeviceEventArgs>? DeviceChanged;

        public DeviceManager(ICLMMDeviceEnumerator deviceEnumerator, AudioDeviceNotificationClient notificationClient)
        {
            DeviceEnumerator = deviceEnumerator;
            _notificationClient = notificationClient;
            _devices = notificationClient.DeviceIds.ToDictionary(id => id, id => (T)deviceEnumerator.GetDevice(id));
            notificationClient.DeviceChanged += OnDeviceChanged;
        }

        private void OnDeviceChanged(string id, DeviceEventArgs.Type changeType)
        {
            T? device;
            lock (_devices)
            {
                if (changeType == DeviceEventArgs.Type.Added)
                    _devices[id] = device = (T)DeviceEnumerator.GetDevice(id);
                else
                    _devices.Remove(id, out device);
            }

            if (device != null)
                DeviceChanged?.Invoke(this, new DeviceEventArgs(device, changeType));
        }

        public List<T> GetAllDevices()
        {
            lock (_devices)
                return [.. _devices.Values];
        }

        public List<T> GetPlaybackDevices() => GetAllDevices().Where(device => device.Flow == DataFlow.Render).ToList();

        public List<T> GetRecordingDevices() => GetAllDevices().Where(device => device.Flow == DataFlow.Capture).ToList();

        public void Dispose() => _notificationClient.DeviceChanged -= OnDeviceChanged;
    }

    public static class DeviceHelper
    {
        /// <summary>The guid after the last dot of an endpoint id.</summary>
        public static string GuidFromId(string id) => id[(id.LastIndexOf('.') + 1)..];

        public static string GetDeviceInfoString(IDevice device) => $"{device.FriendlyName} ({device.Id}), {device.FormFactor}";
    }
}
