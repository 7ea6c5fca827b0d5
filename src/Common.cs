/// <summary>
/// Values shared between scenes. defaultPort is OpenTrack's UDP port, loaded from the config at start.
/// </summary>
public static class Common
{
    public static int defaultPort = 4241;
}
