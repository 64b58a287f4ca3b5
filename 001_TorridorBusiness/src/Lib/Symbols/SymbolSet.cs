/*
 * Label field, symbol field and styles, turned into JSON by the SerializeFromObject extension.
 */
using Torridor.Common.Extensions;

namespace Torridor.Business.Lib.Symbols
{
    public class SymbolSet
    {
        public string labelField { get; set; }
        public string symbolField { get; set; }

        public SymbolStyle[] styles { get; set; }

        public string ToJson()
        {
            return this.SerializeFromObject();
        }
    }


}
