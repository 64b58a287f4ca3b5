/*
 * One style entry: caption, key, label and visibility flags, a default marker, stroke and fill.
 */
namespace Torridor.Business.Lib.Symbols
{
    public class SymbolStyle
    {
        public string caption { get; set; }
        public string key { get; set; }
        public bool showLabels { get; set; }
        public bool visible { get; set; }
        public bool isDefault { get; set; }

        public SymbolStroke stroke { get; set; }
        public SymbolFill fill { get; set; }
    }
}
