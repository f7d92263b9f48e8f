// SolsaVan UI: tema.
//
// Paleta CLARO/ESCURO automática pelo fundo da janela do NinjaTrader: no tema
// escuro, texto branco-acinzentado; no claro, texto escuro.

using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace NinjaTrader.NinjaScript.AddOns.SolsaVan
{
    /// <summary>
    /// Supplies one color palette in two variants, chosen by whether the NinjaTrader main-window
    /// background is dark. The string constants are resource keys. Apply stores a frozen brush
    /// under each key in the element's own dictionary, and controls read them through
    /// SetResourceReference, as the dialogs do for Text, Accent and Warning.
    /// </summary>
    internal static class Theme
    {
        public const string Text = "RkText";
        public const string TextMuted = "RkTextMuted";
        public const string Surface = "RkSurface";
        public const string Border = "RkBorder";
        public const string ControlBorder = "RkControlBorder";
        public const string Caution = "RkCaution";
        public const string Hover = "RkHover";
        public const string AltRow = "RkAltRow";
        public const string Positive = "RkPositive";
        public const string Negative = "RkNegative";
        public const string Warning = "RkWarning";
        public const string Neutral = "RkNeutral";
        public const string Accent = "RkAccent";
        public const string AccentText = "RkAccentText";

        // Define a paleta no dicionário de recursos do elemento, adaptada ao tema
        // CLARO OU ESCURO da janela do NinjaTrader. Retorna true se escuro.
        public static bool Apply(FrameworkElement root)
        {
            // If the background resource is missing or is not a Brush, the cast yields null and
            // the dark palette is chosen.
            bool dark = IsDark(root.TryFindResource("BackgroundMainWindow") as Brush);
            var r = root.Resources;

            r[Text] = Make(dark ? "#E8E8E8" : "#1E1E1E");       // texto padrão
            r[TextMuted] = Make(dark ? "#9C9C9C" : "#666666");   // cinza

            // Eight-digit values carry alpha first, so these overlays stay mostly transparent over
            // the background beneath.
            r[Surface] = Make(dark ? "#12FFFFFF" : "#0D000000"); // painéis (quase transparentes)
            r[Border] = Make(dark ? "#3C3C3C" : "#D2D2D2");      // bordas internas
            r[ControlBorder] = Make(dark ? "#8A8A8A" : "#8C8C8C"); // borda dos campos/combos
            r[Hover] = Make(dark ? "#22FFFFFF" : "#14000000");   // pintura ao passar
            r[AltRow] = Make(dark ? "#0AFFFFFF" : "#07000000");  // linha alternada

            r[Positive] = Make(dark ? "#2EBD59" : "#15803D");    // verde
            r[Negative] = Make(dark ? "#E5484D" : "#C62828");    // vermelho
            r[Warning] = Make(dark ? "#55F5A524" : "#66F5A524"); // âmbar translúcido
            r[Caution] = Make(dark ? "#F5C524" : "#D9A400");     // âmbar
            r[Neutral] = Make(dark ? "#6A6A6A" : "#A0A0A0");     // cinza neutro

            r[Accent] = Make("#2F80ED");                         // ação primária (azul) - Salvar
            r[AccentText] = Make(dark ? "#5AA0FF" : "#1C64C8");  // título em destaque

            return dark;
        }

        public static bool IsDark(Brush b)
        {
            Color? c = null;
            if (b is SolidColorBrush solid)
                c = solid.Color;
            // A gradient is reduced to the plain average of its stops' channels, ignoring offsets
            // and alpha. With one black and one white stop, each channel averages 127.5 and
            // truncates to 127, so the luminance of 0.498 counts as dark.
            if (b is GradientBrush gradient && gradient.GradientStops.Count > 0)
            {
                var stops = gradient.GradientStops;
                c = Color.FromRgb(
                    (byte)stops.Average(s => s.Color.R),
                    (byte)stops.Average(s => s.Color.G),
                    (byte)stops.Average(s => s.Color.B));
            }
            if (c == null) return true; // sem base: escuro por padrão
            Color v = c.Value;
            // Green is weighted most and blue least, so a gray of 128 gives about 0.502 and counts
            // as light.
            double luminance = (0.2126 * v.R + 0.7152 * v.G + 0.0722 * v.B) / 255.0;
            return luminance < 0.5;
        }

        private static Brush Make(string color)
        {
            // BrushConverter throws on a malformed string, and Freeze makes the brush immutable,
            // so one instance can be shared.
            Brush b = (Brush)new BrushConverter().ConvertFromString(color);
            b.Freeze();
            return b;
        }
    }
}
