using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace InterViewer.Auxiliar;

/// <summary>Un rectángulo de la imagen, ya codificado. <paramref name="Completo"/> indica que es el cuadro entero.</summary>
public readonly record struct Cuadro(bool Completo, int X, int Y, int Ancho, int Alto, byte[] Jpeg,
    bool Video = false, bool Clave = false);

/// <summary>Un monitor y dónde está, en coordenadas del escritorio virtual (pueden ser negativas).</summary>
public sealed record Monitor(int Indice, Rectangle Area, bool Principal) {
    /// <summary>Orden de mostrarlos en la lista: el principal (el que está en 0,0) primero y luego de
    /// izquierda a derecha y de arriba a abajo.</summary>
    public static int Orden(Rectangle a, Rectangle b) {
        int p = a.X == 0 && a.Y == 0 ? 0 : 1, q = b.X == 0 && b.Y == 0 ? 0 : 1;
        if (p != q) return p - q;
        if (a.Left != b.Left) return a.Left - b.Left;
        return a.Top - b.Top;
    }
}

/// <summary>Captura de la pantalla y decisión de qué se manda: lo que cambió desde el cuadro anterior,
/// en teselas de disposición fija. Lo cambiado se codifica como JPEG.</summary>
[SupportedOSPlatform("windows")]
public sealed class Captura : IDisposable {
    private IFuente _fuente;
    private bool _puedeCaerAGdi;
    /// <summary>De dónde se sacaron los últimos cuadros: "WGC", "DXGI" o "GDI".</summary>
    public string Fuente { get; private set; } = "";
    private bool _escritorioSeguro;  // UAC/bloqueo
    private const int Bloque = 128;
    private bool _usarWgc;
    private bool _enWgc;             // la fuente actual es WGC: cae a lo otro si da pantallas negras
    private bool _wgcDescartado;     // ya probado y descartado: no volver a probarlo
    private byte[] _anterior;
    private int _ancho, _alto, _stride;
    private readonly Action<string> _log;
    private int _fuenteIndice;

    public Captura(Action<string> log = null, bool escritorioSeguro = false) {
        _log = log ?? delegate { };
        _escritorioSeguro = escritorioSeguro;
        _usarWgc = PreferirWgcAlArrancar(_log);
        _fuente = null;
        CrearFuente();
    }

    /// <summary>Crea la fuente elegida (WGC o la de antes); ante cualquier fallo cae a la de antes.</summary>
    private void CrearFuente() {
        if (_usarWgc && !_escritorioSeguro && !_wgcDescartado) {
            try { _fuente = new FuenteWgc(_log); Fuente = "WGC"; _puedeCaerAGdi = false; _enWgc = true; }
            catch (Exception e) { _log($"WGC no se pudo iniciar ({e.GetType().Name}: {e.Message}); se usa DXGI/GDI."); CrearBase(); }
        } else {
            CrearBase();
        }
        if (_fuenteIndice > 0) {
            if (_fuenteIndice < _fuente.Monitores.Count) _fuente.Seleccionar(_fuenteIndice);
            else _fuenteIndice = 0;
        }
        _anterior = null;
    }
    /// <summary>DXGI si la da; si no, GDI.</summary>
    private void CrearBase() {
        _enWgc = false;
        try {
            _fuente = new FuenteDxgi(_log, _escritorioSeguro); Fuente = "DXGI"; _puedeCaerAGdi = !_escritorioSeguro;
        } catch (Exception e) {
            _fuente = new FuenteGdi(); Fuente = "GDI"; _puedeCaerAGdi = false;
            _log($"DXGI no se pudo iniciar ({e.GetType().Name}: {e.Message}); se usa GDI.");
        }
    }

    /// <summary>WGC daba pantallas negras: se suelta y se pasa a DXGI/GDI, y no se vuelve a probar
    /// hasta que se reinicie la fuente.</summary>
    private void CaerDeWgcABase(string motivo) {
        _wgcDescartado = true;
        try { _fuente.Dispose(); } catch (Exception) { }
        CrearBase();
        if (_fuenteIndice > 0 && _fuenteIndice < _fuente.Monitores.Count) _fuente.Seleccionar(_fuenteIndice);
        _anterior = null;
        _log($"Captura: WGC daba {motivo}; se pasa a {Fuente}.");
    }

    /// <summary>Arranca con WGC si lo pide la variable de entorno o si está el marcador en disco.</summary>
    private static bool PreferirWgcAlArrancar(Action<string> log) {
        try {
            if (Environment.GetEnvironmentVariable("INTERVIEWER_WGC") == "1") return true;
            if (System.IO.File.Exists("C:\\ProgramData\\InterViewer\\captura-wgc")) {
                log("Captura: marcador 'captura-wgc' presente; arranca en modo compatible (WGC).");
                return true;
            }
        } catch (Exception) { }
        return false;
    }

