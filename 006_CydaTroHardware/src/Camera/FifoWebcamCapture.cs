/*
 * Declares the states a camera owner can be in and a disposable startup driver that can read an
 * optional width and height pair and set a capture mode by size and format string.
 */
using System;

namespace CydaTro.Hardware.Camera;

public enum DccOwnerState
{
    NotInstalled,
    NotRunning,
    ExistingInstance,
    OwnInstance,
    Conflict,
    NotResponding
}

public interface IWebcamStartupDriver : IDisposable
{
    (int Width, int Height)? Read();
    void SetMode(int width, int height, string format);
}
