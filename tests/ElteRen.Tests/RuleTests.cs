using CladdCoreAudioExtensions.Helper;
using CladdCoreAudioExtensions.Interfaces;
using CladdCoreAudioExtensions.Models;
using ElteRen.Helper;
using ElteRen.Models;
using ElteRen.Models.UseCase;
using Windows.Devices.Sensors;

namespace ElteRen.Tests;

/// <summary>The rules, branches and error paths that the service rests on.</summary>
public class RuleTests
{
    /// <summary>
    /// An endpoint id that only ADeviceWhoseFormFactorNoUseCaseNamesGetsNone adds, as a render
    /// device with the Headphones form factor, which no use case below names.
    /// </summary>
    private const string HeadphonesId = "{0.0.0.00000000}.{11111111-0000-0000-0000-000000000004}";

    /// <summary>
    /// Read in file order. The first use case ties Speakers to a posture, the next two tie it to an
    /// app name or a process exe, and "Last for speakers" has no condition beyond its endpoint, so
    /// the tests expect it whenever the earlier three fail.
    /// </summary>
    private const string MatchingUseCases = """
        [Tent portrait]
        endpoints = Speakers
        contortions = Tent
        orientations = NotRotated
        display_orientations = Portrait
        [Teams]
        endpoints = Speakers
        apps = Teams
        [Zoom process]
        endpoints = Speakers
        processes = zoom.exe
        [Last for speakers]
        endpoints = Speakers
        [Headsets]
        endpoints = Headset
        """;

    /// <summary>
    /// Builds the host without starting the service, then loads the use cases that StandIn wrote
    /// and fetches its speaker and microphone through the registered enumerator; the ! assumes the
    /// ini parsed.
    /// </summary>
    private static (UseCaseOptions Options, IDevice Speaker, IDevice Microphone) MatchingSetup(StandIn standIn)
    {
        standIn.BuildHost();
        var enumerator = standIn.Get<ICLMMDeviceEnumerator>();
        return (UseCaseOptions.FromIni(standIn.UseCasesFile)!, enumerator.GetDevice(StandIn.SpeakerId), enumerator.GetDevice(StandIn.MicrophoneId));
    }

    /// <summary>
    /// The app plays on the given playback device; with no recording device given, its recording
    /// list stays empty, which the matching treats as not recording.
    /// </summary>
    private static VoipAppModel App(string exe, IDevice playback, IDevice? recording = null)
    {
        var app = new VoipAppModel(exe, new VoipDetectionDeviceModel(playback));
        if (recording != null)
            app.RecordingDevices.Add(recording.Id);
        return app;
    }

    [Fact]
    public void EveryConditionMustMatchElseTheLastUseCaseForTheFormFactorIsTaken()
    {
        using var standIn = new StandIn(useCases: MatchingUseCases);
        var (options, speaker, _) = MatchingSetup(standIn);

        // Passes no apps and no recording device, so only the three posture values decide.
        string? Match(Contortion contortion, SimpleOrientation orientation, DisplayOrientation display) =>
            options.GetFirstMatch(speaker, [], contortion, orientation, display, false)?.Name;

        Assert.Equal("Tent portrait", Match(Contortion.Tent, SimpleOrientation.NotRotated, DisplayOrientation.Portrait));
        // This call and the next two each break exactly one condition of "Tent portrait"
        // (contortion, orientation, then display orientation), and each one falls through to "Last
        // for speakers".
        Assert.Equal("Last for speakers", Match(Contortion.Clamshell, SimpleOrientation.NotRotated, DisplayOrientation.Portrait));
        Assert.Equal("Last for speakers", Match(Contortion.Tent, SimpleOrientation.Faceup, DisplayOrientation.Portrait));
        Assert.Equal("Last for speakers", Match(Contortion.Tent, SimpleOrientation.NotRotated, DisplayOrientation.Landscape));
    }

    [Fact]
    public void AnAppCountsByNameAProcessByExeAndBothOnlyWhenPlayingOnTheDeviceAndRecording()
    {
        using var standIn = new StandIn(useCases: MatchingUseCases);
        var (options, speaker, microphone) = MatchingSetup(standIn);

        // Clamshell with Landscape already fails "Tent portrait", so only the app conditions can
        // pick an earlier use case.
        string? Match(VoipAppModel app, bool systemHasRecordingDevice) =>
            options.GetFirstMatch(speaker, [app], Contortion.Clamshell, SimpleOrientation.NotRotated, DisplayOrientation.Landscape, systemHasRecordingDevice)?.Name;

        // "Teams" names an app rather than an exe, so MS-Teams.exe is expected to count through
        // its app name, while zoom.exe matches the processes list directly.
        Assert.Equal("Teams", Match(App("MS-Teams.exe", speaker, microphone), true));
        Assert.Equal("Zoom process", Match(App("zoom.exe", speaker, microphone), true));
        // An app that plays but doesn't record fails while the system has a recording device. With
        // none, the same app matches, but an app playing on another device still doesn't.
        Assert.Equal("Last for speakers", Match(App("teams.exe", speaker), true));
        Assert.Equal("Teams", Match(App("teams.exe", speaker), false));
        Assert.Equal("Last for speakers", Match(App("teams.exe", microphone), false));
    }

