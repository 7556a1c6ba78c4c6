// Stand-in for the Windows machine itself: the registry, endpoints, sensors, display and sessions that the
// stand-ins in stubs/ report are read from $TELVEVEX_STANDIN/Machine.ini, afresh on every call.
using IniParser;
using IniParser.Model;

namespace Stubs;

public static class StandInMachine
{
    private static readonly object ReadLock = new();
    private static IniData _lastGood = new();

    public static string? Folder => Environment.GetEnvironmentVariable("TELVEVEX_STANDIN") is { Length: > 0 } folder ? folder : null;

    public static string FxPropertiesFile => Path.Combine(Folder ?? ".", "FxProperties.ini");

    /// <summary>Machine.ini as it is now; an empty machine without a folder, the last good read while the file is half written.</summary>
    public static IniData Read()
    {
        var file = Folder is { } folder ? Path.Combine(folder, "Machine.ini") : null;
        if (file == null || !File.Exists(file))
            return new IniData();

        lock (ReadLock)
        {
            try
            {
                _lastGood = new FileIniDataParser().ReadFile(file);
            }
            catch (Exception e) when (e is IOException or IniParser.Exceptions.ParsingException)
            {
            }

            return _lastGood;
        }
    }

    public static KeyDataCollection? Section(string name) => Read().Sections.GetSectionData(name)?.Keys;
}
