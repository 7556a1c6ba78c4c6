/*
 * Checks the service end to end: each test builds a StandIn, which writes Machine.ini and
 * UseCases.ini into a fresh temp folder and points TELVEVEX_STANDIN at it. The test then builds
 * the host or starts it fully, and changes the machine by rewriting Machine.ini while the program
 * runs. Results are read back from FxProperties.ini through Fx, from the captured log lines, or
 * from model and provider properties. WaitFor polls for up to ten seconds where a change is
 * expected; Settle sleeps where the test expects nothing to happen. The environment variable and
 * HostHelper.AppHost are process-wide, and the assembly turns off parallel test runs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CladdCommon.Helper;
using ElteRen.Helper;
using ElteRen.Interfaces;
using ElteRen.Models;
using ElteRen.Models.Fakes;
using ElteRen.Models.UseCase;
using Windows.Devices.Sensors;

namespace ElteRen.Tests;

/// <summary>What the service does, one test each, through its own classes joined as the program joins them.</summary>
public class ServiceTests
{
    [Fact]
    public void StartLogsTheConditionsWritesTheSelectedTuningsAndStops()
    {
        // Disposing the StandIn disposes the manager, stops the host and deletes the temp folder,
        // so each test starts from a new machine.
        using var standIn = new StandIn();
        standIn.Start();

        // The speaker has a Teams session and "Teams call" comes first in UseCases, so the test
        // expects its efx, left version and media mfx to be written.
        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_VOICE");
        Assert.Equal("3", standIn.Fx("Efx.Default.LeftVersion"));
        Assert.Equal("MFX_VOICE_MEDIA", standIn.Fx("Mfx.Movie"));
        Assert.Equal(standIn.Folder, standIn.Fx("Efx.Default.Directory"));
        Assert.Contains("Initial conditions:", standIn.Logs);
        Assert.Contains("Display Orientation: Portrait", standIn.Logs);
    }

    [Fact]
    public void UseCasesComeFromAFolderOfInisAndAreReReadOnADeviceChange()
    {
        // This headset is added as a second render device with a Cirrus APO, but no use case names
        // Headphones as a form factor.
        const string headsetId = "{0.0.0.00000000}.{11111111-0000-0000-0000-000000000003}";
        using var standIn = new StandIn(useCases: null,
            devices: $"[Device {headsetId}]\nName = Headset\nFlow = Render\nFormFactor = Headset\nCirrusApo = true");
        // With useCases null the UseCases.ini file is never written, so its path is free to become
        // a folder of .ini files.
        Directory.CreateDirectory(standIn.UseCasesFile);
        File.WriteAllText(Path.Combine(standIn.UseCasesFile, "speakers.ini"), "[Speakers]\nendpoints = Speakers\nefx = EFX_A");
        File.WriteAllText(Path.Combine(standIn.UseCasesFile, "headphones.ini"), "[Headphones]\nendpoints = Headphones\nefx = EFX_H");
        // Plants an old tuning for the headset; the assertion below expects the program to leave
        // no Efx.Default there.
        standIn.WriteFxProperties("Efx.Default = EFX_OLD", headsetId);
        standIn.Start();

        Assert.Equal(2, standIn.Get<UseCaseSelector>().UseCaseOptions.UseCases.Count);
        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_A");
        Assert.Null(standIn.Fx("Efx.Default", headsetId));

        File.WriteAllText(Path.Combine(standIn.UseCasesFile, "speakers.ini"), "[Speakers]\nendpoints = Speakers\nefx = EFX_B");
        // Rewriting an .ini alone should change nothing, so Settle waits and the old EFX_A must
        // still be there.
        StandIn.Settle();
        Assert.Equal("EFX_A", standIn.Fx("Efx.Default"));
        // Adding a capture device section counts as a device change, which the test expects to
        // re-read the folder and pick up EFX_B.
        standIn.Edit("[HingeSensor]", "[Device {0.0.1.00000000}.{22222222-0000-0000-0000-000000000000}]\nFlow = Capture\n[HingeSensor]");
        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_B");
    }

    [Fact]
    public void UseCasesComeFromTheStagingFolderOnlyWhenOthersCannotWriteThere()
    {
        var stagingFolder = Directory.CreateDirectory(@"c:\temp\").FullName;
        File.WriteAllText(Path.Combine(stagingFolder, "staged.ini"), "[Staged]\nendpoints = Speakers\nefx = EFX_STAGED");
        try
        {
            foreach (var othersCanWrite in new[] { true, false })
            {
                // Clears group and other write bits first, so each pass sets exactly one state:
                // other-writable or not.
                var mode = File.GetUnixFileMode(stagingFolder) & ~(UnixFileMode.GroupWrite | UnixFileMode.OtherWrite);
                File.SetUnixFileMode(stagingFolder, othersCanWrite ? mode | UnixFileMode.OtherWrite : mode);
                // useCases null leaves UseCaseConfigFile pointing at a missing file, so only the
                // staging folder can supply use cases.
                using var standIn = new StandIn(useCases: null);
                // Replace changes every match; here only the speaker has "Flow = Render", so it
                // becomes a capture device.
                standIn.Edit("Flow = Render", "Flow = Capture");
                standIn.BuildHost();

                var useCases = standIn.Get<UseCaseSelector>().UseCaseOptions.UseCases;
                // Expects no use cases while others can write the folder, and just "Staged" once
                // they cannot.
                Assert.Equal(othersCanWrite ? [] : ["Staged"], useCases.Select(useCase => useCase.Name));
            }
        }
        finally
        {
            // Runs even when an assertion fails, so the shared staging folder never leaks into the
            // next run.
            Directory.Delete(stagingFolder, recursive: true);
        }
    }

    [Fact]
    public void AConditionChangeSelectsAnotherUseCase()
    {
        using var standIn = new StandIn();
        standIn.Start();
        var selector = standIn.Get<UseCaseSelector>();
        var changes = new List<string?>();
        // Records the speaker's use-case name on each change; a null entry adds null.
        selector.UseCasesChanged += (_, e) => changes.Add(e.DeviceIdUseCaseMap[StandIn.SpeakerId]?.Name);
        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_VOICE");

        // Replace clears the sessions of both the speaker and the microphone, which leaves only
        // "Default" matching.
        standIn.Edit("Sessions = Teams.exe:4120", "Sessions =");
        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_DEFAULT");
        // Hinge 200 should read as Tent, and the Tent section comes before Default.
        standIn.Edit("Hinge = 120", "Hinge = 200");
        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_TENT");

        // The Teams call selection may be raised before or after the handler is attached, so
        // leading "Teams call" names are skipped.
        Assert.Equal(["Default", "Tent"], changes.SkipWhile(name => name == "Teams call"));
        // Neither Tent nor Default has mfx_media, so the movie mfx written for Teams call is
        // expected to be gone.
        Assert.Null(standIn.Fx("Mfx.Movie"));
        Assert.Contains("UseCases changed:", standIn.Logs);
        Assert.Contains("Event Viewer: TELVEVEX:", standIn.Logs);
    }

    [Fact]
    public void OnlyTheActiveSessionsUserOrAPretendedMasterWritesTunings()
    {
        using var standIn = new StandIn(session: "[Session]\nActiveUser = someone-else");
        standIn.Start();

        // With another user active, Settle gives the program time and nothing must be written.
        StandIn.Settle();
        Assert.Null(standIn.Fx("Efx.Default"));
        // Adds the toggle directly under the [FeatureToggles] header, and the test expects it to
        // be read while running.
        standIn.Edit("[FeatureToggles]", "[FeatureToggles]\nPretendToBeMasterTelvevex = true");
        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_VOICE");
    }

    [Fact]
    public void TheHingeSensorGivesTheContortion()
    {
        using var standIn = new StandIn();
        // The model is created without a host and reads the machine through TELVEVEX_STANDIN,
        // which the StandIn constructor set.
        using var model = new ContortionModel(notifyAngleChanges: true);
        var angles = new List<int>();
        var contortions = new List<Contortion>();
        model.OnAngleChanged += (_, e) => angles.Add(e.HingeAngle);
        model.OnContortionChanged += (_, e) => contortions.Add(e.Contortion);

        StandIn.WaitFor(() => model.HingeAngle == 120);
        standIn.Edit("Hinge = 120", "Hinge = 200");
        StandIn.WaitFor(() => model.Contortion == Contortion.Tent);

        Assert.True(model.HasContortion);
        Assert.Equal([120, 200], angles);
        // Only the move to Tent is expected as a change; the starting contortion at hinge 120 must
        // not raise one.
        Assert.Equal([Contortion.Tent], contortions);
        Assert.Equal("Tent, Hinge: 200, Screen: 90", model.ContortionMessage);
    }

    [Fact]
    public void TheDisplayRotationGivesTheDisplayOrientation()
    {
        using var standIn = new StandIn();
        using var model = new OrientationModel();
        var changes = new List<DisplayOrientation>();
        model.OnDisplayOrientationChanged += (_, e) => changes.Add(e.Orientation);

        Assert.Equal(DisplayOrientation.Portrait, model.DisplayOrientation);
        // Rotation 90 is expected to read as Portrait and 180 as LandscapeFlipped.
        standIn.Edit("Rotation = 90", "Rotation = 180");
        StandIn.WaitFor(() => model.DisplayOrientation == DisplayOrientation.LandscapeFlipped);

        Assert.Equal([DisplayOrientation.LandscapeFlipped], changes);
        Assert.Equal("No sensor. Pretending orientation is NotRotated", model.OrientationMessage);
    }

    [Fact]
    public void WithNoDisplayTheDisplayOrientationIsLandscape()
    {
        using var standIn = new StandIn();
        // Removes the whole [Display] section, so the display config query fails, and the test
        // expects it logged and Landscape used.
        standIn.Edit("[Display]\nRotation = 90", "");
        standIn.BuildHost();
        using var model = new OrientationModel();

        Assert.Equal(DisplayOrientation.Landscape, model.DisplayOrientation);
        Assert.Contains("GetDisplayConfigBufferSizes failed", standIn.Logs);
    }

    [Fact]
    public void OverrideTogglesSwapInTheFakesThatFollowTheirValues()
    {
        using var standIn = new StandIn("OverrideContortion = true\nFakeContortionValue = Tablet\n" +
                                        "OnOrientationOverride = true\nFakeOrientationValue = Faceup\nFakeDisplayOrientationValue = LandscapeFlipped");
        standIn.BuildHost();
        // The override toggles must make the host provide these types instead of the sensor-backed
        // ones.
        var contortion = Assert.IsType<FakeContortion>(standIn.Get<IProvideContortion>());
        var orientation = Assert.IsType<FakeOrientation>(standIn.Get<IProvideOrientation>());
        Assert.Equal(Contortion.Tablet, contortion.Contortion);
        Assert.Equal(SimpleOrientation.Faceup, orientation.CurrentOrientation);
        Assert.Equal(DisplayOrientation.LandscapeFlipped, orientation.DisplayOrientation);

        // Values edited while running are expected to reach the already resolved providers.
        standIn.Edit("FakeContortionValue = Tablet", "FakeContortionValue = Closed");
        standIn.Edit("FakeDisplayOrientationValue = LandscapeFlipped", "FakeDisplayOrientationValue = Portrait");
        StandIn.WaitFor(() => contortion.Contortion == Contortion.Closed && orientation.DisplayOrientation == DisplayOrientation.Portrait);
    }

    [Fact]
    public void AudioSessionsGiveTheVoipAppsAndTheirChanges()
    {
        using var standIn = new StandIn();
        standIn.BuildHost();
        var voip = standIn.Get<IProvideVoipDetection>();
        var app = Assert.Single(voip.GetCurrentVoipAppModels());
        Assert.Equal("teams.exe", app.ExeName);
        Assert.Equal([StandIn.SpeakerId], app.PlaybackDevices);
        Assert.Equal([StandIn.MicrophoneId], app.RecordingDevices);
        var changes = 0;
        // Lets notifications from startup fire before the handler is attached, so the count starts
        // from the edit below.
        Thread.Sleep(1000);
        voip.VoipAppsChanged += (_, _) => changes++;

        // Changes both devices' sessions; of zoom.exe and notepad.exe only zoom.exe is expected to
        // count as a VoIP app.
        standIn.Edit("Sessions = Teams.exe:4120", "Sessions = zoom.exe:5230,notepad.exe:17");
        StandIn.WaitFor(() => changes > 0 && voip.GetCurrentVoipAppModels() is [{ ExeName: "zoom.exe" }]);
        changes = 0;
        // Adding a render device with no sessions should still raise VoipAppsChanged.
        standIn.Edit("[HingeSensor]", "[Device {0.0.0.00000000}.{22222222-0000-0000-0000-000000000000}]\n[HingeSensor]");
        StandIn.WaitFor(() => changes > 0);
        changes = 0;
        voip.ForceRefresh();
        StandIn.WaitFor(() => changes > 0);
    }

    [Fact]
    public void UnconditionalVoipPutsTheFakeAppsOnCirrusAndCaptureDevices()
    {
        // The extra render device has no Cirrus APO, so its Teams session must not place the fake
        // apps on it.
        using var standIn = new StandIn("UnconditionalVoip = true\nFakeVoipApps = Zoom, Discord.exe, Notepad",
            devices: "[Device {0.0.0.00000000}.{22222222-0000-0000-0000-000000000000}]\nFlow = Render\nCirrusApo = false\nSessions = Teams.exe:4120");
        standIn.BuildHost();

        var apps = standIn.Get<IProvideVoipDetection>().GetCurrentVoipAppModels();
        // Names are expected lowercased with ".exe" added, and Notepad is left out.
        Assert.Equal(["zoom.exe", "discord.exe"], apps.Select(app => app.ExeName));
        Assert.All(apps, app => Assert.Equal([StandIn.SpeakerId], app.PlaybackDevices));
        Assert.All(apps, app => Assert.Equal([StandIn.MicrophoneId], app.RecordingDevices));
    }

    [Fact]
    public void UdpPublishSendsTheInitialValuesThenTheAngleEvents()
    {
        // Port 0 lets the OS pick a free loopback port; the 10-second timeout makes Receive throw
        // instead of hanging.
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        receiver.Client.ReceiveTimeout = 10000;
        using var standIn = new StandIn($"UdpPublish = 127.0.0.1:{((IPEndPoint)receiver.Client.LocalEndPoint!).Port}");
        standIn.Start();

        // Each call consumes one datagram and turns its ASCII text into a Payload whose Data holds
        // the event.
        UdpPublisher.Payload Receive()
        {
            IPEndPoint? from = null;
            return Encoding.ASCII.GetString(receiver.Receive(ref from)).ToObject<UdpPublisher.Payload>()!;
        }

        // The initial values are expected in this order: orientation, display orientation, then
        // contortion.
        Assert.Equal(SimpleOrientation.NotRotated, Receive().Data.ToObject<OrientationEventArgs>()!.Orientation);
        Assert.Equal(DisplayOrientation.Portrait, Receive().Data.ToObject<DisplayOrientationEventArgs>()!.Orientation);
        Assert.Equal(typeof(ContortionEventArgs), Receive().Type);
        standIn.Edit("Hinge = 120", "Hinge = 200");
        // Each poll reads the next datagram, so earlier angle events are skipped until one reports
        // 200.
        StandIn.WaitFor(() => Receive().Data.ToObject<ContortionEventArgs>()!.HingeAngle == 200);
    }

    [Fact]
    public void UdpSubscribeMakesThePayloadsTheSources()
    {
        int port;
        // Binding and releasing a probe socket finds a free port for the program to subscribe on.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var standIn = new StandIn($"UdpSubscribe = {port}");
        // Without sessions, Default is expected first, so the later move to EFX_TENT can only come
        // from the UDP payload.
        standIn.Edit("Sessions = Teams.exe:4120", "Sessions =");
        standIn.Start();
        Assert.IsType<UdpContortion>(standIn.Get<IProvideContortion>());
        var orientation = Assert.IsType<UdpOrientation>(standIn.Get<IProvideOrientation>());
        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_DEFAULT");

        var publisher = new UdpPublisher("127.0.0.1", port);
        publisher.Send(new ContortionEventArgs(Contortion.Tent, 90, 200));
        publisher.Send(new DisplayOrientationEventArgs(DisplayOrientation.PortraitFlipped));

        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_TENT");
        StandIn.WaitFor(() => orientation.DisplayOrientation == DisplayOrientation.PortraitFlipped);
    }

    [Fact]
    public void AResumeReachesTheUseCaseSelector()
    {
        using var standIn = new StandIn();
        standIn.Start();
        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_VOICE");

        // Sends SIGCONT to this process; the test expects the host to log it as a Resume power
        // event.
        Process.Start("kill", $"-CONT {Environment.ProcessId}").WaitForExit();

        StandIn.WaitFor(() => standIn.Logs.Contains("OnPowerEvent = Resume"));
        // Searches only the log after the resume line, so a skip logged at startup does not
        // satisfy the wait.
        StandIn.WaitFor(() => standIn.Logs[standIn.Logs.IndexOf("OnPowerEvent = Resume")..].Contains("Skip writing of use case: Teams call"));
    }

    [Fact]
    public void TheHostLogsToARotatingFile()
    {
        using var standIn = new StandIn();
        standIn.Start();

        string AllLogFiles() => string.Join("\n", Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Logs")).Select(file =>
        {
            // FileShare.ReadWrite lets the test read log files the host still holds open for
            // writing.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }));

        // The speaker name holds the per-test folder name, so finding it proves this run's host
        // wrote the log.
        StandIn.WaitFor(() => Directory.Exists(Path.Combine(AppContext.BaseDirectory, "Logs")) && AllLogFiles().Contains(standIn.SpeakerName));
    }
}
