/*
 * Pins the expected segmentation model file by path, byte size and SHA-256 hash, and checks a
 * loaded model's tensor names and shapes against this contract.
 */
namespace CydaTro.Core.Looks;

/// <summary>Pinned selfie-segmentation model contract.</summary>
public static class PersonSegmentationModel
{
    public const string FileName = "selfie_segmenter.onnx";
    public const string RelativePath = "models/" + FileName;
    public const long OnnxSize = 450024L;
    public const string OnnxSha256 = "c448c8e0ad097efcac87f0569757382ab8a35052b1be0cfdfb53d7afaedfcb9f";
    public const long TfliteSize = 249537L;
    public const string TfliteSha256 = "191ac9529ae506ee0beefa6b2c945a172dab9d07d1e802a290a4e4038226658b";
    public const string Version = "mediapipe-selfie-segmenter-square-f16-v1/onnx-opset17";
    public const string InputName = "input_1";
    public const string OutputName = "activation_10";
    public const int Size = 256;
    /// <summary>
    /// Channels-last layout: batch 1, then Size by Size pixels with three channels in and one
    /// channel out.
    /// </summary>
    public static readonly int[] InputShape = [1, Size, Size, 3];
    public static readonly int[] OutputShape = [1, Size, Size, 1];

    /// <summary>
    /// Returns null on a match; otherwise it returns the reason for the first mismatch, checking
    /// names before shapes.
    /// </summary>
    public static string? MetadataRefusal(
        string inputName,
        IReadOnlyList<long> inputShape,
        string outputName,
        IReadOnlyList<long> outputShape)
    {
        // Every dimension must match exactly, except the first, which may also be zero or
        // negative, so a dynamic batch reported as [-1,256,256,3] still passes.
        bool Same(IReadOnlyList<long> a, int[] b) =>
            a.Count == b.Length && a.Select((v, i) => v == b[i] || (i == 0 && v <= 0)).All(x => x);
        if (inputName != InputName || outputName != OutputName)
            return "Modelinvoer of -uitvoer heeft een onverwachte naam";
        if (!Same(inputShape, InputShape))
            return "Modelinvoer heeft geen vorm 1x256x256x3";
        if (!Same(outputShape, OutputShape))
            return "Modeluitvoer heeft geen vorm 1x256x256x1";
        return null;
    }
}
