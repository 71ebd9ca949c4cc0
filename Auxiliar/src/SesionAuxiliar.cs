using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using InterViewer.Auxiliar;
using InterViewer.Shared;

// La sesión remota del lado del usuario (--sesion <tubería>). El servicio del agente la lanza en la
// sesión del usuario y le pasa los cuadros del técnico por la tubería; van sellados de punta a punta
// con ClaveSesion entre este proceso y el técnico, así que el agente solo los reenvía.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SesionAuxiliar : IDisposable
{
    private const int MilisegundosPorRonda = 66;     // unas 15 rondas de captura por segundo
    private const int MilisegundosPortapapeles = 250;

    private readonly NamedPipeClientStream _tuberia;
    private readonly Bitacora _bitacora;
    private readonly CancellationTokenSource _fin = new();
    private readonly Channel<OutgoingChunk> _salida = Channel.CreateUnbounded<OutgoingChunk>(new() { SingleReader = true });
    private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    private readonly EnvioArchivo _envio;
    private readonly RecepcionArchivo _recepcion;
    private readonly VigiaPortapapeles _vigia = new();

    private IniciarSesion? _inicio;
    private Permisos _permisos;
    private volatile ClaveSesion? _clave;
    private Captura? _captura;
    private Thread? _hiloCaptura;
    private int _forzar = 1;
    private volatile bool _tandas;
    private ushort _tanda;
    private readonly ManualResetEventSlim _tandaConfirmada = new();
    private int _anchoClave = 1, _altoClave = 1;
    private nint _escritorio;
    private AudioRemoto? _audio;
    private VentanaChat? _chat;
    private Action? _cerrarChat;   // así Dispose no toca WinForms si nunca hubo chat
    private string _destinoSubida = "";

    private SesionAuxiliar(NamedPipeClientStream tuberia, Bitacora bitacora)
    {
        _tuberia = tuberia;
        _bitacora = bitacora;
        _envio = new EnvioArchivo(bitacora);
        _recepcion = new RecepcionArchivo(bitacora);
    }

    /// <summary>Atiende la sesión hasta que el agente la cierra; 0 al terminar, 1 si no hubo tubería.</summary>
    public static int Ejecutar(string tuberia, Bitacora bitacora)
    {
        using var pipe = new NamedPipeClientStream(".", tuberia, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { pipe.ConnectAsync(10_000).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            bitacora.Escribir($"Sesión: no se pudo conectar a la tubería '{tuberia}': {ex.Message}");
            return 1;
        }
        using var sesion = new SesionAuxiliar(pipe, bitacora);
        sesion.AtenderAsync().GetAwaiter().GetResult();
        return 0;
    }

    private async Task AtenderAsync()
    {
        var ct = _fin.Token;
        var escritor = Task.Run(() => EscribirAsync(ct));
        try
        {
            // Un mensaje de control del agente, o la tubería cerrada, termina la sesión.
            while (await Tuberia.RecibirAsync(_tuberia, ct) is { } m && m.Clase != ClaseTuberia.Control)
            {
                if (m.Clase == ClaseTuberia.Texto) Texto(m.Payload);
                else if (m.Clase == ClaseTuberia.Binario) await BinarioAsync(m.Payload, ct);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException)
        {
            _bitacora.Escribir("Sesión: la tubería se cortó: " + ex.Message);
        }
        _bitacora.Escribir("Sesión: terminada.");
        _fin.Cancel();
        try { await escritor; } catch (OperationCanceledException) { }
    }

    /// <summary>Un solo escritor: capturas, respuestas y chat no se intercalan en la tubería.</summary>
    private async Task EscribirAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var trozo in _salida.Reader.ReadAllAsync(ct))
            {
                if (trozo.Control) await Tuberia.EnviarAsync(_tuberia, ClaseTuberia.Control, trozo.Datos, ct);
                else if (_clave is { } clave) await Tuberia.EnviarAsync(_tuberia, ClaseTuberia.Binario, clave.Cifrar(trozo.Datos), ct);
            }
        }
        catch (IOException ex) { _bitacora.Escribir("Sesión: no se pudo escribir en la tubería: " + ex.Message); }
    }

    private void Enviar(byte[] cuadro) => _salida.Writer.TryWrite(new OutgoingChunk(false, cuadro));

    // ---- intercambio de claves ----

    private void Texto(byte[] json)
    {
        try
        {
            if (_inicio is null)
            {
                if (JsonSerializer.Deserialize<Mensaje>(json, Protocolo.Json) is not IniciarSesion inicio)
                {
                    _bitacora.Escribir("Sesión: se esperaba IniciarSesion.");
                    return;
                }
                _inicio = inicio;
                _permisos = inicio.Permisos;
                _bitacora.Escribir($"Sesión {inicio.SesionId}: permisos {_permisos}.");
                var pantallas = Array.Empty<Pantalla>();
                if (_permisos.HasFlag(Permisos.VerPantalla))
                {
                    _captura = new Captura(_bitacora.Escribir);
                    pantallas = _captura.Monitores.Select(p => new Pantalla(p.Indice, p.Area.Width, p.Area.Height, p.Principal)).ToArray();
                }
                // La firma la pone el agente, que tiene la clave del equipo.
                var clave = new SesionAgenteClave(Convert.ToBase64String(_ecdh.ExportSubjectPublicKeyInfo()), "", pantallas);
                _salida.Writer.TryWrite(new OutgoingChunk(true, JsonSerializer.SerializeToUtf8Bytes(clave, Protocolo.Json)));
                return;
            }

            var tecnico = JsonSerializer.Deserialize<SesionTecnicoClave>(json, Protocolo.Json)!;
            var primera = _clave is null;
            _clave = ClaveSesion.Derivar(SecretoEcdh.Calcular(_ecdh, Convert.FromBase64String(tecnico.EcdhPublica)), soyAgente: true);
            Interlocked.Exchange(ref _forzar, 1);
            _bitacora.Escribir(tecnico.Reconexion ? "Sesión: reconexión, clave nueva." : "Sesión: clave acordada.");
            if (primera) Arrancar();
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or NotSupportedException or ArgumentException)
        {
            _bitacora.Escribir("Sesión: mensaje de texto descartado: " + ex.Message);
        }
    }

    private void Arrancar()
    {
        if (_captura is not null)
        {
            _hiloCaptura = new Thread(BucleCaptura) { IsBackground = true, Name = "InterViewerCaptura" };
            _hiloCaptura.Start();
        }
        if (_permisos.HasFlag(Permisos.Portapapeles))
            _ = Task.Run(() => VigilarPortapapelesAsync(_fin.Token));
    }

    // ---- cuadros del técnico ----

    private static Permisos Requerido(byte tipo) => tipo switch
    {
        2 or 3 or CuadroSesion.TipoEscala or CuadroSesion.TipoActivarVideo or CuadroSesion.TipoCapturaCompatible
            or CuadroSesion.TipoActivarTandas or CuadroSesion.TipoConfirmarTanda or CuadroSesion.TipoAudio => Permisos.VerPantalla,
        4 or 5 or 6 or 7 => Permisos.Controlar,
        20 or 36 => Permisos.Portapapeles,
        21 or 22 or 23 or 24 or 25 or 26 or CuadroSesion.TipoCrearCarpeta or CuadroSesion.TipoTrozoArchivo
            => Permisos.ArchivosUsuario | Permisos.ArchivosElevado,
        CuadroSesion.TipoChat => Permisos.Chat,
        _ => Permisos.Ninguno,
    };

    private async Task BinarioAsync(byte[] sellado, CancellationToken ct)
    {
        var c = _clave?.Descifrar(sellado);
        if (c is null || c.Length == 0)
        {
            _bitacora.Escribir("Sesión: cuadro que no abre, descartado.");
            return;
        }
        var requerido = Requerido(c[0]);
        if (requerido != Permisos.Ninguno && (_permisos & requerido) == 0)
        {
            _bitacora.Escribir($"Sesión: cuadro {c[0]} sin permiso ({requerido}), descartado.");
            return;
        }
        try
        {
            await CuadroAsync(c, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _bitacora.Escribir($"Sesión: cuadro {c[0]} descartado ({ex.GetType().Name}: {ex.Message}).");
        }
    }

    private async Task CuadroAsync(byte[] c, CancellationToken ct)
    {
        switch (c[0])
        {
            case 2: Capturar(k => k.Seleccionar(c[1])); break;
            case 3: Capturar(k => k.Calidad(c[1])); break;
            case CuadroSesion.TipoEscala: Capturar(k => k.Escala(c[1])); break;
            case CuadroSesion.TipoActivarVideo: Capturar(k => k.ActivarVideo(c[1] != 0)); break;
            case CuadroSesion.TipoCapturaCompatible: Capturar(k => k.UsarWgc(c[1] != 0)); break;
            case CuadroSesion.TipoActivarTandas: _tandas = c[1] != 0; _tandaConfirmada.Set(); break;
            case CuadroSesion.TipoConfirmarTanda: if (CuadroSesion.U16(c, 1) == _tanda) _tandaConfirmada.Set(); break;
            case CuadroSesion.TipoAudio: Audio(c[1] != 0); break;

            case 4: MoverRaton(CuadroSesion.U16(c, 1), CuadroSesion.U16(c, 3)); break;
            case 5: Raton(0, 0, 0, c[1] switch { 1 => c[2] != 0 ? 0x8u : 0x10u, 2 => c[2] != 0 ? 0x20u : 0x40u, _ => c[2] != 0 ? 0x2u : 0x4u }); break;
            case 6: Raton(0, 0, unchecked((uint)CuadroSesion.S16(c, 1)), 0x800 /*MOUSEEVENTF_WHEEL*/); break;
            case 7: Tecla(c[1] != 0, (ushort)CuadroSesion.U16(c, 2), c[4] != 0); break;

            case 20: EscribirPortapapeles(Encoding.UTF8.GetString(c, 1, c.Length - 1)); break;
            case 36: Enviar(CuadroSesion.CarpetaPegado(EnvioArchivo.PrepararCarpetaPegado(_bitacora))); break;

            case 23: Enviar(CuadroSesion.Listado(EnvioArchivo.ListarJson(Encoding.UTF8.GetString(c, 1, c.Length - 1)))); break;
            case CuadroSesion.TipoCrearCarpeta:
                var carpeta = Campos(c, 1);
                Enviar(CuadroSesion.Listado(EnvioArchivo.CrearCarpetaJson(carpeta.Padre, carpeta.Nombre, _bitacora)));
                break;
            case 24:
                var (ok, tamano) = _envio.Comenzar(c[1..17], Encoding.UTF8.GetString(c, 17, c.Length - 17));
                Enviar(CuadroSesion.DescargaInfo(c[1..17], ok, tamano));
                break;
            case 25:
                var offset = BinaryPrimitives.ReadInt64BigEndian(c.AsSpan(17));
                var (n, alFinal) = await _envio.LeerAsync(c[1..17], offset, BinaryPrimitives.ReadInt32BigEndian(c.AsSpan(25)), ct);
                if (n > 0) Enviar(CuadroSesion.DescargaTrozo(c[1..17], offset, _envio.Buffer, n));
                if (alFinal) Enviar(CuadroSesion.DescargaFin(c[1..17], n > 0));
                break;
            case 26: _envio.Cancelar(); break;
            case 22:
                var subida = Campos(c, 25);
                _destinoSubida = subida.Destino;
                var ya = _recepcion.Comenzar(c[1..17], subida.Nombre, BinaryPrimitives.ReadInt64BigEndian(c.AsSpan(17)), subida.Destino);
                Enviar(CuadroSesion.OffsetArchivo(c[1..17], ya));
                break;
            case CuadroSesion.TipoTrozoArchivo: await _recepcion.TrozoAsync(c, 17, c.Length - 17, ct); break;
            case 21:
                var ruta = _recepcion.Terminar();
                Enviar(CuadroSesion.ArchivoGuardado(ruta ?? ""));
                if (ruta is not null && EnvioArchivo.EsCarpetaPegado(_destinoSubida)
                    && PortapapelesUsuario.EscribirArchivos(Directory.GetFiles(_destinoSubida), _bitacora))
                    _vigia.EscritoPorLaSesion(VigiaPortapapeles.Secuencia());
                break;

            case CuadroSesion.TipoChat: Chat(c[1], c[2..]); break;
            case 50: Enviar(CuadroSesion.Pong(CuadroSesion.U16(c, 1))); break;
            default: _bitacora.Escribir($"Sesión: cuadro de tipo {c[0]} desconocido."); break;
        }
    }

    private sealed record CamposArchivo(string Padre = "", string Nombre = "", string Destino = "");

    private static CamposArchivo Campos(byte[] c, int desde)
        => JsonSerializer.Deserialize<CamposArchivo>(c.AsSpan(desde), Protocolo.Json) ?? new CamposArchivo();

    // ---- pantalla ----

    /// <summary>Un cambio de la captura, entre dos rondas; la ronda siguiente se fuerza.</summary>
    private void Capturar(Action<Captura> cambio)
    {
        if (_captura is null) return;
        lock (_captura) cambio(_captura);
        Interlocked.Exchange(ref _forzar, 1);
    }

    private void BucleCaptura()
    {
        var captura = _captura!;
        var escritorio = "";
        var ct = _fin.Token;
        while (!ct.IsCancellationRequested)
        {
            var inicio = Environment.TickCount64;
            try
            {
                // Sigue al escritorio de entrada (el del usuario, el del UAC o el del bloqueo).
                if (SeguirEscritorio(ref escritorio))
                {
                    lock (captura) captura.ReiniciarFuente(escritorio == "Winlogon");
                    Interlocked.Exchange(ref _forzar, 1);
                }
                var forzar = Interlocked.Exchange(ref _forzar, 0) == 1;
                System.Collections.Generic.List<Cuadro> cuadros;
                int indice;
                lock (captura) { cuadros = captura.Siguiente(forzar); indice = captura.Actual.Indice; }
                foreach (var q in cuadros)
                {
                    if (q.Video) Enviar(CuadroSesion.Video(q.Clave, q.Ancho, q.Alto, q.Jpeg));
                    else if (q.Completo)
                    {
                        _anchoClave = q.Ancho; _altoClave = q.Alto;
                        Enviar(CuadroSesion.Keyframe(indice, q.Ancho, q.Alto, q.Jpeg));
                    }
                    else Enviar(CuadroSesion.Region(q.X, q.Y, q.Ancho, q.Alto, q.Jpeg));
                }
                if (cuadros.Count > 0 && _tandas)
                {
                    _tandaConfirmada.Reset();
                    Enviar(CuadroSesion.FinTanda(++_tanda));
                    _tandaConfirmada.Wait(2000, ct);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _bitacora.Escribir("Sesión: la ronda de captura falló: " + ex.Message); }
            var resto = MilisegundosPorRonda - (int)(Environment.TickCount64 - inicio);
            if (resto > 0 && ct.WaitHandle.WaitOne(resto)) break;
        }
    }

    /// <summary>true si el escritorio de entrada cambió; el hilo pasa a ese escritorio.</summary>
    private bool SeguirEscritorio(ref string actual)
    {
        var h = OpenInputDesktop(0, false, 0x10000000 /*GENERIC_ALL*/);
        if (h == 0) return false;
        var nombre = new char[256];
        var n = GetUserObjectInformationW(h, 2 /*UOI_NAME*/, nombre, nombre.Length * 2, out _) ? new string(nombre).TrimEnd('\0') : "";
        if (n.Length == 0 || n == actual || !SetThreadDesktop(h))
        {
            CloseDesktop(h);
            return false;
        }
        if (_escritorio != 0) CloseDesktop(_escritorio);
        _escritorio = h;
        _bitacora.Escribir($"Sesión: escritorio de entrada '{n}'.");
        actual = n;
        return true;
    }

    private void Audio(bool prender)
    {
        _audio?.Dispose();
        _audio = null;
        if (!prender) return;
        _audio = new AudioRemoto(pcm => Enviar([CuadroSesion.TipoAudio, .. pcm]), _bitacora.Escribir);
        _audio.Iniciar();
    }

    // ---- control ----

    private void MoverRaton(int x, int y)
    {
        if (_captura is null) return;
        var area = _captura.Actual.Area;
        var px = area.X + (long)x * area.Width / _anchoClave;
        var py = area.Y + (long)y * area.Height / _altoClave;
        int vx = GetSystemMetrics(76), vy = GetSystemMetrics(77), vw = GetSystemMetrics(78), vh = GetSystemMetrics(79);
        Raton((int)((px - vx) * 65535 / Math.Max(1, vw - 1)), (int)((py - vy) * 65535 / Math.Max(1, vh - 1)), 0,
            0x1 | 0x4000 | 0x8000 /*MOVE | VIRTUALDESK | ABSOLUTE*/);
    }

    private void Raton(int dx, int dy, uint datos, uint banderas)
    {
        var e = new INPUT { tipo = 0 };
        e.u.mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = datos, dwFlags = banderas };
        Inyectar(e);
    }

    private void Tecla(bool abajo, ushort scancode, bool extendida)
    {
        var e = new INPUT { tipo = 1 };
        e.u.ki = new KEYBDINPUT { wScan = scancode, dwFlags = 0x8u /*SCANCODE*/ | (abajo ? 0 : 0x2u) | (extendida ? 0x1u : 0) };
        Inyectar(e);
    }

    private void Inyectar(INPUT e)
    {
        _vigia.InputDelTecnico(Environment.TickCount64);
        if (SendInput(1, [e], Marshal.SizeOf<INPUT>()) != 1)
            _bitacora.Escribir($"Sesión: SendInput falló ({Marshal.GetLastWin32Error()}).");
    }

    // ---- portapapeles ----

    private async Task VigilarPortapapelesAsync(CancellationToken ct)
    {
        _vigia.Iniciar(VigiaPortapapeles.Secuencia());
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(MilisegundosPortapapeles, ct);
                if (!_vigia.DebeMandar(VigiaPortapapeles.Secuencia(), Environment.TickCount64)) continue;
                var l = PortapapelesUsuario.Leer(_bitacora);
                if (l.Tipo == Portapapeles.Contenido.Texto) Enviar(CuadroSesion.Portapapeles(l.Texto));
                else if (l.Tipo == Portapapeles.Contenido.Archivos) Enviar(CuadroSesion.ArchivosCopiados(EnvioArchivo.ArchivosCopiadosJson(l.Rutas)));
                else if (l.Png is { } png && EnvioArchivo.GuardarImagenCopiada(png) is { } ruta)
                    Enviar(CuadroSesion.ImagenCopiada(JsonSerializer.Serialize(new { Ruta = ruta, Tamano = png.Length }, Protocolo.Json)));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _bitacora.Escribir("Sesión: no se pudo mandar el portapapeles: " + ex.Message); }
        }
    }

    private void EscribirPortapapeles(string texto)
    {
        // Lo que el técnico devuelve enseguida es el eco de lo que se le acaba de mandar.
        if (_vigia.RecienMandado(VigiaPortapapeles.Secuencia(), Environment.TickCount64)) return;
        PortapapelesUsuario.Escribir(texto, _bitacora);
        _vigia.EscritoPorLaSesion(VigiaPortapapeles.Secuencia());
    }

    // ---- chat ----

    private void Chat(byte clase, byte[] datos)
    {
        if (_chat is null || _chat.IsDisposed) AbrirChat();
        _chat!.BeginInvoke(() =>
        {
            if (clase == 0) _chat.Agregar(false, Encoding.UTF8.GetString(datos));
            else if (clase == 1 && ImagenChat.Desde(datos) is { } imagen) _chat.AgregarImagen(false, imagen);
            else if (clase == 2) _chat.AgregarAudio(false, datos);
            _chat.AlFrente();
            _chat.Vibrar();
            SonidoChat.Reproducir();
        });
    }

    /// <summary>La ventana en su propio hilo STA, con su bucle de mensajes.</summary>
    private void AbrirChat()
    {
        var inicio = _inicio!;
        using var lista = new ManualResetEventSlim();
        var hilo = new Thread(() =>
        {
            var chat = new VentanaChat(inicio.TecnicoNombre is { Length: > 0 } n ? n : inicio.Tecnico,
                t => Enviar([CuadroSesion.TipoChat, 0, .. Encoding.UTF8.GetBytes(t)]),
                jpeg => Enviar([CuadroSesion.TipoChat, 1, .. jpeg]),
                wav => Enviar([CuadroSesion.TipoChat, 2, .. wav]));
            chat.MostrarAbajoDerecha(System.Windows.Forms.Screen.PrimaryScreen!);
            _chat = chat;
            _cerrarChat = () => { if (!chat.IsDisposed) chat.BeginInvoke(chat.Close); };
            lista.Set();
            System.Windows.Forms.Application.Run(chat);
        }) { IsBackground = true, Name = "InterViewerChat" };
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
        lista.Wait();
    }

    public void Dispose()
    {
        _fin.Cancel();
        _hiloCaptura?.Join(2000);
        if (_captura is not null) lock (_captura) _captura.Dispose();
        _audio?.Dispose();
        _cerrarChat?.Invoke();
        _envio.Dispose();
        _recepcion.Dispose();
        _ecdh.Dispose();
    }

    // ---- user32 ----

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Explicit)]
    private struct ENTRADA { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint tipo; public ENTRADA u; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint cantidad, INPUT[] entradas, int tamano);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int indice);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint banderas, bool heredar, uint acceso);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformationW(nint objeto, int indice, char[] datos, int largo, out int necesario);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(nint escritorio);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint escritorio);
}
