// Stand-in for the maker's CladdCommon library (not served): the helpers that ElteRen calls.
using System.Runtime.CompilerServices;
using IniParser.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace CladdCommon.Helper;

public static class HostHelper
{
    private static IHost _appHost = null!;

    /// <summary>The program's host; setting it points LogHelper.Logger at the host's logging.</summary>
    public static IHost AppHost
    {
        get => _appHost;
        set
        {
            _appHost = value;
            LogHelper.Logger = value.Services.GetRequiredService<ILoggerFactory>().CreateLogger("ElteRen");
        }
    }
}

public static class LogHelper
{
    /// <summary>Logs through the logging of HostHelper.AppHost; nowhere before that is set.</summary>
    public static ILogger Logger { get; internal set; } = NullLogger.Instance;

    /// <summary>Stands in for the Windows Event Viewer: the text goes to the log.</summary>
    public static void ToEventViewer(string text) => Logger.LogInformation("Event Viewer: {text}", text);
}

public sealed class PropertyAccessor<T>(Action<T> setter, Func<T> getter)
{
    public Action<T> Set { get; } = setter;
    public Func<T> Get { get; } = getter;
}

public static class JsonHelper
{
    public static string Stringify(object value) => JsonConvert.SerializeObject(value);

    public static T? ToObject<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
}

public static class StringHelper
{
    public static string Join(IEnumerable<string> strings, string separator) => string.Join(separator, strings);

    private static IEnumerable<string> SplitList(string? commaSeparated) =>
        (commaSeparated ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    public static List<string> ToLowerStringList(this string? commaSeparated) => SplitList(commaSeparated).Select(s => s.ToLowerInvariant()).ToList();

    public static List<T> ToEnumList<T>(this string? commaSeparated) where T : struct, Enum =>
        SplitList(commaSeparated).Select(s => Enum.Parse<T>(s, ignoreCase: true)).ToList();
}

public static class IniHelper
{
    public static string? GetValueOfFirstKey(SectionData section, string key) =>
        section.Keys.FirstOrDefault(keyData => keyData.KeyName.Equals(key))?.Value;
}

public static class DictionaryHelper
{
    public static bool DictionariesEqual<TKey, TValue>(IDictionary<TKey, TValue> a, IDictionary<TKey, TValue> b) =>
        a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));
}

/// <summary>Runs queued work one item at a time on a thread of its own.</summary>
public sealed class SingleThreadExecutor : IDisposable
{
    private readonly System.Collections.Concurrent.BlockingCollection<Action<CancellationToken>> _queue = new();
    private readonly Dictionary<string, Timer> _debounceTimers = [];
    private readonly CancellationToken _token;

    public SingleThreadExecutor(CancellationToken token)
    {
        _token = token;
        new Thread(() =>
        {
            foreach (var action in _queue.GetConsumingEnumerable())
                action(_token);
        }) { IsBackground = true, Name = nameof(SingleThreadExecutor) }.Start();
    }

    /// <summary>Runs the action after delayMs; queued again by the same caller within that time, only the latest runs.</summary>
    public void QueueNamedDebounce(Action<CancellationToken> action, int delayMs, [CallerMemberName] string name = "")
    {
        lock (_debounceTimers)
        {
            if (_queue.IsAddingCompleted)
                return;

            _debounceTimers.GetValueOrDefault(name)?.Dispose();
            _debounceTimers[name] = new Timer(_ => Enqueue(action), null, delayMs, Timeout.Infinite);
        }
    }

    private void Enqueue(Action<CancellationToken> action)
    {
        lock (_debounceTimers)
        {
            if (!_queue.IsAddingCompleted)
                _queue.Add(action);
        }
    }

    public void Dispose()
    {
        lock (_debounceTimers)
        {
            foreach (var timer in _debounceTimers.Values)
                timer.Dispose();
            _queue.CompleteAdding();
        }
    }
}

/// <summary>Stands in for the FeatureToggles registry key: [FeatureToggles] of the stand-in machine.</summary>
public sealed class FeatureToggles
{
    public enum Feature
    {
        UdpPublish,
        UdpSubscribe,
        UnconditionalVoip,
        OverrideContortion,
        OverrideOrientation,
        OnOrientationOverride,
        HeadlessPublishOrientation,
        VoipAllExe,
        FakeVoipApps,
        FakeContortionValue,
        FakeOrientationValue,
        FakeDisplayOrientationValue,
        UseCaseConfigFile,
        PretendToBeMasterTelvevex,
    }

    public static FeatureToggles Instance { get; } = new();

    /// <summary>The toggle's value, read afresh every time (so <paramref name="refresh"/> changes nothing), or null.</summary>
    public string? GetFeatureValue(Feature feature, bool refresh = false) =>
        Stubs.StandInMachine.Section("FeatureToggles")?[feature.ToString()];

    public bool IsFeatureEnabled(Feature feature) =>
        GetFeatureValue(feature) is { } value && !value.Equals("false", StringComparison.OrdinalIgnoreCase) && value != "0";

    /// <summary>Sets the property to the toggle's value; true only when that changed it.</summary>
    public static bool SetPropertyFromFeatureToggle<T>(PropertyAccessor<T> accessor, Feature feature) where T : struct, Enum
    {
        if (!Enum.TryParse<T>(Instance.GetFeatureValue(feature), ignoreCase: true, out var value) || Equals(value, accessor.Get()))
            return false;

        accessor.Set(value);
        return true;
    }
}

public sealed class RegistryDataStore : CladdCommon.Interfaces.IDataStore
{
}
