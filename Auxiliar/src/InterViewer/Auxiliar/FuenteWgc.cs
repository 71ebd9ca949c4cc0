using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace InterViewer.Auxiliar;

/// <summary>
/// Captura por Windows.Graphics.Capture (modo compatible): un GraphicsCaptureItem del monitor, un pool
/// de frames libre de hilos y su sesión; el frame se copia a una textura staging y se lee BGRA.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
internal sealed class FuenteWgc : IFuente
{
    private readonly IReadOnlyList<Monitor> _monitores;
    private readonly Action<string> _log;
    private readonly AutoResetEvent _llego = new(false);

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _ctx;
    private IDirect3DDevice? _dispositivo;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _sesion;
    private ID3D11Texture2D? _staging;
    private int _ancho;
    private int _alto;
    private byte[]? _ultimo;

    public FuenteWgc(Action<string>? log = null)
    {
        _log = log ?? (_ => { });
        if (!GraphicsCaptureSession.IsSupported())
            throw new PlatformNotSupportedException("Windows.Graphics.Capture no está disponible.");
        // Los monitores en el orden y con la regla del principal de las otras fuentes.
        using (var gdi = new FuenteGdi()) _monitores = gdi.Monitores;
        Seleccionar(0);
    }

    public IReadOnlyList<Monitor> Monitores => _monitores;

    public void Seleccionar(int indice)
    {
        if (indice < 0 || indice >= _monitores.Count) return;
        Soltar();
        var area = _monitores[indice].Area;
        var hmonitor = MonitorFromPoint(new POINT { x = area.X + area.Width / 2, y = area.Y + area.Height / 2 }, 2 /*MONITOR_DEFAULTTONEAREST*/);

        var interop = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem").AsInterface<IGraphicsCaptureItemInterop>();
        var punteroItem = interop.CreateForMonitor(hmonitor, IidGraphicsCaptureItem);
        var item = GraphicsCaptureItem.FromAbi(punteroItem);
        Marshal.Release(punteroItem);

        D3D11.D3D11CreateDevice((IDXGIAdapter?)null, DriverType.Hardware,
            DeviceCreationFlags.BgraSupport, null, out _device, out _ctx).CheckError();
        using (var dxgi = _device!.QueryInterface<IDXGIDevice>())
        {
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var punteroDispositivo));
            _dispositivo = MarshalInterface<IDirect3DDevice>.FromAbi(punteroDispositivo);
            Marshal.Release(punteroDispositivo);
        }

        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_dispositivo, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        _pool.FrameArrived += (_, _) => _llego.Set();
        _sesion = _pool.CreateCaptureSession(item);
        _sesion.StartCapture();
        _log($"WGC iniciado para el monitor #{indice} ({item.Size.Width}x{item.Size.Height}).");
    }

    public bool Capturar(out byte[] bgra, out int ancho, out int alto, out int stride, int esperaMs)
    {
        bgra = []; ancho = _ancho; alto = _alto; stride = _ancho * 4;
        var frame = _pool!.TryGetNextFrame();
        if (frame is null && _llego.WaitOne(Math.Max(0, esperaMs))) frame = _pool.TryGetNextFrame();
        // Si se juntaron varios, vale el más nuevo.
        while (frame is not null && _pool.TryGetNextFrame() is { } otro) { frame.Dispose(); frame = otro; }
        if (frame is null)
        {
            if (_ultimo is null) return false;
            bgra = _ultimo;
            return true;
        }

        using (frame)
        {
            var superficie = MarshalInterface<IDirect3DSurface>.FromManaged(frame.Surface);
            try
            {
                var iid = typeof(IDirect3DDxgiInterfaceAccess).GUID;
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(superficie, in iid, out var punteroAcceso));
                using var acceso = new IDirect3DDxgiInterfaceAccess(punteroAcceso);
                using var tex = acceso.GetInterface<ID3D11Texture2D>();
                _ultimo = bgra = FuenteDxgi.LeerTextura(_device!, _ctx!, ref _staging, tex, out _ancho, out _alto);
                ancho = _ancho; alto = _alto; stride = _ancho * 4;
                return true;
            }
            finally { Marshal.Release(superficie); }
        }
    }

    private void Soltar()
    {
        _sesion?.Dispose(); _sesion = null;
        _pool?.Dispose(); _pool = null;
        _dispositivo?.Dispose(); _dispositivo = null;
        _staging?.Dispose(); _staging = null;
        _ctx?.Dispose(); _ctx = null;
        _device?.Dispose(); _device = null;
        _ultimo = null;
    }

    public void Dispose()
    {
        Soltar();
        _llego.Dispose();
    }

    // ---- interop de WGC ----

    private static readonly Guid IidGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint ventana, in Guid iid);
        nint CreateForMonitor(nint monitor, in Guid iid);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int x, y; }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT punto, uint flags);

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dispositivoDxgi, out nint dispositivo);
}
