using System.IO;
using System.Linq;
using CladdCoreAudioExtensions.Enums;
using CladdCoreAudioExtensions.Models;
using CladdCommon.Models;
using CladdCommon.Helper;
using Windows.Devices.Sensors;
using IniParser.Model;

namespace ElteRen.Models.UseCase;

/// <summary>
/// A use case is one setup of configurations that the user applies according to their current need.
/// Normally a user will want to have an effect on/off, some music, call sound, and this latter is
/// better to be sent another device, so the whole thing might be composed of following steps:
/// 1. Apply any audio communication effects (MFX EFX)
/// 2. Start listening to music
/// 3. Call your friend
/// 4. Send the call sound to another device (could be virtual audio cable)
///
/// In another day the user's need might be to have all sounds sent to headphone,
/// or play audio through Realtek headphones, or External MIC... It is complex
/// to manage so we will combine these under different use cases (usages)
/// and user will be able to seamlessly switch between them.
/// </summary>
/// <remarks> The class combines everything to define a use case - from IO config, to tuning versions, to model
///  and/or orientation. </remarks>
public class UseCase
{
    /// <summary>
    /// INI key names read from a use-case section. Version keys are built as "&lt;fx
    /// key&gt;_&lt;suffix&gt;", e.g. "mfx_media_left_version".
    /// </summary>
    private const string EFX_KEY_NAME = "efx";
    private const string MFX_DEFAULT_KEY_NAME = "mfx_default";
    private const string MFX_MEDIA_KEY_NAME = "mfx_media";
    private const string LEFT_VERSION_SUFFIX = "left_version";
    private const string RIGHT_VERSION_SUFFIX = "right_version";

    private const string APPS_KEY_NAME = "apps";
    private const string PROCESSES_KEY_NAME = "processes";
    private const string CONTORTIONS_KEY_NAME = "contortions";
    private const string ORIENTATIONS_KEY_NAME = "orientations";
    private const string DISPLAY_ORIENTATIONS_KEY_NAME = "display_orientations";
    private const string ENDPOINTS_KEY_NAME = "endpoints";

    public string Name { get; }
    /// <summary>
    /// Stays null when FromIniSection gets no INI path.
    /// </summary>
    public string Directory { get; private init; } = null!;

    public Tuning? EfxTuning { get; private init; }
    public Tuning? MfxDefaultTuning { get; private init; }
    public Tuning? MfxMediaTuning { get; private init; }

    public List<string> Apps { get; private init; } = [];
    public List<string> Processes { get; private init; } = [];
    public List<Contortion> Contortions { get; private init; } = [];
    public List<SimpleOrientation> Orientations { get; private init; } = [];
    public List<DisplayOrientation> DisplayOrientations { get; private init; } = [];
    public List<EndpointFormFactor> Endpoints { get; private init; } = [];