    [Fact]
    public void ADeviceWhoseFormFactorNoUseCaseNamesGetsNone()
    {
        // No use case names Headphones, so no use case applies, not even the condition-free one
        // for Speakers.
        using var standIn = new StandIn(useCases: MatchingUseCases, devices: $"[Device {HeadphonesId}]\nFlow = Render\nFormFactor = Headphones");
        standIn.BuildHost();
        var headphones = standIn.Get<ICLMMDeviceEnumerator>().GetDevice(HeadphonesId);

        Assert.Null(UseCaseOptions.FromIni(standIn.UseCasesFile)!
            .GetFirstMatch(headphones, [], Contortion.Tent, SimpleOrientation.NotRotated, DisplayOrientation.Portrait, false));
    }

    [Fact]
    public void AFolderOfInisIsMergedAndABrokenIniSkipped()
    {
        // With no use cases written, nothing sits at UseCasesFile, so the directory can be created
        // there.
        using var standIn = new StandIn(useCases: null);
        var folder = Directory.CreateDirectory(standIn.UseCasesFile).FullName;
        File.WriteAllText(Path.Combine(folder, "a.ini"), "[A]\nendpoints = Speakers");
        File.WriteAllText(Path.Combine(folder, "b.ini"), "[B1]\nendpoints = Speakers\n[B2]\nendpoints = Headset");
        // Of these files, only the one without a key = value line, the one naming an unknown form
        // factor and the non-.ini file are expected to drop out of the merge.
        File.WriteAllText(Path.Combine(folder, "broken.ini"), "[C]\nnot a key value line");
        File.WriteAllText(Path.Combine(folder, "unknown.ini"), "[D]\nendpoints = Loudspeaker");
        File.WriteAllText(Path.Combine(folder, "other.txt"), "[E]\nendpoints = Speakers");

        var merged = UseCaseOptions.FromSingleIniOrDirectoryOfInis(folder)!;
        // Order() is used because directory listing order is not fixed; a single file, in
        // contrast, keeps its own order.
        Assert.Equal(["A", "B1", "B2"], merged.UseCases.Select(useCase => useCase.Name).Order());
        Assert.Equal(["B1", "B2"], UseCaseOptions.FromSingleIniOrDirectoryOfInis(Path.Combine(folder, "b.ini"))!.UseCases.Select(useCase => useCase.Name));
        // Loading a broken file on its own, or a missing path, gives null rather than an empty
        // set.
        Assert.Null(UseCaseOptions.FromSingleIniOrDirectoryOfInis(Path.Combine(folder, "broken.ini")));
        Assert.Null(UseCaseOptions.FromSingleIniOrDirectoryOfInis(Path.Combine(folder, "missing")));
    }

    [Fact]
    public void ALockedBlockerSkipsTheDeviceAndAnUnlockedOneForcesTheWriteAndIsReset()
    {
        using var standIn = new StandIn();
        // Written before Start, so the service's first pass already finds the device locked.
        standIn.WriteFxProperties("Blocker = Locked");
        standIn.Start();

        StandIn.Settle();
        Assert.Null(standIn.Fx("Efx.Default"));
        standIn.WriteFxProperties("Blocker = Unlocked");
        // Unlocking is expected both to write the tuning and to remove the Blocker key.
        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_VOICE" && standIn.Fx("Blocker") == null);

        // Written without a Blocker key, a hand-made value survives the settle. Adding Unlocked
        // again forces the tuning back over it.
        standIn.WriteFxProperties("Efx.Default = CHANGED_BY_HAND");
        StandIn.Settle();
        Assert.Equal("CHANGED_BY_HAND", standIn.Fx("Efx.Default"));
        standIn.WriteFxProperties("Efx.Default = CHANGED_BY_HAND\nBlocker = Unlocked");
        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_VOICE" && standIn.Fx("Blocker") == null);
    }

