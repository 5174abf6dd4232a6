/*
 * Two-value choice of photo scaling mode, Fit or Fill, for printing.
 */
using System.Drawing.Printing;

namespace CydaTro.Hardware.Printing;

public enum PhotoScaleMode { Fit, Fill }
