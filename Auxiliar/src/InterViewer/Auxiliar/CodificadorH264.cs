/*
 * Wraps the built-in Windows H.264 encoder transform so raw BGRA frames come out as H.264 bytes,
 * with JPEG left to the caller when setup fails. Crear starts Media Foundation, creates the
 * transform through COM, sets low latency, declares the H.264 output and NV12 input types, and
 * sends the streaming-start messages. It returns null rather than throwing. Codificar is then
 * called once per frame: it converts into a reused NV12 buffer, feeds one timestamped sample, and
 * asks for at most one encoded sample back. Dispose signals end of stream and releases the
 * transform.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace InterViewer.Auxiliar;

/// <summary>
/// Codificador de video H.264 con el MFT del sistema, operado a bajo nivel con
/// Vortice: entra BGRA, se convierte a NV12 y sale H.264 Baseline.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class CodificadorH264 : IDisposable
{
    private static readonly Guid ClaseCodificador = new("6CA50344-051A-4DED-9779-A43305165E35"); // CMSH264EncoderMFT
    private static readonly Guid BajaLatencia = new("9C27891A-ED7A-40E1-88E8-B22727A024EE");     // CODECAPI_AVLowLatencyMode
    private static readonly Guid ColorNv12 = new("3231564E-0000-0010-8000-00AA00389B71");
    private const uint MatrizBt709 = 1;            // MFVideoTransferMatrix_BT709
    private const long CienNsPorSegundo = 10_000_000;

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(in Guid clase, nint externo, uint contexto, in Guid interfaz, out nint objeto);

    private const int PerfilBaseline = 66;         // eAVEncH264VProfile_Base

    private readonly IMFTransform _mft;
    private readonly byte[] _nv12;
    private readonly int _tamanoSalida;
    private readonly long _paso;
    /// <summary>
    /// Presentation time of the next input sample, in 100 ns units; it only grows, by _paso per
    /// frame.
    /// </summary>
    private long _tiempo;

    public int Ancho { get; }
    public int Alto { get; }

    private CodificadorH264(IMFTransform mft, int ancho, int alto, int tamanoSalida, int cuadrosPorSegundo)
    {
        _mft = mft;
        // Frame duration in 100 ns units: at 30 fps, 10,000,000 / 30 = 333,333. A zero rate throws
        // here, and Crear's catch turns that into a null result.
        _paso = CienNsPorSegundo / cuadrosPorSegundo;
        Ancho = ancho;
        Alto = alto;
        // NV12 is a full luma plane plus a half-size interleaved chroma plane, so 1280x720 needs
        // 1280*720*3/2 = 1,382,400 bytes. The buffer is reused for every frame.
        _nv12 = new byte[ancho * alto * 3 / 2];
        _tamanoSalida = tamanoSalida;
    }

    /// <summary>Crea el codificador; devuelve null si no se puede usar.</summary>
    public static CodificadorH264? Crear(int ancho, int alto, int bitsPorSegundo, int cuadrosPorSegundo, Action<string> log)
    {
        // Clearing the low bit rounds odd sizes down to even (1365 becomes 1364), because NV12
        // chroma covers 2x2 pixel blocks.
        ancho &= ~1;
        alto &= ~1;
        IMFTransform? mft = null;
        try
        {
            MediaFactory.MFStartup(true).CheckError();

            // A nonzero HRESULT or a null pointer both mean the encoder is unavailable, and the
            // caller falls back to JPEG.
            if (CoCreateInstance(ClaseCodificador, nint.Zero, 0x1 /*CLSCTX_INPROC_SERVER*/, typeof(IMFTransform).GUID,
                                 out var punteroMft) != 0 || punteroMft == nint.Zero)
            {
                log("Video: este Windows no tiene el codificador H.264; se usa JPEG.");
                return null;
            }
            mft = new IMFTransform(punteroMft);

            // Modo de baja latencia.
            mft.Attributes.Set(BajaLatencia, 1u);

            // Salida: H.264 Baseline, sin entrelazado.
            using (var tipoSalida = MediaFactory.MFCreateMediaType())
            {
                tipoSalida.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                tipoSalida.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
                tipoSalida.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitsPorSegundo);
                tipoSalida.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
                tipoSalida.Set(MediaTypeAttributeKeys.FrameSize, Par(ancho, alto));
                tipoSalida.Set(MediaTypeAttributeKeys.FrameRate, Par(cuadrosPorSegundo, 1));
                tipoSalida.Set(MediaTypeAttributeKeys.PixelAspectRatio, Par(1, 1));
                tipoSalida.Set(MediaTypeAttributeKeys.Mpeg2Profile, (uint)PerfilBaseline);
                tipoSalida.Set(MediaTypeAttributeKeys.YuvMatrix, MatrizBt709);
                // The largest value is passed as the keyframe spacing, so the encoder is not asked
                // to insert keyframes at a fixed interval.
                tipoSalida.Set(MediaTypeAttributeKeys.MaxKeyframeSpacing, uint.MaxValue);
                // The output type is set before the input type, the order Media Foundation
                // encoders expect, since the accepted inputs depend on the chosen output.
                mft.SetOutputType(0, tipoSalida, 0);
            }

            // Entrada NV12 con stride igual al ancho.
            using (var tipoEntrada = MediaFactory.MFCreateMediaType())
            {
                tipoEntrada.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                tipoEntrada.Set(MediaTypeAttributeKeys.Subtype, ColorNv12);
                tipoEntrada.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
                tipoEntrada.Set(MediaTypeAttributeKeys.FrameSize, Par(ancho, alto));
                tipoEntrada.Set(MediaTypeAttributeKeys.FrameRate, Par(cuadrosPorSegundo, 1));
                tipoEntrada.Set(MediaTypeAttributeKeys.PixelAspectRatio, Par(1, 1));
                tipoEntrada.Set(MediaTypeAttributeKeys.DefaultStride, (uint)ancho);
                tipoEntrada.Set(MediaTypeAttributeKeys.YuvMatrix, MatrizBt709);
                mft.SetInputType(0, tipoEntrada, 0);
            }

            mft.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
            mft.ProcessMessage(TMessageType.NotifyStartOfStream, 0);

            var info = mft.GetOutputStreamInfo(0);
            // If the stream info reports a small or zero size, one byte per pixel is used as the
            // output buffer size.
            return new CodificadorH264(mft, ancho, alto, Math.Max(info.Size, ancho * alto), cuadrosPorSegundo);
        }
        catch (Exception e)
        {
            log($"Video: no se pudo iniciar el codificador ({e.GetType().Name}: {e.Message}); se usa JPEG.");
            // The partly configured transform is released so a failed setup holds no COM object.
            mft?.Dispose();
            return null;
        }
    }

    /// <summary>BGRA (arriba abajo) a un flujo de bytes H.264. <paramref name="clave"/> queda en true cuando el cuadro es un punto limpio.</summary>
    public byte[]? Codificar(byte[] bgra, int stride, out bool clave)
    {
        clave = false;
        Yuv.BgraANv12(bgra, stride, Ancho, Alto, _nv12);

        using (var entrada = MediaFactory.MFCreateMemoryBuffer(_nv12.Length))
        using (var muestra = MediaFactory.MFCreateSample())
        {
            // Each frame gets a fresh Media Foundation buffer, and the NV12 bytes are copied into
            // its locked memory. CurrentLength must then be set, or the sample looks empty.
            entrada.Lock(out var punteroEntrada, out _, out _);
            Marshal.Copy(_nv12, 0, punteroEntrada, _nv12.Length);
            entrada.Unlock();
            entrada.CurrentLength = _nv12.Length;
            muestra.AddBuffer(entrada);
            muestra.SampleTime = _tiempo;
            muestra.SampleDuration = _paso;
            _tiempo += _paso;

            _mft.ProcessInput(0, muestra, 0);
        }

        using (var salida = MediaFactory.MFCreateMemoryBuffer(_tamanoSalida))
        using (var muestraSalida = MediaFactory.MFCreateSample())
        {
            muestraSalida.AddBuffer(salida);
            var bufferSalida = new OutputDataBuffer { StreamID = 0, Sample = muestraSalida };
            var resultado = _mft.ProcessOutput(0, 1, ref bufferSalida, out _);
            // The encoder may hold frames before producing output. In that case the call returns
            // null and clave stays false. Only one output is requested per input frame.
            if (resultado == ResultCode.TransformNeedMoreInput)
            {
                return null;
            }
            // Any other failure result throws from here to the caller.
            resultado.CheckError();

            // The clean-point attribute on the output sample marks a frame that decoding can start
            // from.
            clave = muestraSalida.GetUInt32(SampleAttributeKeys.CleanPoint) != 0;
            salida.Lock(out var puntero, out _, out var longitud);
            try
            {
                var flujo = new byte[longitud];
                Marshal.Copy(puntero, flujo, 0, longitud);
                return flujo;
            }
            finally
            {
                salida.Unlock();
            }
        }
    }

    public void Dispose()
    {
        // Errors while signalling end of stream are ignored so the transform is still released.
        try { _mft.ProcessMessage(TMessageType.NotifyEndOfStream, 0); } catch { }
        _mft.Dispose();
    }

    /// <summary>
    /// Packs two 32-bit values into one 64-bit attribute, high word first: Par(1280, 720) is (1280
    /// &lt;&lt; 32) | 720. Frame size, frame rate and aspect ratio use this form.
    /// </summary>
    private static ulong Par(int alto32, int bajo32) => ((ulong)(uint)alto32 << 32) | (uint)bajo32;
}
