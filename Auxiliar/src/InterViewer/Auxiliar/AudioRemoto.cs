namespace InterViewer.Auxiliar;

using NAudio.Wave;
using NAudio.CoreAudioApi;
using NAudio.Wave.SampleProviders;
using InterViewer.Shared;

// Captura del audio que efectivamente suena en la máquina (loopback de WASAPI).
//
// Emite tramas de 16-bit PCM, mono, 16 kHz, 20 ms (320 muestras).
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class AudioRemoto : IDisposable
{
    private WasapiLoopbackCapture? _cap;
    private readonly System.Action<byte[]> _emitir;
    private readonly System.Action<string> _log;
    private System.Threading.Thread? _hilo;
    private volatile bool _correr;

    // Salida fija: PCM16 mono 16 kHz.
    public const int FrecuenciaHz = 16000;
    // 20 ms exactos a 16 kHz.
    private const int MuestrasPorTrama = 320;

    public AudioRemoto(System.Action<byte[]> emitir, System.Action<string> log)
    {
        _emitir = emitir;
        _log = log;
    }

    public void Iniciar()
    {
        _cap = new WasapiLoopbackCapture();
        var buffer = new BufferedWaveProvider(_cap.WaveFormat)
        {
            // Si el que consume se atrasa, descartar lo viejo antes que acumular
            // latencia: el tiempo real importa más que escuchar todo.
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true,
            ReadFully = false,
        };
        _cap.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        _cap.RecordingStopped += (_, e) =>
        {
            if (e.Exception != null) _log("Audio: captura detenida con error: " + e.Exception.Message);
        };

        // Del formato del dispositivo a mono 16 kHz.
        ISampleProvider sp = buffer.ToSampleProvider();
        int ch = sp.WaveFormat.Channels;
        if (ch == 2)
        {
            sp = new StereoToMonoSampleProvider(sp) { LeftVolume = 0.5f, RightVolume = 0.5f };
        }
        else if (ch > 2)
        {
            // 5.1 / 7.1: queda solo el primer canal.
            sp = new MultiplexingSampleProvider(new[] { sp }, 1);
        }
        if (sp.WaveFormat.SampleRate != FrecuenciaHz)
        {
            sp = new WdlResamplingSampleProvider(sp, FrecuenciaHz);
        }

        _cap.StartRecording();
        _correr = true;
        _hilo = new System.Threading.Thread(() => Bucle(sp)) { IsBackground = true, Name = "InterViewerAudio" };
        _hilo.Start();
        _log($"Audio: capturando ({_cap.WaveFormat.SampleRate} Hz {ch}ch → mono {FrecuenciaHz} Hz).");
    }

    private void Bucle(ISampleProvider sp)
    {
        // 80 ms por vuelta: lectura chica y regular, y float→PCM de a poco.
        var leido = new float[1280];
        var pendientes = new List<float>(leido.Length);
        try
        {
            while (_correr)
            {
                int n = sp.Read(leido, 0, leido.Length);
                if (n <= 0) { System.Threading.Thread.Sleep(10); continue; }
                for (int i = 0; i < n; i++) pendientes.Add(leido[i]);

                while (pendientes.Count >= MuestrasPorTrama)
                {
                    var trama = new byte[MuestrasPorTrama * 2];
                    for (int i = 0; i < MuestrasPorTrama; i++)
                    {
                        float f = pendientes[i];
                        if (f > 1f) f = 1f; else if (f < -1f) f = -1f;
                        int v = (int)(f * 32767f);
                        trama[2 * i] = (byte)v;
                        trama[2 * i + 1] = (byte)(v >> 8);
                    }
                    pendientes.RemoveRange(0, MuestrasPorTrama);
                    if (_correr) _emitir(trama);
                }
            }
        }
        catch (Exception ex)
        {
            _log("Audio: el bucle terminó con error: " + ex.Message);
        }
    }

    public void Dispose()
    {
        _correr = false;
        try { _hilo?.Join(500); } catch (Exception) { }
        try { _cap?.StopRecording(); } catch (Exception) { }
        try { _cap?.Dispose(); } catch (Exception) { }
        _cap = null;
    }
}
