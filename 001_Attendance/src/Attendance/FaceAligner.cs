/*
 * Turns five detected landmarks into a 112x112 face crop and then into a model input.
 * EstimateAffine fits a similarity transform from the landmarks onto ReferencePoints, WarpImage
 * inverts that six-value matrix to sample an interleaved BGR source into the crop, and
 * ToPlanarRgbFloat reorders the crop into channel-planar RGB floats. The calls are meant to run in
 * that order, each feeding the next; nothing is shared between them but the constants.
 */
namespace Attendance;

/// <summary>
/// Similarity alignment of a detected face to the 112x112 arcface crop: solve the 2D rotation+
/// uniform-scale+translation mapping the detected 5 landmarks onto the canonical template, then
/// inverse-warp the source bitmap (bilinear).
/// </summary>
public static class FaceAligner
{
    public const int AlignedSize = 112;

    /// <summary>
    /// Five interleaved (x, y) pairs in aligned-crop pixels, paired by index with the detector's
    /// landmark order.
    /// </summary>
    public static readonly double[] ReferencePoints =
        [38.2946, 51.6963, 73.5318, 51.5014, 56.0252, 71.7366, 41.5493, 92.3655, 70.7299, 92.2041];

    /// <summary>
    /// Least-squares fit from centred point sets: needs at least ten values in landmarks, and
    /// returns a row-major 2x3 matrix with dst = a*x - b*y + tx.
    /// </summary>
    public static double[] EstimateAffine(IReadOnlyList<double> landmarks)
    {
        double srcX = 0, srcY = 0, dstX = 0, dstY = 0;
        for (int i = 0; i < 5; i++)
        {
            srcX += landmarks[i * 2];
            srcY += landmarks[i * 2 + 1];
            dstX += ReferencePoints[i * 2];
            dstY += ReferencePoints[i * 2 + 1];
        }
        srcX /= 5; srcY /= 5; dstX /= 5; dstY /= 5;

        double sxx = 0, sxy = 0, syx = 0, syy = 0, norm = 0;
        for (int i = 0; i < 5; i++)
        {
            double dx = landmarks[i * 2] - srcX, dy = landmarks[i * 2 + 1] - srcY;
            double rx = ReferencePoints[i * 2] - dstX, ry = ReferencePoints[i * 2 + 1] - dstY;
            sxx += rx * dx;
            sxy += rx * dy;
            syx += ry * dx;
            syy += ry * dy;
            norm += dx * dx + dy * dy;
        }
        // a and b are scale times cosine and sine of the rotation; if landmarks equal
        // ReferencePoints, the cross sums give a = 1, b = 0 and zero translation, the identity.
        double a = (sxx + syy) / norm;
        double b = (syx - sxy) / norm;
        // Translation puts the landmark centroid exactly on the template centroid.
        return [a, -b, dstX - (a * srcX - b * srcY), b, a, dstY - (b * srcX + a * srcY)];
    }

/// <summary>
/// Inverse warping: each output pixel is mapped back into the source, which must be w*h*3 bytes of
/// row-major interleaved BGR.
/// </summary>
public static byte[] WarpImage(ReadOnlySpan<byte> bgr, int w, int h, IReadOnlyList<double> m)
    {
        // Invert the 2x2 linear part and the translation of m so crop coordinates map to source
        // coordinates.
        double denom = m[0] * m[4] - m[1] * m[3];
        double ia = m[4] / denom, ib = -m[1] / denom, ic = -m[3] / denom, id = m[0] / denom;
        double itx = -(ia * m[2] + ib * m[5]), ity = -(ic * m[2] + id * m[5]);
        var outp = new byte[AlignedSize * AlignedSize * 3];
        for (int y = 0; y < AlignedSize; y++)
            for (int x = 0; x < AlignedSize; x++)
            {
                double sx = ia * x + ib * y + itx, sy = ic * x + id * y + ity;
                int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
                double fx = sx - x0, fy = sy - y0;
                // Neighbours outside the source count as 0, so areas beyond the frame come out
                // black.
                bool i00 = InB(x0, y0, w, h), i10 = InB(x0 + 1, y0, w, h), i01 = InB(x0, y0 + 1, w, h), i11 = InB(x0 + 1, y0 + 1, w, h);
                for (int c = 0; c < 3; c++)
                {
                    int g00 = i00 ? bgr[(y0 * w + x0) * 3 + c] : 0;
                    int g10 = i10 ? bgr[(y0 * w + x0 + 1) * 3 + c] : 0;
                    int g01 = i01 ? bgr[((y0 + 1) * w + x0) * 3 + c] : 0;
                    int g11 = i11 ? bgr[((y0 + 1) * w + x0 + 1) * 3 + c] : 0;
                    // Bilinear blend; sx = 10.25 gives fx = 0.25, taking 75% from column 10 and
                    // 25% from column 11.
                    double v = g00 * (1 - fx) * (1 - fy) + g10 * fx * (1 - fy) + g01 * (1 - fx) * fy + g11 * fx * fy;
                    outp[(y * AlignedSize + x) * 3 + c] = (byte)Math.Clamp(Math.Round(v), 0, 255);
                }
            }
        return outp;
    }

    private static bool InB(int x, int y, int w, int h) => x >= 0 && y >= 0 && x < w && y < h;

    /// <summary>
    /// Channel c reads byte 2 - c, so plane 0 is R from BGR; values stay 0-255 with no
    /// normalisation.
    /// </summary>
    public static float[] ToPlanarRgbFloat(ReadOnlySpan<byte> aligned)
    {
        var t = new float[3 * 112 * 112];
        int px = 112 * 112;
        for (int i = 0; i < px; i++)
            for (int c = 0; c < 3; c++)
                t[c * px + i] = aligned[i * 3 + (2 - c)];
        return t;
    }
}
