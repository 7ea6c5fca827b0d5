/*
 * Serializable choice between 2D and 3D display, with Unknown mapped to -1.
 */
using System;

[Serializable]
public enum DisplayMode
{
    Unknown = -1,
    Mode2D = 0,
    Mode3D = 1
}
