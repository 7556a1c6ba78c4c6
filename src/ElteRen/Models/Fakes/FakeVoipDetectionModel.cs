/*
 * Detection model that overrides the per-device factory, so every ApoDevice is wrapped in a
 * FakeVoipDeviceModel instead of a real one.
 */
using CladdCoreAudioExtensions.Helper;
using CladdCoreAudioExtensions.Models;
using ElteRen.Interfaces;

namespace ElteRen.Models.Fakes;

public class FakeVoipDetectionModel : VoipDetectionModelBase
{
    public FakeVoipDetectionModel(DeviceManager<ApoDevice> deviceManager) : base(deviceManager)
    {
    }

    protected override IProvideVoipDeviceDetection NewVoipDetectionDeviceModel(ApoDevice device)
    {
        return new FakeVoipDeviceModel(device);
    }
}
