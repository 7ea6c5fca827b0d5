using UnityEngine.InputSystem.LowLevel;

internal partial struct MyControlCommand
{
    /// <summary>
    /// Only the header, every report byte 0 and no logging: what Create hands out during quit.
    /// </summary>
    private static MyControlCommand CreateDefault()
    {
        return new MyControlCommand { baseCommand = new InputDeviceCommand(Type, kSize) };
    }

    /// <summary>
    /// Low 8 bits of the sum of the report bytes from header (offset 9) to the byte before
    /// checksum (offset 22), without logging.
    /// </summary>
    private unsafe byte CalculateSilentChecksum()
    {
        int sum = 0;
        fixed (MyControlCommand* self = &this)
        {
            byte* bytes = (byte*)self;
            for (int offset = 9; offset <= 22; offset++)
            {
                sum += bytes[offset];
            }
        }
        return (byte)(sum & 0xFF);
    }
}
