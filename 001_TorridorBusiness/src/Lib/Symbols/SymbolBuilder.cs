/*
 * Builds SymbolSet objects directly rather than as JSON text. A common style is visible, shows
 * labels and has a solid fill and a stroke of width 1. The simple set wraps one such style and
 * derives its colours from a single hex colour, using the same alpha scheme as the string-based
 * style sets.
 */
namespace Torridor.Business.Lib.Symbols
{
    public class SymbolBuilder
    {
        private const string SolidAA = "FF";
        private const string SemiTransparentAA = "55";

        public static SymbolStyle CreateCommonSymbolStyle(string caption, string key, string fillColor, string strokeColor)
        {
            SymbolStyle symbolStyle = new SymbolStyle
            {
                caption = caption,
                key = key,
                visible = true,
                showLabels = true,
                fill = new SymbolFill()
                {
                    color = fillColor,
                    style = FillStyle.solid
                },
                stroke = new SymbolStroke()
                {
                    color = strokeColor,
                    width = 1
                }
            };

            return symbolStyle;
        }

        /// <summary>
        /// "#336699" gives fill "#33669955" and stroke "#336699FF". The only style has caption
        /// "default" and a null key, and symbolField stays null.
        /// </summary>
        public static SymbolSet CreateSimpleSymbolSet(string basicHexRgbColor, string LabelField)
        {
            ColorRamp.CheckHexColorFormat(ref basicHexRgbColor);

            SymbolSet symbolSet = new SymbolSet();

            symbolSet.symbolField = null;
            symbolSet.labelField = LabelField;
            symbolSet.styles = new SymbolStyle[] { SymbolBuilder.CreateCommonSymbolStyle("default", null, $"{basicHexRgbColor}{SemiTransparentAA}", $"{basicHexRgbColor}{SolidAA}") };
            return symbolSet;
        }
    }
}
