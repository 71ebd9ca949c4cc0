/*
 * Checks the helper's pure decision rules with fixed inputs: when clipboard content is forwarded,
 * how changed tiles merge into rectangles, the order of monitors, and BGRA to NV12 colour
 * conversion. No screen, clipboard or timer is used, and times are passed in as milliseconds.
 */
using System.Drawing;
using InterViewer.Auxiliar;
using Monitor = InterViewer.Auxiliar.Monitor;

public class ReglasAuxiliarTests
{
    [Fact]
    public void ElPortapapelesSeMandaEstableTrasUnInputYNoLoPropio()
    {
        var v = new VigiaPortapapeles();
        // The clipboard number present at start counts as already seen.
        v.Iniciar(1);
        Assert.False(v.DebeMandar(1, 0));                 // lo que ya había no cuenta
        v.InputDelTecnico(1000);
        Assert.False(v.DebeMandar(2, 1100));              // recién aparecido: aún no estable
        Assert.False(v.DebeMandar(2, 1500));
        // Value 2 first appeared at 1100; 400 ms later at 1500 it is not yet stable, and 600 ms
        // later at 1700 it is sent.
        Assert.True(v.DebeMandar(2, 1700));
        Assert.False(v.DebeMandar(2, 2500));              // ya mandado
        // RecienMandado reports the sent value at 4000 but no longer at 4800.
        Assert.True(v.RecienMandado(2, 4000));
        Assert.False(v.RecienMandado(2, 4800));

        Assert.False(v.DebeMandar(3, 7000));              // más de 5 s después del input
        Assert.False(v.DebeMandar(3, 7700));

        v.InputDelTecnico(8000);
        v.EscritoPorLaSesion(4);                           // lo escribió la propia sesión
        Assert.False(v.DebeMandar(4, 8100));
        Assert.False(v.DebeMandar(4, 9000));
        Assert.False(v.DebeMandar(0, 9000));              // 0: no legible
    }

    [Fact]
    public void LasRegionesCambiadasSeUnenPorFilas()
    {
        var cambiados = new HashSet<(int, int)> { (0, 0), (128, 0), (384, 0), (256, 128) };
        // Tiles are 128 px square, and the callback says whether the tile at a given origin
        // changed.
        var r = Captura.RegionesCambiadas(400, 200, 128, (x, y, w, h) => cambiados.Contains((x, y)));
        // Neighbouring changed tiles in a row merge, so (0,0) and (128,0) become one region 256
        // wide. Edge tiles are clipped to the 400x200 area, which gives the width 16 and the
        // height 72.
        Assert.Equal([(0, 0, 256, 128), (384, 0, 16, 128), (256, 128, 128, 72)], r);
    }

    [Fact]
    public void ElMonitorPrincipalVaPrimeroYLuegoDeIzquierdaADerecha()
    {
        var areas = new List<Rectangle> { new(1920, 0, 1280, 1024), new(0, 0, 1920, 1080), new(-1280, 200, 1280, 1024), new(-1280, -824, 1280, 1024) };
        // Monitor.Orden puts the rectangle at origin (0,0) first, then sorts by x, and breaks
        // equal x by y, so -824 comes before 200.
        areas.Sort(Monitor.Orden);
        Assert.Equal([new(0, 0, 1920, 1080), new(-1280, -824, 1280, 1024), new(-1280, 200, 1280, 1024), new(1920, 0, 1280, 1024)], areas);
    }

    [Fact]
    public void BgraANv12ConColoresConocidos()
    {
        // 2x2 rojo arriba a la izquierda, 2x2 blanco a la derecha; abajo negro y gris.
        const int ancho = 4, alto = 4, stride = 16;
        var bgra = new byte[stride * alto];
        void Pintar(int x0, int y0, byte b, byte g, byte r)
        {
            for (var y = y0; y < y0 + 2; y++)
                for (var x = x0; x < x0 + 2; x++) { var i = y * stride + x * 4; bgra[i] = b; bgra[i + 1] = g; bgra[i + 2] = r; bgra[i + 3] = 255; }
        }
        Pintar(0, 0, 0, 0, 255); Pintar(2, 0, 255, 255, 255); Pintar(0, 2, 0, 0, 0); Pintar(2, 2, 128, 128, 128);
        var nv12 = new byte[ancho * alto * 3 / 2];
        Yuv.BgraANv12(bgra, stride, ancho, alto, nv12);
        // Sampled luma values: red top-left is 63, white at x=3 is 235, black at row 2 is 16, and
        // grey at the last pixel is 126.
        Assert.Equal((63, 235, 16, 126), (nv12[0], nv12[3], nv12[8], nv12[15]));
        // The 16 luma bytes are followed by one interleaved U,V pair per 2x2 block: red gives
        // 102,240, and white, black and grey give the neutral 128,128.
        Assert.Equal([102, 240, 128, 128, 128, 128, 128, 128], nv12[16..]);
    }
}
