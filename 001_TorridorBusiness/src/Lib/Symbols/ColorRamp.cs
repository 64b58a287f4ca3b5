/*
 * Builds style-set JSON strings by filling numbered placeholders in fixed templates with
 * Substitute, and supplies a nine-colour default palette. Arguments fill {0}, {1} and so on in
 * order. The one-colour overloads derive an opaque stroke and a semi-transparent fill by appending
 * alpha hex pairs, while the two-colour overloads use the colours as given.
 */
using Torridor.Common.Extensions;

namespace Torridor.Business.Lib.Symbols
{
    internal class ColorRamp
    {
        /// <summary>
        /// {0} is the stroke colour, {1} the fill, {2} the caption, {3} the key written unquoted,
        /// and {4} the showLabels value.
        /// </summary>
        private const string DefaultStyle = "{\"showLabels\":{4},\"caption\":\"{2}\",\"key\":{3},\"stroke\":{\"color\":\"{0}\",\"width\":2},\"fill\":{\"color\":\"{1}\"}}";
        /// <summary>
        /// {0} is the featureKey and goes in raw, so it must arrive already quoted or as null; {1}
        /// is the comma-joined styles.
        /// </summary>
        private const string EmptyStyleSet = "{\"featureKey\":{0},\"styles\":[{1}]}";
        private const string DefaultStyleSet = "{\"featureKey\":null,\"styles\":[{\"showLabels\":true,\"name\":\"default\",\"stroke\":{\"color\":\"{0}\",\"width\":2},\"fill\":{\"color\":\"{1}\"}}]}";

        /// <summary>
        /// Alpha pairs for a six-digit hex colour: FF is opaque, and 55 is 85 of 255, about one
        /// third opaque.
        /// </summary>
        private const string SolidAA = "FF";
        private const string SemiTransparentAA = "55";

        /// <summary>
        /// A new array is built on every get, so changing the returned array does not affect later
        /// reads.
        /// </summary>
        public static string[] DefaultRamp
        {
            get
            {
                return new string[]
                {
                //Brown (PMS 1795)
               "#994634",
                //Yellow (PMS 116)
                "#F5D901",
                //Lime Green (PMS 375)
                "#8ECB2F",
                //Sea Foam(PMS 3135)
                "#5AB3D0",
                //Pink (PMS 1895)
                "#CB3270",
                //Grey (PMS Cool Gray 7)
                "#999999",
                //Orange (PMS 1655)
                "#E4763F",
                //Green (PMS 7473)
                "#03A878",
                //Blue (PMS 2925)
                "#0176BC"
                };
            }
        }

        /// <summary>
        /// Only adds a missing '#'; the rest is not checked, so "ff0000" becomes "#ff0000".
        /// </summary>
        public static void CheckHexColorFormat(ref string Color)
        {
            if(!Color.StartsWith("#"))
            {
                Color = "#" + Color;
            }
        }

        public static string CreateSimpleStyleSet(string strokeRgbaColor, string fillRgbaColor)
        {
            ColorRamp.CheckHexColorFormat(ref strokeRgbaColor);
            ColorRamp.CheckHexColorFormat(ref fillRgbaColor);
            return DefaultStyleSet.Substitute(strokeRgbaColor, fillRgbaColor);
        }

        /// <summary>
        /// A string key is wrapped in quotes, null becomes the JSON literal null, and any other
        /// object is inserted unquoted, so 5 gives featureKey 5.
        /// </summary>
        public static string CreateStyleSet(object keyField, params string[] styles)
        {
            if(keyField is string)
            {
                return EmptyStyleSet.Substitute($"\"{keyField}\"", string.Join(",", styles));
            }
            else if(keyField == null)
            {
                return EmptyStyleSet.Substitute($"null", string.Join(",", styles));
            }
            else
            {
                return EmptyStyleSet.Substitute(keyField, string.Join(",", styles));
            }
        }

        public static string CreateSimpleStyleSet(string basicHexRgbColor)
        {
            string style = CreateStyle(basicHexRgbColor);
            return EmptyStyleSet.Substitute($"null", style);
        }

        public static string CreateStyle(string strokeRgbaColor, string fillRgbaColor)
        {
            ColorRamp.CheckHexColorFormat(ref strokeRgbaColor);
            ColorRamp.CheckHexColorFormat(ref fillRgbaColor);
            return DefaultStyle.Substitute(strokeRgbaColor, fillRgbaColor, "default", null, true);
        }

        public static string CreateStyle(string basicHexRgbColor)
        {
            // "336699" becomes stroke "#336699FF" and fill "#33669955".
            ColorRamp.CheckHexColorFormat(ref basicHexRgbColor);
            // The caption, key and showLabels placeholders are filled the same way as in the
            // two-colour overload.
            return DefaultStyle.Substitute($"{basicHexRgbColor}{SolidAA}", $"{basicHexRgbColor}{SemiTransparentAA}", "default", null, true);
        }
    }
}
