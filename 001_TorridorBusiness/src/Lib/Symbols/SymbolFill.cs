/*
 * Fill colour string and FillStyle for a SymbolStyle.
 */
namespace Torridor.Business.Lib.Symbols
{
    public class SymbolFill
    {
        public string color { get; set; }
        public FillStyle style { get; set; }
    }
}
