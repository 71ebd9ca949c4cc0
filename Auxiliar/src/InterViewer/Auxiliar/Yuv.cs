using System.Threading.Tasks;

namespace InterViewer.Auxiliar;

/// <summary>
/// Conversión BT.709 limited-range BGRA (con los píxeles contiguos, stride dado) → NV12
/// (formato nativo de H.264 en Media Foundation). Una sola pasada.
/// </summary>
internal static class Yuv
{
    public static void BgraANv12(byte[] bgra, int stride, int ancho, int alto, byte[] nv12)
    {
        int inicioCroma = ancho * alto;
        // Por bloques de 2 filas: cada uno es independiente (escribe sus filas Y y su fila de croma).
        Parallel.For(0, alto / 2, fila2 =>
        {
            // Y
            int y0 = fila2 * 2;
            for (int y = y0; y < y0 + 2; y++)
            {
                int f = y * stride, s = y * ancho;
                for (int x = 0; x < ancho; x++, f += 4, s++)
                {
                    int b = bgra[f], g = bgra[f + 1], r = bgra[f + 2];
                    // Coeficientes BT.709 escalados ×256.
                    nv12[s] = (byte)((((47 * r) + (157 * g) + (16 * b) + 128) >> 8) + 16);
                }
            }

            // Cromas, submuestreadas 2x2 (suma de los 4 píxeles del bloque).
            int f0 = y0 * stride;
            int f1 = f0 + stride;
            int c = inicioCroma + (fila2 * ancho);
            for (int x = 0; x < ancho; x += 2, f0 += 8, f1 += 8, c += 2)
            {
                int b0 = bgra[f0], b1 = bgra[f0 + 4], b2 = bgra[f1], b3 = bgra[f1 + 4];
                int g0 = bgra[f0 + 1], g1 = bgra[f0 + 5], g2 = bgra[f1 + 1], g3 = bgra[f1 + 5];
                int r0 = bgra[f0 + 2], r1 = bgra[f0 + 6], r2 = bgra[f1 + 2], r3 = bgra[f1 + 6];
                int r = r0 + r1 + r2 + r3, g = g0 + g1 + g2 + g3, b = b0 + b1 + b2 + b3;
                // ×4 para agrupar en /1024 (mismos coeficientes, sin perder precisión).
                nv12[c] = (byte)((((-26 * r) - (86 * g) + (112 * b) + 512) >> 10) + 128);
                nv12[c + 1] = (byte)((((112 * r) - (102 * g) - (10 * b) + 512) >> 10) + 128);
            }
        });
    }
}
