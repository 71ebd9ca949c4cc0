/*
 * Provides screen frames through GDI. At construction, user32 monitor enumeration builds a sorted
 * list, and the monitor at origin (0,0) is selected, or index 0 if none is. Each Capturar copies
 * the selected monitor's rectangle into a reused 32-bit bitmap, locks it and returns its pixels as
 * a new byte array. Seleccionar drops the bitmap so the next capture builds one of the right size.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace InterViewer.Auxiliar;

/// <summary>
/// Captura por GDI (CopyFromScreen) del monitor elegido; el bitmap se reutiliza entre capturas
/// del mismo tamaño.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class FuenteGdi : IFuente
{
    private readonly List<Monitor> _monitores;
    private int _indice;
    private Bitmap? _bmp;

    public FuenteGdi()
    {
        _monitores = Listar();
        // FindIndex gives -1 when no monitor is principal; Math.Max turns that into 0.
        _indice = Math.Max(0, _monitores.FindIndex(m => m.Principal));
    }

    public IReadOnlyList<Monitor> Monitores => _monitores;

    /// <summary>
    /// The index is not checked here; an out-of-range value throws at the next Capturar.
    /// </summary>
    public void Seleccionar(int indice) { _indice = indice; _bmp?.Dispose(); _bmp = null; }

    public bool Capturar(out byte[] bgra, out int ancho, out int alto, out int stride, int esperaMs)
    {
        var area = _monitores[_indice].Area;
        if (_bmp is null || _bmp.Width != area.Width || _bmp.Height != area.Height)
        {
            _bmp?.Dispose();
            _bmp = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
        }
        using (var g = Graphics.FromImage(_bmp))
            g.CopyFromScreen(area.X, area.Y, 0, 0, _bmp.Size, CopyPixelOperation.SourceCopy);

        // Format32bppArgb is laid out in memory as B, G, R, A bytes, matching the BGRA contract.
        var datos = _bmp.LockBits(new Rectangle(0, 0, _bmp.Width, _bmp.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            ancho = _bmp.Width; alto = _bmp.Height; stride = datos.Stride;
            bgra = new byte[stride * alto];
            // The whole locked block is copied, stride × height bytes, padding included.
            Marshal.Copy(datos.Scan0, bgra, 0, bgra.Length);
            return true;
        }
        finally { _bmp.UnlockBits(datos); }
    }

    public void Dispose() => _bmp?.Dispose();

    // ---- enumeración de monitores (user32) ----

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int left, top, right, bottom; }
    private delegate bool EnumMonitorsDelegate(nint h, nint hdc, ref RECT rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, EnumMonitorsDelegate cb, nint data);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int i);

    private static List<Monitor> Listar()
    {
        var lista = new List<Monitor>();
        // Each callback adds one monitor rectangle with placeholder index and flag and returns
        // true to continue enumerating.
        EnumDisplayMonitors(0, 0, (_, _, ref r, _) =>
        {
            lista.Add(new Monitor(0, new Rectangle(r.left, r.top,
                r.right - r.left, r.bottom - r.top), false));
            return true;
        }, 0);
        // Without any monitor, the virtual-screen metrics (76 to 79) are used as one monitor
        // covering the whole desktop.
        if (lista.Count == 0)
            lista.Add(new Monitor(0, new Rectangle(GetSystemMetrics(76), GetSystemMetrics(77),
                GetSystemMetrics(78), GetSystemMetrics(79)), false));
        lista.Sort((x, y) => Monitor.Orden(x.Area, y.Area));
        // Renumbering after the sort gives the same index order and principal rule as FuenteDxgi.
        for (var i = 0; i < lista.Count; i++)
            lista[i] = new Monitor(i, lista[i].Area, lista[i].Area.X == 0 && lista[i].Area.Y == 0);
        return lista;
    }
}