    /// <summary>Deja DXGI y se queda en GDI, que es la única que siempre funciona.</summary>
    private void CaerAGdi(string motivo) {
        if (!_puedeCaerAGdi) return;
        _puedeCaerAGdi = false;
        try { _fuente.Dispose(); } catch (Exception) { }
        _fuente = new FuenteGdi();
        if (_fuenteIndice < _fuente.Monitores.Count) _fuente.Seleccionar(_fuenteIndice); else _fuenteIndice = 0;
        _anterior = null;
        Fuente = "GDI (cayó de DXGI: " + motivo + ")";
        _log("Captura: pasó de DXGI a GDI (" + motivo + ").");
    }
    public IReadOnlyList<Monitor> Monitores => _fuente.Monitores;
    public Monitor Actual => _fuente.Monitores[Math.Min(_fuenteIndice, _fuente.Monitores.Count - 1)];

    /// <summary>Tira la fuente de captura y crea otra: se hace en cada cambio de escritorio
    /// (entrar y salir del UAC o del bloqueo).</summary>
    public void ReiniciarFuente(bool escritorioSeguro = false) {
        _escritorioSeguro = escritorioSeguro;
        _wgcDescartado = false;
        try { _fuente.Dispose(); } catch (Exception) { }
        CrearFuente();
    }

    /// <summary>Pasa al modo compatible (WGC) o al normal (DXGI/GDI).</summary>
    public void UsarWgc(bool activar) {
        if (activar == _usarWgc) return;
        _usarWgc = activar;
        _wgcDescartado = false;
        SoltarVideo();
        try { _fuente.Dispose(); } catch (Exception) { }
        CrearFuente();
        _log($"Captura: modo {(activar ? "compatible (WGC)" : "normal (DXGI/GDI)")}; fuente {Fuente}.");
    }

    public void Seleccionar(int indice) {
        if (indice < 0 || indice >= _fuente.Monitores.Count || indice == _fuenteIndice) return;
        _fuenteIndice = indice;
        _fuente.Seleccionar(indice);
        _anterior = null;
    }

    private long _calidad = 65;        // JPEG de las teselas sueltas
    /// <summary>Lo mismo que con el vídeo: 0 salvar (45), 1 equilibrado (65), 2 buen vídeo (85).</summary>
    public void Calidad(int nivel) {
        _calidad = nivel <= 0 ? 45 : (nivel == 1 ? 65 : 85);
        _bitsVideo = nivel <= 0 ? 2 : (nivel == 1 ? 3 : 5);
        _anterior = null; SoltarVideo();
    }

    /// <summary>Bits por píxel y segundo del vídeo.</summary>
    private int _bitsVideo = 3;
    private CodificadorH264 _video;
    private DateTime? _nitidaEn;     // cuándo toca mandar el cuadro a calidad buena de imagen
    /// <summary>Cuánto se baja la resolución antes de codificar. 0 ninguno, 1 tres cuartos, 2 la mitad.</summary>
    private int _escalaNivel;
    private const int CalidadImagenNitida = 85;

    /// <summary>Con vídeo activo los cambios se mandan en H.264; cuando la imagen se estabiliza, o si el
    /// vídeo falla, se manda el cuadro entero en JPEG nítido.</summary>
    public bool ConVideo => _conVideo;
    private bool _conVideo;
    private const int CuadrosVideoPorSegundo = 15;

    /// <summary>Prende o apaga el envío de la imagen como vídeo H.264.</summary>
    public void ActivarVideo(bool activar) { _conVideo = activar; SoltarVideo(); _anterior = null; }

    private void SoltarVideo() { try { _video?.Dispose(); } catch (Exception) { } _video = null; _nitidaEn = null; }

    /// <summary>Un cuadro en H.264, o null si no se pudo y hay que dar este envío por JPEG y darse de
    /// baja del vídeo. Una lista vacía significa "nada que mandar", no que falle.</summary>
    private List<Cuadro> SiguienteVideo(byte[] actual) {
        try {
            if (_video == null || _video.Ancho != (_ancho & ~1) || _video.Alto != (_alto & ~1)) {
                _video?.Dispose();
                var bps = Math.Clamp(_ancho * _alto * _bitsVideo, 1000000, 12000000);
                _video = CodificadorH264.Crear(_ancho, _alto, bps, CuadrosVideoPorSegundo, _log);
                if (_video == null) { _conVideo = false; return null; }
            }
            var au = _video.Codificar(actual, _stride, out var clave);
            if (au == null) return new List<Cuadro>();     // el codificador no dio nada en este cuadro; no es un fallo
            return new List<Cuadro> { new Cuadro(false, 0, 0, _video.Ancho, _video.Alto, au, Video: true, Clave: clave) };
        } catch (Exception e) {
            _log($"Video: falló ({e.GetType().Name}: {e.Message}); se sigue con JPEG.");
            _conVideo = false; SoltarVideo();
            return null;
        }
    }

