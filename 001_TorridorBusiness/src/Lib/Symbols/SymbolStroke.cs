/*
 * Stroke colour string and integer width for a SymbolStyle.
 */
namespace Torridor.Business.Lib.Symbols
{
    public class SymbolStroke
    {
        public string color { get; set; }
        public int width { get; set; }
    }
}
