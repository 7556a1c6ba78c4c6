using System.Text.RegularExpressions;
using CladdCommon.Helper;
using ElteRen.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteRen.Tests;

/// <summary>
/// A stand-in machine in a folder of its own, named by TELVEVEX_STANDIN, and the program's host on it, joined as Program.cs joins it.
/// </summary>
public sealed class StandIn : IDisposable
{
    public const string SpeakerId = "{0.0.0.00000000}.{11111111-0000-0000-0000-000000000001}";
    public const string MicrophoneId = "{0.0.1.00000000}.{11111111-0000-0000-0000-000000000002}";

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
    private string FxPropertiesFile => Path.Combine(Folder, "FxProperties.ini");

    private IHost? _host;
    private SourceModelManager? _manager;

    public StandIn(string toggles = "", string? useCases = UseCases)
    {
        Environment.SetEnvironmentVariable("TELVEVEX_STANDIN", Folder);
        if (useCases != null)
            File.WriteAllText(UseCasesFile, useCases);
        WriteMachine(toggles);
    }

    public string Machine(string toggles = "", string hinge = "120", string sessions = "Teams.exe:4120", string session = "", string devices = "") => $"""
        [FeatureToggles]
        UseCaseConfigFile = {UseCasesFile}
        {toggles}
        {(session == "" ? $"[Session]\nActiveUser = {Environment.UserName}" : session)}
        [HingeSensor]
        Hinge = {hinge}
        Screen = 90
        [Display]
        Rotation = 90
        [Device {SpeakerId}]
        Name = {SpeakerName}
        Flow = Render
        FormFactor = Speakers
        CirrusApo = true
        Sessions = {sessions}
        [Device {MicrophoneId}]
        Name = Microphone
        Flow = Capture
        FormFactor = Microphone
        Sessions = {sessions}
        {devices}
        """;

    public void WriteMachine(string toggles = "", string hinge = "120", string sessions = "Teams.exe:4120", string session = "", string devices = "") =>
        File.WriteAllText(Path.Combine(Folder, "Machine.ini"), Machine(toggles, hinge, sessions, session, devices));

    /// <summary>Builds and starts the host as Program.cs does, without CreateAndStart.</summary>
    public IServiceProvider BuildHost()
    {
        _host = Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) => SourceModelManager.AddServicesToHost(context, services, isHeadless: true))
            .Build();
        HostHelper.AppHost = _host;
        _host.Start();
        return _host.Services;
    }

    /// <summary>Builds the host and calls SourceModelManager.CreateAndStart, as Program.cs does.</summary>
    public IServiceProvider Start()
    {
        var services = BuildHost();
        _manager = SourceModelManager.CreateAndStart();
        return services;
    }

    public T Get<T>() where T : notnull => _host!.Services.GetRequiredService<T>();

    public void WriteFxProperties(string text) => File.WriteAllText(FxPropertiesFile, text);

    /// <summary>The value of a key that ApoHelper wrote for the speaker, or null.</summary>
    public string? Fx(string key)
    {
        var text = File.Exists(FxPropertiesFile) ? File.ReadAllText(FxPropertiesFile) : "";
        var match = Regex.Match(text, $@"^{Regex.Escape(key)} = (.*?)\r?$", RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value : null;
    }

    public static void WaitFor(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until)
            Thread.Sleep(50);
        Assert.True(condition());
    }

    /// <summary>Waits long enough for the program to have acted on what it sees, when the test expects it to do nothing.</summary>
    public static void Settle() => Thread.Sleep(2500);

    public void Dispose()
    {
        _manager?.Dispose();
        _host?.StopAsync().Wait();
        _host?.Dispose();
        Directory.Delete(Folder, recursive: true);
    }
}
