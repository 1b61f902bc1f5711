/*
 * Maps ticker setting strings to drawing values. Colour strings gain a leading '#', and three
 * lookups turn a height setting into a control height, a font size and a text top offset. The
 * three lookups accept the same case-insensitive keys, so a new size has to be added to each of
 * them to keep them consistent.
 */
namespace LorveLin.Controls
{
    class ControlsHelper
    {
        /// <summary>
        /// Null and empty values come back unchanged; "FF0000" becomes "#FF0000", and "#FF0000" is
        /// left as it is.
        /// </summary>
        public static string CorrectColorFormat(string color)
        {
            if(!string.IsNullOrEmpty(color) && color[0] != '#')
            {
                color = "#" + color;
            }

            return color;
        }

        /// <summary>
        /// Height in pixels. Null gives 36, while an unrecognised value, and "none", give 64. For
        /// example, "128PX" is lowered to "128px" and gives 128.
        /// </summary>
        public static int GetHeightValue(string inParam)
        {
            int retValue = 36;

            if (inParam == null)
                return retValue;

            switch (inParam.ToLower())
            {
                case "none": retValue = 64; break;
                case "64px": retValue = 64; break;
                case "64": retValue = 64; break;
                case "36": retValue = 36; break;
                case "36px": retValue = 36; break;
                case "small": retValue = 36; break;                
                case "128px": retValue = 128; break;
                case "128": retValue = 128; break;
                default: retValue = 64; break;
            }

            return retValue;
    }
        
        /// <summary>
        /// Font size for the same keys: 11 for the 36-pixel settings and for null, 36 for the
        /// 64-pixel settings and unknown values, and 62 for 128.
        /// </summary>
        public static int GetFontSize(string inHeightParam)
        {
            int retValue = 11;

            if (inHeightParam == null)
                return retValue;

            switch (inHeightParam.ToLower())
            {
                case "none": retValue = 36; break;
                case "64px": retValue = 36; break;
                case "64": retValue = 36; break;
                case "36": retValue = 11; break;
                case "36px": retValue = 11; break;
                case "small": retValue = 11; break;                
                case "128px": retValue = 62; break;
                case "128": retValue = 62; break;
                default: retValue = 36; break;
            }

            return retValue;
        }

        /// <summary>
        /// Vertical text offset for the same keys. The clock passes its numeric Height as text, so
        /// 36, 64 and 128 map to 12, 14 and 33, and a NaN Height falls to the default of 14.
        /// </summary>
        public static int GetTopPos(string inHeightParam)
        {
            int retValue = 12;

            if (inHeightParam == null)
                return retValue;

            switch (inHeightParam.ToLower())
            {
                case "none": retValue = 14; break;
                case "64px": retValue = 14; break;
                case "64": retValue = 14; break;
                case "36": retValue = 12; break;
                case "36px": retValue = 12; break;
                case "small": retValue = 12; break;
                case "128px": retValue = 33; break;
                case "128": retValue = 33; break;
                default: retValue = 14; break;
            }

            return retValue;
        }
    }
}
