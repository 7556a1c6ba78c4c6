using System.Text.RegularExpressions;
using CladdCommon.Helper;
using CladdCoreAudioExtensions.Helper;
using ElteRen.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteRen.Tests;

/// <summary>
/// A stand-in machine in a folder of its own, named by TELVEVEX_STANDIN, and the program's host on it, joined as Program.cs joins it.
/// </summary>
public sealed class StandIn : IDisposable
{
    public const string SpeakerId = "{0.0.0.00000000}.{11111111-0000-0000-0000-000000000001}";
    public const string MicrophoneId = "{0.0.1.00000000}.{11111111-0000-0000-0000-000000000002}";
    public const string ThisUser = "[Session]\nActiveUser = ";

    public const string UseCases = """
        [Teams call]
        endpoints = Speakers
        apps = Teams
        efx = EFX_VOICE
        efx_left_version = 3
        mfx_media = MFX_VOICE_MEDIA
        [Tent]
        endpoints = Speakers
        contortions = Tent
        efx = EFX_TENT
        [Default]
        endpoints = Speakers
        efx = EFX_DEFAULT
        """;

    public string Folder { get; } = Directory.CreateTempSubdirectory("telvevex-").FullName;
    public string SpeakerName => "Speakers " + Path.GetFileName(Folder);
    public string UseCasesFile => Path.Combine(Folder, "UseCases.ini");
    private string MachineFile => Path.Combine(Folder, "Machine.ini");
    private string FxPropertiesFile => Path.Combine(Folder, "FxProperties.ini");

    private readonly List<string> _logs = [];
    private IHost? _host;
    private SourceModelManager? _manager;

    /// <param name="toggles">[FeatureToggles] lines beside UseCaseConfigFile.</param>
    /// <param name="session">The [Session] section; this user's by default.</param>
    /// <param name="devices">More sections after the Cirrus speaker and the microphone, both with a Teams session.</param>
    public StandIn(string toggles = "", string? useCases = UseCases, string session = ThisUser, string devices = "")
    {
        Environment.SetEnvironmentVariable("TELVEVEX_STANDIN", Folder);
        if (useCases != null)
            File.WriteAllText(UseCasesFile, useCases);

        // When the default is passed, the current user name is appended, so the session belongs to
        // whoever runs the tests; any other session text is written as given.
        File.WriteAllText(MachineFile, $"""
            [FeatureToggles]
            UseCaseConfigFile = {UseCasesFile}
            {toggles}
            {(session == ThisUser ? session + Environment.UserName : session)}
            [HingeSensor]
            Hinge = 120
            Screen = 90
            [Display]
            Rotation = 90
            [Device {SpeakerId}]
            Name = {SpeakerName}
            Flow = Render
            FormFactor = Speakers
            CirrusApo = true
            Sessions = Teams.exe:4120
            [Device {MicrophoneId}]
            Name = Microphone
            Flow = Capture
            FormFactor = Microphone
            Sessions = Teams.exe:4120
            {devices}
            """);
    }

    /// <summary>Edits Machine.ini as a person would while the program runs.</summary>
    public void Edit(string text, string replacement) => WriteWhole(MachineFile, ReadWhileUnlocked(MachineFile).Replace(text, replacement));

    /// <summary>Replaces the file at once, as an editor saves it, so that the program never reads it half written.</summary>
    private static void WriteWhole(string file, string text)
    {
        File.WriteAllText(file + ".new", text);
        File.Move(file + ".new", file, overwrite: true);
    }

    public string Logs
    {
        get
        {
            lock (_logs)
                return string.Join("\n", _logs);
        }
    }

    /// <summary>Builds and starts the host as Program.cs does, without CreateAndStart; the test reads what it logs.</summary>
    public IServiceProvider BuildHost()
    {
        _host = Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) => SourceModelManager.AddServicesToHost(context, services, isHeadless: true))
            .ConfigureLogging(logging => logging.AddProvider(new LogCapture(_logs)))
            .Build();
        HostHelper.AppHost = _host;
        _host.Start();
        return _host.Services;
    }

    /// <summary>Builds the host and calls SourceModelManager.CreateAndStart, as Program.cs does.</summary>
    public void Start()
    {
        BuildHost();
        _manager = SourceModelManager.CreateAndStart();
    }

    public T Get<T>() where T : notnull => _host!.Services.GetRequiredService<T>();

    public void WriteFxProperties(string keys, string id = SpeakerId) =>
        WriteWhole(FxPropertiesFile, $"[{DeviceHelper.GuidFromId(id)}]\n{keys}\n");

    /// <summary>The value of a key that ApoHelper wrote for the device, or null.</summary>
    public string? Fx(string key, string id = SpeakerId)
    {
        var text = File.Exists(FxPropertiesFile) ? ReadWhileUnlocked(FxPropertiesFile) : "";
        var guid = Regex.Escape(DeviceHelper.GuidFromId(id));
        // Multiline lets ^ and $ match at line ends. [^\[]*? stops at the next section header, so
        // only keys under this device's section match. \r? keeps a CR out of the value. For
        // example, "[guid]\nGain = 3\n" with key "Gain" gives "3".
        var match = Regex.Match(text, $@"^\[{guid}\][^\[]*?^{Regex.Escape(key)} = (.*?)\r?$", RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>The program locks the file while it writes it.</summary>
    private static string ReadWhileUnlocked(string file)
    {
        // Retries every 10 ms with no time limit. FileNotFoundException is also an IOException, so
        // a missing file would loop here. Fx checks that the file exists first, and the
        // constructor always writes Machine.ini.
        while (true)
        {
            try
            {
                return File.ReadAllText(file);
            }
            catch (IOException)
            {
                Thread.Sleep(10);
            }
        }
    }

    public static void WaitFor(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until)
            Thread.Sleep(50);
        // The condition is checked once more after the deadline, so the assert reports the final
        // state rather than the last poll.
        Assert.True(condition());
    }

    /// <summary>Gives the program time to act on what it sees, where the test expects it to do nothing.</summary>
    public static void Settle() => Thread.Sleep(2500);

    public void Dispose()
    {
        // The manager goes before the host, and the folder is deleted last, once nothing started
        // here should still be using its files.
        _manager?.Dispose();
        _host?.StopAsync().Wait();
        _host?.Dispose();
        Directory.Delete(Folder, recursive: true);
    }

    private sealed class LogCapture(List<string> logs) : ILoggerProvider, ILogger
    {
        /// <summary>
        /// One logger serves every category, and every level is enabled, so Logs holds all messages
        /// the host lets through.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The host logs from its own threads, so this lock uses the same list that Logs locks.
            lock (logs)
                logs.Add(formatter(state, exception));
        }

        public void Dispose()
        {
        }
    }
}
