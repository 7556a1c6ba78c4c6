using ElteRen.Models.UseCase;

namespace ElteRen.Tests;

/// <summary>One test a job of the program, through its own classes joined as the program joins them.</summary>
public class JobTests
{
    [Fact]
    public void StartWritesTheTuningsOfTheSelectedUseCaseAndStops()
    {
        using var standIn = new StandIn();
        standIn.Start();

        StandIn.WaitFor(() => standIn.Fx("Efx.Default") == "EFX_VOICE");
        Assert.Equal("3", standIn.Fx("Efx.Default.LeftVersion"));
        Assert.Equal("MFX_VOICE_MEDIA", standIn.Fx("Mfx.Movie"));
        Assert.Equal(standIn.Folder, standIn.Fx("Efx.Default.Directory"));
        Assert.Equal("Teams call", standIn.Get<UseCaseSelector>().DeviceIdToActiveUseCaseMap[StandIn.SpeakerId]?.Name);
    }
}
