// Axis 枚举
public enum Axis
{
    /// <summary>
    /// Order matters if values are cast to int or serialized.
    /// </summary>
    X, Y, Z
}

public enum ConnectState
{
    DisConnect,
    Connected
}
