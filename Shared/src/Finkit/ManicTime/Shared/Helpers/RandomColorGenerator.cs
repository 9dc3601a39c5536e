using System;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class RandomColorGenerator
    {
        /// <summary>
        /// An opaque ARGB colour picked by the seed: the same seed always gives the same colour.
        /// The hue is spread over the whole circle; saturation and brightness stay in a middle
        /// range so the colour reads well behind text.
        /// </summary>
        public static int GetRandomColor(string seed)
        {
            // FNV-1a, because string hash codes change from process to process.
            var hash = 2166136261;
            foreach (var c in seed)
                hash = (hash ^ c) * 16777619;
            var random = new Random((int)hash);
            return FromHsv(random.NextDouble() * 360, 0.45 + random.NextDouble() * 0.35, 0.7 + random.NextDouble() * 0.25);
        }

        private static int FromHsv(double hue, double saturation, double value)
        {
            var chroma = value * saturation;
            var x = chroma * (1 - Math.Abs(hue / 60 % 2 - 1));
            var m = value - chroma;
            double r, g, b;
            if (hue < 60) { r = chroma; g = x; b = 0; }
            else if (hue < 120) { r = x; g = chroma; b = 0; }
            else if (hue < 180) { r = 0; g = chroma; b = x; }
            else if (hue < 240) { r = 0; g = x; b = chroma; }
            else if (hue < 300) { r = x; g = 0; b = chroma; }
            else { r = chroma; g = 0; b = x; }
            return unchecked((int)0xFF000000) | ToByte(r + m) << 16 | ToByte(g + m) << 8 | ToByte(b + m);
        }

        private static int ToByte(double part)
        {
            return (int)Math.Round(part * 255);
        }
    }
}