    /// <summary>Fracción del tamaño nativo a la que se mandan los cuadros.</summary>
    private double Factor => _escalaNivel switch { 2 => 0.5, 1 => 0.75, _ => 1.0 };

    public void Escala(int nivel) {
        _escalaNivel = Math.Clamp(nivel, 0, 2);
        _anterior = null;            // no se comparan cuadros de escalas distintas
    }

    private byte[] Escalar(byte[] bgra, ref int ancho, ref int alto, ref int stride) {
        var nAncho = Math.Max(1, (int)Math.Round(ancho * Factor));
        var nAlto = Math.Max(1, (int)Math.Round(alto * Factor));
        var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try {
            using (var fuente = new Bitmap(ancho, alto, stride, PixelFormat.Format32bppArgb, pin.AddrOfPinnedObject())) {
                using (var destino = new Bitmap(nAncho, nAlto, PixelFormat.Format32bppArgb)) {
                    using (var g = Graphics.FromImage(destino)) {
                        g.InterpolationMode = InterpolationMode.Bilinear;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(fuente, new Rectangle(0, 0, nAncho, nAlto));
                    }
                    var d = destino.LockBits(new Rectangle(0, 0, nAncho, nAlto), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try {
                        ancho = nAncho; alto = nAlto; stride = d.Stride;
                        var nuevo = new byte[stride * nAlto];
                        System.Runtime.InteropServices.Marshal.Copy(d.Scan0, nuevo, 0, nuevo.Length);
                        return nuevo;
                    } finally { destino.UnlockBits(d); }
                }
            }
        } finally { pin.Free(); }
    }

    /// <summary>Cuánto tiene que seguir quieta la imagen tras el último cuadro de vídeo para mandarla nítida.</summary>
    private static readonly TimeSpan EsperaImagenNitida = TimeSpan.FromMilliseconds(350);

    /// <summary>Los cuadros a mandar ahora (puede ser ninguno si la pantalla no cambió).</summary>
    public List<Cuadro> Siguiente(bool forzarKeyframe, int esperaMs = 200) {
        byte[] actual;
        try {
            if (!_fuente.Capturar(out actual, out _ancho, out _alto, out _stride, esperaMs)) {
                // DXGI sin cuadro cuando hacía falta uno entero: se prueba la otra ruta.
                if (forzarKeyframe && _puedeCaerAGdi) { CaerAGdi("DXGI sin cuadros"); return Siguiente(true, esperaMs); }
                return new List<Cuadro>();
            }
        } catch (Exception e) {
            if (!_puedeCaerAGdi) { _log("Captura (" + Fuente + ") falló: " + e.Message); return new List<Cuadro>(); }
            CaerAGdi(e.GetType().Name); return Siguiente(true, esperaMs);
        }
        if (_escalaNivel > 0) {
            try { actual = Escalar(actual, ref _ancho, ref _alto, ref _stride); }
            catch (Exception e) { _log("Escalado falló, se usa resolución completa: " + e.Message); }
        }
        var cuadros = new List<Cuadro>();
        var completo = forzarKeyframe || _anterior == null || _anterior.Length != actual.Length;
        var calidadGuardada = _calidad;

        // Con vídeo, cuando la imagen se queda quieta se manda una vez el cuadro entero a calidad buena de
        // imagen; entre tanto no se manda nada.
        if (_conVideo && !completo) {
            var igual = actual.AsSpan().SequenceEqual(_anterior);
            if (igual) {
                if (_nitidaEn != null && DateTime.UtcNow >= _nitidaEn) {
                    _nitidaEn = null;
                    completo = true;
                    _calidad = Math.Max(_calidad, CalidadImagenNitida);
                } else return new List<Cuadro>();
            } else {
                var cuadrosVideo = SiguienteVideo(actual);
                if (cuadrosVideo != null) {
                    if (cuadrosVideo.Count > 0) { _anterior = actual; _nitidaEn = DateTime.UtcNow + EsperaImagenNitida; }
                    return cuadrosVideo;
                }
                // No se pudo en vídeo este envío: se manda el cuadro entero en JPEG
                completo = true;
            }
        }

        if (completo && TodoNegro(actual)) {
            // Una pantalla toda negra no suele ser la imagen de verdad: DXGI cae a GDI y WGC a DXGI/GDI.
            if (_puedeCaerAGdi) { CaerAGdi("pantalla negra"); _calidad = calidadGuardada; return Siguiente(true, esperaMs); }
            if (_enWgc && !_wgcDescartado) { CaerDeWgcABase("pantalla negra"); _calidad = calidadGuardada; return Siguiente(true, esperaMs); }
            _log($"Aviso: la captura ({Fuente}) devolvió una pantalla toda negra ({_ancho}x{_alto}).");
        }

        if (completo) {
            cuadros.Add(new Cuadro(true, 0, 0, _ancho, _alto, Jpeg(actual, 0, 0, _ancho, _alto)));
            _calidad = calidadGuardada;   // la calidad nítida vale solo para este cuadro
        } else {
            var anterior = _anterior;
            var regiones = RegionesCambiadas(_ancho, _alto, Bloque, (x, y, w, h) => BloqueCambio(actual, anterior, x, y, w, h));
            var jpegs = new byte[regiones.Count][];
            System.Threading.Tasks.Parallel.For(0, regiones.Count,
                new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount - 1) }, i => {
                    var (x, y, w, h) = regiones[i];
                    try { jpegs[i] = Jpeg(actual, x, y, w, h); }
                    catch (Exception e) { jpegs[i] = null; _log("JPEG de una región falló: " + e.Message); }
                });
            var fallo = false;
            for (var i = 0; i < regiones.Count; i++) {
                if (jpegs[i] == null) { fallo = true; continue; }
                var (x, y, w, h) = regiones[i];
                cuadros.Add(new Cuadro(false, x, y, w, h, jpegs[i]));
            }
            if (fallo) return cuadros;          // hubo un JPEG fallido: no se guarda como anterior
        }
        _anterior = actual;
        return cuadros;
    }

    /// <summary>Regiones rectangulares cubiertas por los bloques que cambiaron respecto del cuadro
    /// anterior: por filas de bloques, los bloques cambiados seguidos forman una sola región
    /// (emite en orden de lectura de arriba a abajo y de izquierda a derecha).</summary>
    internal static List<(int x, int y, int ancho, int alto)> RegionesCambiadas(int ancho, int alto, int bloque,
            Func<int, int, int, int, bool> cambio) {
        var lista = new List<(int, int, int, int)>();
        for (var y = 0; y < alto; y += bloque) {
            var h = Math.Min(bloque, alto - y);
            var xIni = -1;                      // inicio de la tira de bloques cambiados, si hay
            for (var x = 0; x < ancho; x += bloque) {
                var w = Math.Min(bloque, ancho - x);
                if (cambio(x, y, w, h)) {
                    if (xIni < 0) xIni = x;     // abre tira
                } else if (xIni >= 0) {
                    lista.Add((xIni, y, x - xIni, h));   // cierra tira
                    xIni = -1;
                }
            }
            if (xIni >= 0) lista.Add((xIni, y, ancho - xIni, h));   // tira que llega al borde
        }
        return lista;
    }

    /// <summary>Pantalla toda negra (ningún canal pasa de 8): no es un cuadro de verdad.</summary>
    private static bool TodoNegro(byte[] bgra) {
        for (var i = 0; i < bgra.Length; i += 4)
            if (bgra[i] > 8 || bgra[i + 1] > 8 || bgra[i + 2] > 8) return false;
        return true;
    }

    /// <summary>Compara el bloque (x,y,ancho,alto) del cuadro actual contra el anterior, fila a fila.</summary>
    private bool BloqueCambio(byte[] a, byte[] b, int x, int y, int ancho, int alto) {
        for (var fila = 0; fila < alto; fila++) {
            var ini = (y + fila) * _stride + x * 4;
            if (!a.AsSpan(ini, ancho * 4).SequenceEqual(b.AsSpan(ini, ancho * 4))) return true;
        }
        return false;
    }

    /// <summary>Codifica un rectángulo a JPEG.</summary>
    private byte[] Jpeg(byte[] bgra, int x, int y, int ancho, int alto) {
        using (var bmp = new Bitmap(ancho, alto, PixelFormat.Format32bppArgb)) {
            var d = bmp.LockBits(new Rectangle(0, 0, ancho, alto), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try {
                for (var fila = 0; fila < alto; fila++)
                    System.Runtime.InteropServices.Marshal.Copy(bgra, (y + fila) * _stride + x * 4, d.Scan0 + fila * d.Stride, ancho * 4);
            } finally { bmp.UnlockBits(d); }
            using (var ms = new MemoryStream()) {
                using (var p = new EncoderParameters(1)) {
                    p.Param[0] = new EncoderParameter(Encoder.Quality, _calidad);
                    bmp.Save(ms, _jpeg, p);
                    return ms.ToArray();
                }
            }
        }
    }

    private readonly ImageCodecInfo _jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    public void Dispose() { SoltarVideo(); _fuente.Dispose(); }
}
