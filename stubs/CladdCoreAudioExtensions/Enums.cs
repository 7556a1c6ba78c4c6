// Stand-in for the maker's CladdCoreAudioExtensions library (not served): its enums.
namespace CladdCoreAudioExtensions.Enums;

public enum FxType
{
    Efx,
    Mfx,
}

public enum AudioSignalProcessingMode
{
    Default,
    Media,
    Movie,
}

/// <summary>Windows' EndpointFormFactor names and values.</summary>
public enum EndpointFormFactor
{
    RemoteNetworkDevice = 0,
    Speakers = 1,
    LineLevel = 2,
    Headphones = 3,
    Microphone = 4,
    Headset = 5,
    Handset = 6,
    UnknownDigitalPassthrough = 7,
    SPDIF = 8,
    DigitalAudioDisplayDevice = 9,
    UnknownFormFactor = 10,
}

public enum Channel
{
    KSAUDIO_SPEAKER_LEFT,
    KSAUDIO_SPEAKER_RIGHT,
}
