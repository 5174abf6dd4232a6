// Stand-in for the SIPSorcery WebRTC library (SIPSorceryMedia.Abstractions), which is not served;
// it lets the project's code run. Only the media types the booth's video publisher names.
namespace SIPSorceryMedia.Abstractions;

/// <summary>The video codecs a format can name.</summary>
public enum VideoCodecsEnum { VP8 }

/// <summary>Pixel layout of a raw frame handed to an encoder.</summary>
public enum VideoPixelFormatsEnum { Bgr }

/// <summary>One video format: codec, RTP payload type and clock rate.</summary>
public sealed record VideoFormat(VideoCodecsEnum Codec, int FormatID, int ClockRate = 90000);

/// <summary>An encoded sample, its duration in RTP clock units.</summary>
public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);
