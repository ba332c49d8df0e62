namespace Tordavan.Core.Vision
{
    /// <summary>
    /// Misst mechanisch, wieviel eines Auges noch sichtbar ist.
    /// </summary>
    /// <remarks>
    /// Gerechnet wird auf der Helligkeit: der Median im Ausschnitt um jedes Auge
    /// wird mit dem Median des ganzen Gesichtsrahmens verglichen.
    /// </remarks>
    public static class EyeCover
    {
        /// <summary>
        /// Verhaeltnis, unterhalb dessen ein Auge als bedeckt gilt.
        /// </summary>
        public const float CoveredBelow = 0.2f;

        /// <summary>
        /// Halbe Kantenlaenge des Augenausschnitts je Gesichtsbreite.
        /// </summary>
        private const float EyeRadiusOfFaceWidth = 0.11f;

        /// <summary>
        /// Helligkeit des dunkleren Auges im Verhaeltnis zur Gesichtshelligkeit.
        /// Null, wenn ein Augenpunkt fehlt, der Puffer zu klein ist oder sich kein
        /// Wert bilden laesst.
        /// </summary>
        public static float? Measure(int width, int height, byte[] bgra,
            float faceX, float faceY, float faceW, float faceH,
            (float X, float Y)? leftEye, (float X, float Y)? rightEye)
        {
            // Each pixel takes four bytes in B, G, R, A order, so a shorter buffer would let the
            // sampling loops read past its end.
            if (bgra.Length < width * height * 4) return null;
            if (leftEye is not { } l || rightEye is not { } r) return null;
            if (faceW <= 0f || faceH <= 0f) return null;

            // Die Basis: Median der Helligkeit im Gesichtsrahmen
            int? basis = Median(width, height, bgra,
                (int)faceX, (int)faceY, (int)(faceX + faceW), (int)(faceY + faceH), stride: 2);
            // A basis of 0 or 1 is rejected so the ratio is not divided by zero or blown up by a
            // nearly black face.
            if (basis is not > 1) return null;

            // The eye box is square with a half side of 11% of the face width, but never below 2
            // pixels; a 100-pixel-wide face gives a half side of 11.
            int eyeRadius = Math.Max(2, (int)(faceW * EyeRadiusOfFaceWidth));
            int? leftMedian = Median(width, height, bgra,
                (int)l.X - eyeRadius, (int)l.Y - eyeRadius, (int)l.X + eyeRadius, (int)l.Y + eyeRadius, stride: 1);
            int? rightMedian = Median(width, height, bgra,
                (int)r.X - eyeRadius, (int)r.Y - eyeRadius, (int)r.X + eyeRadius, (int)r.Y + eyeRadius, stride: 1);
            // Either eye box lying fully outside the image gives no result, instead of a ratio
            // from one eye only.
            if (leftMedian is not int left || rightMedian is not int right) return null;

            // das dunklere Auge zaehlt
            return (float)Math.Min(left, right) / basis.Value;
        }

        /// <summary>
        /// Der Median der Helligkeit im Ausschnitt. Abgetastet wird im Raster von
        /// <paramref name="stride"/>; null, wenn der Ausschnitt ausserhalb des Bildes liegt.
        /// </summary>
        private static int? Median(int width, int height, byte[] bgra,
            int x0, int y0, int x1, int y1, int stride)
        {
            // The box is clamped to the image first, so boxes that run over an edge are cut to the
            // part inside.
            x0 = Math.Max(0, x0);
            y0 = Math.Max(0, y0);
            x1 = Math.Min(width, x1);
            y1 = Math.Min(height, y1);
            if (x1 <= x0 || y1 <= y0) return null;

            Span<int> hist = stackalloc int[256];
            hist.Clear();
            int n = 0;
            // The stride thins the sampling; with stride 2 only every second row and column is
            // read, a quarter of the pixels.
            for (int y = y0; y < y1; y += stride)
            {
                int row = y * width * 4;
                for (int x = x0; x < x1; x += stride)
                {
                    int i = row + x * 4;
                    // Luma aus B, G, R mit den Gewichten 29/150/77 (Summe 256)
                    int luma = (29 * bgra[i] + 150 * bgra[i + 1] + 77 * bgra[i + 2]) >> 8;
                    // The weights sum to 256 and the shift divides by 256, so luma stays within 0
                    // to 255; the clamp only guards the index.
                    hist[Math.Clamp(luma, 0, 255)]++;
                    n++;
                }
            }
            if (n == 0) return null;

            // The first value whose running count exceeds half of n is the median; with n = 10
            // that is the sixth sample in ascending order.
            int half = n / 2;
            int acc = 0;
            for (int v = 0; v < 256; v++)
            {
                acc += hist[v];
                if (acc > half) return v;
            }
            // Only reached if the histogram sums to less than n, which the counting above never
            // lets happen.
            return 255;
        }
    }
}
