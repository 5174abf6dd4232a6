namespace CydaTro.Core.Cameras;

// Names the App and Hardware read under another spelling are aliases of the value Core sets.

/// <summary>How far a camera capability is known; Unknown is the default.</summary>
public enum CameraCapabilityStatus
{
    Unknown,
    Detected,
    Unsupported,
    Tested,
    Confirmed = Detected,
    Ready = Detected,
    Supported = Detected,
    Verified = Tested
}

/// <summary>Where a capability verdict comes from.</summary>
public enum CapabilityEvidenceSource { None, Protocol, OfficialCatalog, Tested }

/// <summary>Outcome of choosing the camera in digiCamControl.</summary>
public enum CameraSelectionState
{
    DccUnavailable,
    NoCamera,
    ConfiguredMissing,
    Ambiguous,
    SelectFailed,
    Selected,
    Unavailable = DccUnavailable,
    None = NoCamera,
    Missing = ConfiguredMissing,
    Ready = Selected
}

/// <summary>How the image bytes reached the booth.</summary>
public enum CaptureTransport
{
    Unknown,
    CameraFileTransfer,
    LiveViewFrame,
    UvcPhoto,
    File,
    MemoryCardCopy,
    UvcDirect = UvcPhoto
}

/// <summary>Why a JPEG is not admitted as the camera's original; None when it is.</summary>
public enum OriginalRefusal
{
    None,
    NotJpeg,
    NoDimensions,
    OutOfBounds,
    Truncated,
    PreviewSized,
    TooSmall,
    PersistFailed,
    NotDecodable,
    ReplayMismatch,
    Unreadable,
    CorruptCapture = ReplayMismatch,
    SizeOutOfRange = OutOfBounds,
    SystemDecodeFailed = NotDecodable
}

/// <summary>What proves that an original is the sensor's full resolution.</summary>
public enum FullResolutionProof { Unverified, None, MatchesModelCatalog, CameraFileTransfer }

/// <summary>Next step after a camera fault.</summary>
public enum CameraRetryAction { Retry, FallbackToUvc, FallbackUvc = FallbackToUvc }

/// <summary>Why a captured master file is refused; None when it is accepted.</summary>
public enum CameraMasterRefusal { None, PreviewNotAllowed, MissingFile, TooSmall, NoFile = MissingFile }

/// <summary>The operator's camera choice.</summary>
public enum CameraSourcePreference
{
    Auto,
    Dslr,
    Uvc,
    PhotoOnly,
    DslrOnly = Dslr,
    WebcamOnly = Uvc,
    UsbWebcam = Uvc,
    Webcam = Uvc
}

/// <summary>Which photo the booth keeps: the original, the camera's own size, or a derived copy.</summary>
public enum CameraOutputMode { Original, Camera, Derived, FixedRelease = Derived }

/// <summary>Whether the booth starts digiCamControl itself or uses one that already runs.</summary>
public enum DccRoute { Managed, ExistingExternalDcc, Auto = Managed }

/// <summary>Why a digiCamControl capture failed; None on success.</summary>
public enum DccCaptureFailure { None, NotSelected, Timeout, Transport, DccError, NoNewFile, NotJpeg, FileUnstable }

/// <summary>Result of checking the pinned digiCamControl installer.</summary>
public enum DccInstallerVerdict { Ok, Missing, SizeMismatch, HashMismatch, Unreadable }

/// <summary>One physical test of a camera model on a booth.</summary>
public enum CameraTest { Connection, Capture, LiveView, Autofocus, Endurance }
