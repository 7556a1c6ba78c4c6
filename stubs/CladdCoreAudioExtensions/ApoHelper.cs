// Stand-in for the maker's CladdCoreAudioExtensions library (not served): the FxProperties registry keys of the
// endpoints, kept in $TELVEVEX_STANDIN/FxProperties.ini, one section per device guid.
using CladdCommon.Models;
using CladdCoreAudioExtensions.Enums;
using CladdCoreAudioExtensions.Interfaces;
using IniParser;
using IniParser.Model;
using NAudio.CoreAudioApi;
using Stubs;

namespace CladdCoreAudioExtensions.Helper;

public static class ApoHelper
{
    public enum TelvevexBlockerStatus
    {
        None,
        Locked,
        Unlocked,
    }

    private const string BLOCKER_KEY = "Blocker";
    private static readonly object FileLock = new();

    public static string GetDeviceFxPropertiesKeyName(DataFlow flow, string guid) =>
        $@"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\{flow}\{guid}\FxProperties";

    /// <summary>Records the tuning of that FX type and mode for the device; a null tuning removes it.</summary>
    public static void WriteTuning(IDevice device, FxType fxType, AudioSignalProcessingMode mode, Tuning? tuning, string directory)
    {
        var prefix = $"{fxType}.{mode}";
        UpdateFxProperties(device, keys =>
        {
            RemoveKeys(keys, name => name == prefix || name.StartsWith(prefix + "."));
            if (tuning == null)
                return;

            keys[prefix] = tuning.Id;
            keys[prefix + ".LeftVersion"] = tuning.LeftVersion?.ToString();
            keys[prefix + ".RightVersion"] = tuning.RightVersion?.ToString();
            keys[prefix + ".Directory"] = directory;
        });
    }

    public static void DeleteTunings(IDevice device, bool deleteBlocker) =>
        UpdateFxProperties(device, keys => RemoveKeys(keys, name => deleteBlocker || name != BLOCKER_KEY));

    public static TelvevexBlockerStatus GetTelvevexBlockerStatus(IDevice device)
    {
        lock (FileLock)
        {
            var value = ReadFxProperties()[DeviceHelper.GuidFromId(device.Id)]?[BLOCKER_KEY];
            return Enum.TryParse<TelvevexBlockerStatus>(value, ignoreCase: true, out var status) ? status : TelvevexBlockerStatus.None;
        }
    }

    public static void ResetTelvevexBlocker(IDevice device) =>
        UpdateFxProperties(device, keys => keys.RemoveKey(BLOCKER_KEY));

    private static void RemoveKeys(KeyDataCollection keys, Func<string, bool> which)
    {
        foreach (var name in keys.Select(key => key.KeyName).Where(which).ToList())
            keys.RemoveKey(name);
    }

    private static IniData ReadFxProperties() =>
        File.Exists(StandInMachine.FxPropertiesFile) ? new FileIniDataParser().ReadFile(StandInMachine.FxPropertiesFile) : new IniData();

    private static void UpdateFxProperties(IDevice device, Action<KeyDataCollection> update)
    {
        lock (FileLock)
        {
            var data = ReadFxProperties();
            var guid = DeviceHelper.GuidFromId(device.Id);
            data.Sections.AddSection(guid);
            update(data[guid]);
            new FileIniDataParser().WriteFile(StandInMachine.FxPropertiesFile, data);
        }
    }
}
