/*
 * Declares immutable records that carry virtual background state for the booth: loaded assets with
 * their hashes and images, a snapshot bundling them with a segmenter and config fingerprint, a
 * session tying that snapshot to a stored choice, and a per-preview context. StoredVbChoice and
 * StoredVbBackground are the JSON-serializable forms.
 */
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using CydaTro.Core.Payments;
using CydaTro.Core.Looks;
using CydaTro.Core.Runtime;
using CydaTro.Core.Media;
using CydaTro.Infrastructure.Networking;
using CydaTro.Hardware;
using CydaTro.Infrastructure.Segmentation;
using Microsoft.Web.WebView2.Core;
#pragma warning disable CA1416

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// Pairs an option with its file path, a SHA-256 string and its decoded bitmap.
    /// </summary>
    private sealed record VbAsset(VirtualBackgroundOption Option, string Path, string Sha256, BitmapSource Image);
    private sealed record VbSnapshot(
        VirtualBackgroundFacts Facts,
        IReadOnlyDictionary<string, VbAsset> Assets,
        OnnxPersonSegmenter Segmenter,
        string ConfigFingerprint);
    private sealed record VbSession(string SessionId, VbSnapshot Snapshot, StoredVbChoice Choice);
    /// <summary>
    /// JsonPropertyName fixes each JSON key, so the keys stay snake_case whatever the C# names are;
    /// the Guard property is written under the key guest_choice.
    /// </summary>
    internal sealed record StoredVbChoice(
        [property: System.Text.Json.Serialization.JsonPropertyName("mode")] string Mode,
        [property: System.Text.Json.Serialization.JsonPropertyName("pick")] string? Pick,
        [property: System.Text.Json.Serialization.JsonPropertyName("model_sha256")] string ModelSha256,
        [property: System.Text.Json.Serialization.JsonPropertyName("guest_choice")] string? Guard,
        [property: System.Text.Json.Serialization.JsonPropertyName("backgrounds")]
        IReadOnlyList<StoredVbBackground> Backgrounds,
        [property: System.Text.Json.Serialization.JsonPropertyName("mask_adjust")] int MaskAdjust,
        [property: System.Text.Json.Serialization.JsonPropertyName("edge_refine")] int EdgeRefine);

    /// <summary>
    /// Each entry stores a background id and its SHA-256 string under the keys id and sha256.
    /// </summary>
    internal sealed record StoredVbBackground(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string Sha256);
    private sealed record VbPreviewContext(
        VbSession Session,
        int Shot,
        GuestPhase Phase,
        LocalDeviceConfig Config,
        long CameraGeneration);
}
