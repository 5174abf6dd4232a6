using System;
using CydaTro.Core.Events;
using CydaTro.Core.Services;

namespace CydaTro.Hardware.Camera;

public enum DccOwnerState
{
    NotInstalled,
    NotRunning,
    Existing,
    Managed,
    Conflict,
    NotResponding
}

public interface IWebcamStartupDriver : IDisposable
{
    (int Width, int Height)? Read();
    void SetMode(int width, int height, string format);
}
