/*
 * Maps the settings' named color choices to fixed RGB colors and converts Colors to and from
 * "#rrggbb" hex strings, using Monocle's Calc.HexToByte to parse each digit.
 */
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AvaliSkin
{
    public static class ColorUtil
    {

        /// <summary>
        /// Each enum member has its own fixed RGB triple, and any value without a case falls back
        /// to the same color as Turquoise.
        /// </summary>
        public static Color SettingToColor(AvaliSkinSettings.ColorChoice col)
        {
            switch (col)
            {
                case AvaliSkinSettings.ColorChoice.Beige: return new Color(162, 136, 092);
                case AvaliSkinSettings.ColorChoice.Black: return new Color(000, 000, 000);
                case AvaliSkinSettings.ColorChoice.BlueDark: return new Color(022, 042, 162);
                case AvaliSkinSettings.ColorChoice.BlueLight: return new Color(050, 151, 223);
                case AvaliSkinSettings.ColorChoice.Brown: return new Color(098, 075, 033);
                case AvaliSkinSettings.ColorChoice.Cyan: return new Color(026, 225, 225);
                case AvaliSkinSettings.ColorChoice.GreenDark: return new Color(041, 132, 049);
                case AvaliSkinSettings.ColorChoice.GreenLight: return new Color(059, 219, 047);
                case AvaliSkinSettings.ColorChoice.GreyDark: return new Color(078, 078, 078);
                case AvaliSkinSettings.ColorChoice.GreyLight: return new Color(168, 168, 168);
                case AvaliSkinSettings.ColorChoice.Magenta: return new Color(228, 014, 155);
                case AvaliSkinSettings.ColorChoice.Orange: return new Color(237, 147, 032);
                case AvaliSkinSettings.ColorChoice.Pink: return new Color(233, 106, 252);
                case AvaliSkinSettings.ColorChoice.Purple: return new Color(190, 023, 214);
                case AvaliSkinSettings.ColorChoice.Red: return new Color(238, 017, 034);
                case AvaliSkinSettings.ColorChoice.Turquoise: return new Color(026, 213, 137);
                case AvaliSkinSettings.ColorChoice.White: return new Color(255, 255, 255);
                case AvaliSkinSettings.ColorChoice.Yellow: return new Color(244, 226, 015);

                default: return new Color(026, 213, 137);
            }
        }

        /// <summary>
        /// Writes each channel as two lowercase hex digits, so Color(255, 128, 0) gives "#ff8000";
        /// ToHexA adds alpha as a fourth pair.
        /// </summary>
        public static string ToHex(this Color color) => $"#{color.R:x2}{color.G:x2}{color.B:x2}";
        public static string ToHexA(this Color color) => $"#{color.R:x2}{color.G:x2}{color.B:x2}{color.A:x2}";
        public static Color HexToColor(this string hex)
        {
            // Only leading spaces and '#' characters are removed, so " #ff8000" and "ff8000" parse
            // the same.
            hex = hex.TrimStart(' ', '#');

            if (hex.Length < 6)
                throw new System.IndexOutOfRangeException("Hex colors must contain at least 6 characters.");

            // Each channel is built from two hex digits as high*16 + low and then scaled into
            // 0..1, so for "ff8000" r = 255/255 = 1, g = 128/255 ≈ 0.502 and b = 0.
            float r = (((Calc.HexToByte(hex[0]) * 16) + Calc.HexToByte(hex[1])) / 255f);
            float g = (((Calc.HexToByte(hex[2]) * 16) + Calc.HexToByte(hex[3])) / 255f);
            float b = (((Calc.HexToByte(hex[4]) * 16) + Calc.HexToByte(hex[5])) / 255f);
            // Alpha is read only when at least eight digits remain, so a seventh digit on its own
            // is ignored.
            if (hex.Length > 7)
            {
                float a = (((Calc.HexToByte(hex[6]) * 16) + Calc.HexToByte(hex[7])) / 255f);
                // Multiplying the opaque color by a scales all four channels, which gives a
                // premultiplied color whose alpha is a.
                return new Color(r, g, b) * a;
            }
            return new Color(r, g, b);
        }


    }
}