    private UseCase(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Returns the value of the first key whose name matches exactly (ordinal, case-sensitive), or
    /// null when no key matches.
    /// </summary>
    private static string? TuningIdForKey(SectionData section, string key) =>
        section.Keys.FirstOrDefault(keyData => keyData is not null && keyData.KeyName.Equals(key),
            null)?.Value;

    /// <summary>
    /// Builds a use case named after the section. Each tuning is null when its id key is missing.
    /// List values come from the apps, processes, contortions, orientations, display_orientations
    /// and endpoints keys.
    /// </summary>
    public static UseCase FromIniSection(SectionData section, string? iniPath = null)
    {
        var sectionName = section.SectionName;
        var efxTuning = GetTuningFromSection(section, FxType.Efx, AudioSignalProcessingMode.Default);
        var mfxDefaultTuning = GetTuningFromSection(section, FxType.Mfx, AudioSignalProcessingMode.Default);
        var mfxMediaTuning = GetTuningFromSection(section, FxType.Mfx, AudioSignalProcessingMode.Media);

        var apps = IniHelper.GetValueOfFirstKey(section, APPS_KEY_NAME).ToLowerStringList();
        var processes = IniHelper.GetValueOfFirstKey(section, PROCESSES_KEY_NAME).ToLowerStringList();
        var contortions = IniHelper.GetValueOfFirstKey(section, CONTORTIONS_KEY_NAME).ToEnumList<Contortion>();
        var orientations = IniHelper.GetValueOfFirstKey(section, ORIENTATIONS_KEY_NAME).ToEnumList<SimpleOrientation>();
        var displayOrientations = IniHelper.GetValueOfFirstKey(section, DISPLAY_ORIENTATIONS_KEY_NAME)
            .ToEnumList<DisplayOrientation>();
        var endpoints = IniHelper.GetValueOfFirstKey(section, ENDPOINTS_KEY_NAME).ToEnumList<EndpointFormFactor>();

        // The object initializer is required because the properties are private init.
        return new UseCase(sectionName)
        {
            EfxTuning = efxTuning,
            MfxDefaultTuning = mfxDefaultTuning,
            MfxMediaTuning = mfxMediaTuning,
            Apps = apps,
            Processes = processes,
            Contortions = contortions,
            Orientations = orientations,
            DisplayOrientations = displayOrientations,
            Endpoints = endpoints,
            Directory = iniPath is null ? null! : Path.GetDirectoryName(iniPath)!,
        };
    }

    private static Tuning? GetTuningFromSection(
        SectionData section,
        FxType fxType,
        AudioSignalProcessingMode processingMode)
    {
        var keyName = GetKeyName(fxType, processingMode);
        var id = TuningIdForKey(section, keyName);
        // Version keys are read only when the id key exists; versions without an id are ignored.
        if (id is null) return null;

        // Each channel's version is looked up on its own and may be null while the other is set.
        var leftVersion = GetTuningVersionFromIniSection(section, fxType, processingMode, Channel.KSAUDIO_SPEAKER_LEFT);
        var rightVersion =
            GetTuningVersionFromIniSection(section, fxType, processingMode, Channel.KSAUDIO_SPEAKER_RIGHT);
        return new Tuning(id, leftVersion, rightVersion);
    }

    /// <summary>
    /// Gets the key in INI file that corresponds to a specific FxType and AudioSignalProcessingMode.
    /// If FxType is MFX, it could either append default or media suffix depending on the processing mode.
    /// </summary>
    private static string GetKeyName(FxType fxType, AudioSignalProcessingMode processingMode)
    {
        // Only these three combinations have keys; for example Efx with Media throws
        // NotSupportedException.
        return (fxType, processingMode) switch
        {
            (FxType.Efx, AudioSignalProcessingMode.Default) => EFX_KEY_NAME,
            (FxType.Mfx, AudioSignalProcessingMode.Default) => MFX_DEFAULT_KEY_NAME,
            (FxType.Mfx, AudioSignalProcessingMode.Media) => MFX_MEDIA_KEY_NAME,
            _ => throw new NotSupportedException($"Not supported: fxType = {fxType}, mode = {processingMode}")
        };
    }

    /// <summary>
    /// Combines fxType and channel to read the corresponding key from INI file and composes
    /// a TuningVersion object to hold the version.
    /// </summary>
    private static TuningVersion? GetTuningVersionFromIniSection(
        SectionData section,
        FxType fxType,
        AudioSignalProcessingMode processingMode,
        Channel channel)
    {
        var fxIdentifier = GetKeyName(fxType, processingMode);

        // Only the left and right channels have version keys; any other channel throws.
        var channelIdentifier = channel switch
        {
            Channel.KSAUDIO_SPEAKER_LEFT => LEFT_VERSION_SUFFIX,
            Channel.KSAUDIO_SPEAKER_RIGHT => RIGHT_VERSION_SUFFIX,
            _ => throw new ArgumentOutOfRangeException(nameof(channel), channel, null)
        };

        // For example Efx, Default and the left channel give "efx_left_version".
        var key = $"{fxIdentifier}_{channelIdentifier}";
        var enumString = IniHelper.GetValueOfFirstKey(section, key);
        // A missing version key yields null rather than an empty version.
        return enumString is null ? null : new TuningVersion(enumString);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var nl = Environment.NewLine;
        // Processes is printed, labelled deprecated, only when it has entries and Apps is empty.
        var deprecatedProcessesInfo = Processes is { Count: > 0 } && Apps is not { Count: > 0 }
            ? "Processes (deprecated):    " + string.Join(",", Processes) + nl
            : "";
        // Labels are padded to equal width so the values line up in one column.
        return $"UseCase Name:              {Name}{nl}" +
               $"EFX:                       {EfxTuning?.Id}{nl}" +
               $"EFX Left Version:          {EfxTuning?.LeftVersion}{nl}" +
               $"EFX Right Version:         {EfxTuning?.RightVersion}{nl}" +
               $"MFX Default:               {MfxDefaultTuning?.Id}{nl}" +
               $"MFX Default Left Version:  {MfxDefaultTuning?.LeftVersion}{nl}" +
               $"MFX Default Right Version: {MfxDefaultTuning?.RightVersion}{nl}" +
               $"MFX Media:                 {MfxMediaTuning?.Id}{nl}" +
               $"MFX Media Left Version:    {MfxMediaTuning?.LeftVersion}{nl}" +
               $"MFX Media Right Version:   {MfxMediaTuning?.RightVersion}{nl}" +
               $"Apps:                      {string.Join(",", Apps)}{nl}" +
               $"{deprecatedProcessesInfo}Contortions:               {string.Join(",", Contortions)}{nl}" +
               $"Orientations:              {string.Join(",", Orientations)}{nl}" +
               $"Display Orientations:      {string.Join(",", DisplayOrientations)}{nl}" +
               $"Endpoints:                 {string.Join(",", Endpoints)}";
    }
}
