/*
 * Sorts Cash2 windows into kinds by class name and process checks, decides which of them may be
 * concealed, and reduces all classified windows to a status string. Classify runs first for each
 * window. Its kind feeds MayConceal, and the kinds with their visibility feed Summarize. The
 * summary then drives BoothMayYieldForeground and Label.
 */
namespace CydaTro.Core.Payments;

/// <summary>
/// Recognises Cash2 windows by their class names. TFormDisplay is the amount display and is
/// never concealed; TForm1 and the password and login dialogs may be concealed.
/// </summary>
public static class Ci2WindowIdentity
{
    public const string PinnedVersion = "2.8.4.8";
    public const string PinnedCi2ExeSha256 =
        "33915ad6f19ce4eb51d408c06febca3a2573acdfa889a2da9ced40f64adde5c6";
    public const long PinnedCi2ExeSize = 7358688;
    public const string PinnedCi2RemoteSha256 =
        "c28a3ed1cc0175baf33e2ab38473aa515e4b3b26485e5c52ccf2b33bc7770774";
    public const string OsdClass = "TFormDisplay";
    public const string MainClass = "TForm1";

    private static readonly HashSet<string> DialogClasses = new(StringComparer.Ordinal)
    {
        "TFormPasswordDlg", "TLoginDialog", "TPasswordDialog",
        "TComSetupFrm", "TComTrmSetForm", "TPathDialogForm",
        "TsCalcForm", "TsColorDialogForm", "TsPopupCalendar",
    };

    /// <summary>
    /// TForm1 plus some dialog classes; others such as TsCalcForm still classify as Dialog, but
    /// MayConceal returns false for them.
    /// </summary>
    private static readonly HashSet<string> ConcealableClasses = new(StringComparer.Ordinal)
    {
        MainClass, "TFormPasswordDlg", "TLoginDialog", "TPasswordDialog",
    };

    /// <summary>
    /// Every condition must hold; TFormDisplay never passes because it never classifies as Settings
    /// or Dialog and is absent from ConcealableClasses.
    /// </summary>
    public static bool MayConceal(string? className, Ci2WindowKind kind, bool binaryTrusted, bool sameInstance,
        bool visible, bool operatorUnlocked) =>
        visible
        && binaryTrusted
        && sameInstance
        && !operatorUnlocked
        && kind is Ci2WindowKind.Settings or Ci2WindowKind.Dialog
        && className != null
        && ConcealableClasses.Contains(className);

    /// <summary>
    /// Only PID and start time are compared, so a reused PID with a different start time counts as
    /// another instance.
    /// </summary>
    public static bool SameInstance(Ci2ProcessIdentity expected, int pid, DateTime startUtc) =>
        expected.Pid == pid && expected.StartUtc == startUtc;

    /// <summary>
    /// processValidated is true only when the window belongs to an already validated process.
    /// binaryTrusted is only meaningful with processValidated.
    /// </summary>
    public static Ci2WindowKind Classify(bool processValidated, bool binaryTrusted, string? className,
        bool ownerInSameProcessOrNone)
    {
        // An unvalidated process is Foreign before any class name is checked.
        if (!processValidated) return Ci2WindowKind.Foreign;
        if (string.IsNullOrEmpty(className)) return Ci2WindowKind.Unrecognized;
        if (className == MainClass) return Ci2WindowKind.Settings;
        if (DialogClasses.Contains(className)) return Ci2WindowKind.Dialog;
        if (className == OsdClass)
        {
            // A TFormDisplay window failing either check becomes Unrecognized, so it can never
            // yield osd_visible.
            return binaryTrusted && ownerInSameProcessOrNone ? Ci2WindowKind.Osd : Ci2WindowKind.Unrecognized;
        }
        if (className == "TApplication") return Ci2WindowKind.VclApplication;
        return Ci2WindowKind.Unrecognized;
    }

    public static string Summarize(bool running, IEnumerable<(Ci2WindowKind Kind, bool Visible)> windows)
    {
        if (!running) return "not_running";
        // Materialised once so both Any checks enumerate the input a single time.
        var list = windows.ToList();
        // A visible OSD outranks a hidden one; one hidden and one visible gives osd_visible.
        if (list.Any(w => w.Kind == Ci2WindowKind.Osd && w.Visible)) return "osd_visible";
        if (list.Any(w => w.Kind == Ci2WindowKind.Osd)) return "osd_hidden";
        // Also the result for an empty window list.
        return "osd_not_recognized";
    }

    /// <summary>
    /// osd_hidden, not_running or a closed acceptance all return false.
    /// </summary>
    public static bool BoothMayYieldForeground(bool acceptanceOpen, string summary) =>
        acceptanceOpen && summary == "osd_visible";

    /// <summary>
    /// Any unknown summary, including osd_not_recognized, falls to the last label.
    /// </summary>
    public static string Label(string summary) => summary switch
    {
        "osd_visible" => "Bedragvenster van Cash2 zichtbaar",
        "osd_hidden" => "Bedragvenster van Cash2 herkend (verborgen)",
        "not_running" => "Cash2 draait niet",
        _ => "OSD niet herkend",
    };
}
