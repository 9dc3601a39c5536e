namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>
        /// An ARGB color as "#RRGGBB"; the alpha part is dropped.
        /// </summary>
        public static string ToRgbString(this int color)
        {
            return "#" + (color & 0xFFFFFF).ToString("X6");
        }

        /// <summary>
        /// An opaque ARGB color from its red, green and blue parts (0-255 each).
        /// </summary>
        public static int RgbValuesToColor(int red, int green, int blue)
        {
            return unchecked((int)0xFF000000) | (red << 16) | (green << 8) | blue;
        }
    }
}
