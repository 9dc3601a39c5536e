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
    }
}
