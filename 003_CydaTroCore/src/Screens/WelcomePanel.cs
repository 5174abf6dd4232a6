namespace CydaTro.Core.Screens;

/// <summary>
/// One experience offered on the operator welcome screen.
/// </summary>
/// <param name="Id">Stable experience id.</param>
/// <param name="Label">Chooser card text.</param>
/// <param name="Icon">Chooser glyph.</param>
/// <param name="Hint">Small caption under the label.</param>
/// <param name="Startable">Whether this experience may be launched.</param>
public sealed record WelcomeExperience(
        string Id,
        string Label,
        string Icon,
        string Hint,
        bool Startable = true);

/// <summary>
/// Pure presentation values for the chooser: shape, colour and layout tokens applied as
/// a group.
/// </summary>
/// <param name="Headline">Operator headline above the choices.</param>
/// <param name="CardShape">Card shape name.</param>
/// <param name="CardStyle">Card style name.</param>
/// <param name="CardBg">Card surface fill colour.</param>
/// <param name="CardTextColor">Label text colour.</param>
/// <param name="BorderColor">Card border colour.</param>
/// <param name="Columns">Chooser column count.</param>
/// <param name="Gap">Card gap.</param>
/// <param name="IconSize">Icon glyph size.</param>
/// <param name="LabelSize">Label text size.</param>
/// <param name="HintSize">Hint text size.</param>
/// <param name="ShowIcon">Whether the icon glyph is drawn.</param>
/// <param name="ShowHint">Whether the hint text is drawn.</param>
/// <param name="Uppercase">Upper-case the labels and headline.</param>
/// <param name="Dim">Neighbour-card opacity.</param>
public sealed record WelcomeChooser(
        string Headline,
        string CardShape,
        string CardStyle,
        string CardBg,
        string CardTextColor,
        string BorderColor,
        int Columns,
        double Gap,
        double IconSize,
        double LabelSize,
        double HintSize,
        bool ShowIcon,
        bool ShowHint,
        bool Uppercase,
        double Dim);

/// <summary>Filmstrip decoration presentation.</summary>
/// <param name="Count">Frame count.</param>
/// <param name="Angle">Tilt in degrees.</param>
/// <param name="Opacity">Strip opacity.</param>
/// <param name="Grayscale">Desaturate the frames.</param>
public sealed record WelcomeFilmstrip(
        int Count,
        double Angle,
        double Opacity,
        bool Grayscale);

/// <summary>
/// Bottom payment status dock presentation.
/// </summary>
/// <param name="BackgroundColor">#RRGGBB background.</param>
/// <param name="TextColor">#RRGGBB text.</param>
/// <param name="BorderColor">#RRGGBB dividing line.</param>
public sealed record WelcomePaymentDock(
        string BackgroundColor,
        string TextColor,
        string BorderColor)
{
        /// <summary>The default: white background, ink text, hairline border (#DDE2EA).</summary>
        public static WelcomePaymentDock Default { get; } =
                new WelcomePaymentDock("#FFFFFF", "#172033", "#DDE2EA");

        /// <summary>
        /// The dock's share of the window height for a capture format's aspect.
        /// Unknown format → 0.20.
        /// </summary>
        public static double HeightFraction(string format)
        {
                // Keys match only by exact ordinal string equality, with no trimming or case
                // folding, so "9:16 " or "16:9" falls to the 0.20 default. A null format matches
                // no constant pattern and also returns 0.20 rather than throwing. The result is
                // always between 0.14 and 0.20 and never zero. Portrait formats get the thinnest
                // dock: on a 1920-pixel-tall window, "9:16" gives 1920 × 0.14 = 268.8 px, "4:3"
                // gives 345.6 px, and an unlisted format gives 384 px.
                return format switch
                {
                        "9:16" => 0.14,
                        "3:4" => 0.15,
                        "4:3" => 0.18,
                        _ => 0.2
                };
        }
}