    [Fact]
    public void WithNoActiveSessionNothingIsWrittenUntilTheUsersSessionBecomesActive()
    {
        // An empty session means no active user, so no tuning may be written.
        using var standIn = new StandIn(session: "");
        standIn.Start();

        StandIn.Settle();
        Assert.Null(standIn.Fx("Efx.Default"));
        // Puts a ThisUser line with the running user's name ahead of the [HingeSensor] header; the
        // write is expected only after that.
        standIn.Edit("[HingeSensor]", StandIn.ThisUser + Environment.UserName + "\n[HingeSensor]");
        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_VOICE");
    }

    [Fact]
    public void TheHingeAngleBoundsSeparateTheContortions()
    {
        using var standIn = new StandIn();
        // With notifyAngleChanges false, angle changes must raise no OnAngleChanged, which the
        // final count of 0 checks.
        using var model = new ContortionModel(notifyAngleChanges: false);
        var angleEvents = 0;
        model.OnAngleChanged += (_, _) => angleEvents++;

        // Holds the current hinge text, so each edit replaces the previous value. The assignment
        // inside the interpolation updates it for the next round.
        var hinge = "120";
        // Pairs straddle each bound: 5 is Closed, 6 through 180 Clamshell, 181 through 355 Tent,
        // and 356 Tablet.
        foreach (var (angle, contortion) in new[] { (5, Contortion.Closed), (6, Contortion.Clamshell), (180, Contortion.Clamshell),
                     (181, Contortion.Tent), (355, Contortion.Tent), (356, Contortion.Tablet) })
        {
            standIn.Edit($"Hinge = {hinge}", $"Hinge = {hinge = angle.ToString()}");
            // Waits until the model has read the edited angle before checking the contortion.
            StandIn.WaitFor(() => model.HingeAngle == angle);
            Assert.Equal(contortion, model.Contortion);
        }

        Assert.Equal(0, angleEvents);
    }

    [Fact]
    public void VoipAppsAreTheKnownOnesUnlessVoipAllExe()
    {
        using var standIn = new StandIn();
        // The exe check ignores case, and a known exe whose name differs from its app, such as
        // WeChatAppEx.exe, maps to WeChat.
        Assert.True(VoipAppsHelper.IsVoipExe("ZOOM.EXE"));
        Assert.False(VoipAppsHelper.IsVoipExe("notepad.exe"));
        Assert.Equal("WeChat", VoipAppsHelper.ExeToAppName("WeChatAppEx.exe"));
        Assert.Null(VoipAppsHelper.ExeToAppName("notepad.exe"));
        Assert.Null(VoipAppsHelper.AppNameToExe("Notepad"));

        // FeatureToggles are read afresh on every call, so the toggle applies without a restart.
        // Any exe then counts, with its name taken from the exe stem and back again.
        standIn.Edit("[FeatureToggles]", "[FeatureToggles]\nVoipAllExe = true");
        Assert.True(VoipAppsHelper.IsVoipExe("notepad.exe"));
        Assert.True(VoipAppsHelper.IsVoipAppName("Notepad"));
        Assert.Equal("notepad", VoipAppsHelper.ExeToAppName("notepad.exe"));
        Assert.Equal("Notepad.exe", VoipAppsHelper.AppNameToExe("Notepad"));
        // Lowercased because only the name, not the casing of the returned exe, is under test.
        Assert.Equal("discord.exe", VoipAppsHelper.AppNameToExe("discord").ToLower());
    }

    [Fact]
    public void PowerEventsAreSuspendOrResume()
    {
        // One code maps to Suspend and two to Resume, while a code outside these gives Unknown
        // rather than throwing.
        Assert.Equal(PowerManagementHelper.PowerEvent.Suspend, PowerManagementHelper.ToPowerEvent(0x4));
        Assert.Equal(PowerManagementHelper.PowerEvent.Resume, PowerManagementHelper.ToPowerEvent(0x7));
        Assert.Equal(PowerManagementHelper.PowerEvent.Resume, PowerManagementHelper.ToPowerEvent(0x12));
        Assert.Equal(PowerManagementHelper.PowerEvent.Unknown, PowerManagementHelper.ToPowerEvent(0xA));
    }

    [Fact]
    public void AMalformedUdpPublishValueStopsTheStart()
    {
        // The UdpPublish toggle holds a value the start rejects; the message is expected to quote
        // it after "Provided:".
        using var standIn = new StandIn("UdpPublish = 127.0.0.1");
        standIn.BuildHost();

        var e = Assert.Throws<InvalidOperationException>(SourceModelManager.CreateAndStart);
        Assert.Contains("Provided: 127.0.0.1", e.Message);
    }
}
