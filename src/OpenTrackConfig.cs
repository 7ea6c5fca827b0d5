using System;

/// <summary>
/// The OpenTrack SteamVR driver's settings file (resources/settings/default.vrsettings):
/// { "opentrack": { ... } }.
/// </summary>
[Serializable]
public class OpenTrackRootConfig
{
    public OpenTrackConfig opentrack;
}

/// <summary>
/// The "opentrack" section of default.vrsettings; field names are the driver's keys.
/// </summary>
[Serializable]
public class OpenTrackConfig
{
    public bool DebugMode;
    public string CrouchPressKey;
    public float CrouchOffset;
    public int DistanceBetweenEyes;
    public float DistortionK1;
    public float DistortionK2;
    public int ScreenOffsetX;
    public float ZoomHeight;
    public float ZoomWidth;
    public float FOV;
    public float ipd;
    public int displayFrequency;
    public int renderHeight;
    public int renderWidth;
    public float secondsFromVsyncToPhotons;
    public string serialNumber;
    public int windowHeight;
    public int windowWidth;
    public int windowX;
    public int windowY;
}
