/*
 * At type initialization the class builds one second of 16-bit mono PCM at 44100 Hz, wraps it in a
 * WAV header in memory and preloads it into a `SoundPlayer`. Each call to `Reproducir` plays that
 * same buffer. The pattern is 660 Hz at 0 s and 880 Hz at 0.2 s, repeated from 0.5 s.
 */
using System.Media;

namespace InterViewer.Auxiliar;

/// <summary>
/// Aviso de mensaje de chat: dos tonos cortos, dos veces. Es un WAV en memoria
/// reproducido con SoundPlayer (Play = asíncrono, no bloquea). Si el
/// audio falla en esta máquina, es mudo.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class SonidoChat
{
    private const int SR = 44100;

    /// <summary>
    /// Built once, and null if creation failed, in which case `Reproducir` does nothing.
    /// </summary>
    private static readonly SoundPlayer? _player = Crear();

    public static void Reproducir()
    {
        try { _player?.Play(); } catch { /* sin placa de audio: silencio */ }
    }

    private static SoundPlayer? Crear()
    {
        try
        {
            var wav = new MemoryStream(ArmarWav());
            var p = new SoundPlayer(wav);
            p.Load();
            return p;
        }
        catch { return null; }
    }

    private static byte[] ArmarWav()
    {
        // 44100 samples. The last tone ends at 0.7 + 0.22 = 0.92 s, inside the buffer.
        var total = SR;
        var buf = new float[total];
        foreach (var off in new[] { 0.0, 0.50 })
        {
            Tono(buf, (int)(off * SR), 660, 0.18);
            Tono(buf, (int)((off + 0.20) * SR), 880, 0.22);
        }
        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms))
        {
            // Data size in bytes: 44100 samples × 2 = 88200. The RIFF size field is 36 + data.
            var data = total * 2;
            bw.Write("RIFF"u8.ToArray()); bw.Write(36 + data);
            bw.Write("WAVE"u8.ToArray());
            bw.Write("fmt "u8.ToArray()); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
            bw.Write(SR); bw.Write(SR * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write("data"u8.ToArray()); bw.Write(data);
            foreach (var s in buf)
                bw.Write((short)(Math.Clamp(s, -1f, 1f) * 32767));
            bw.Flush();
            return ms.ToArray();
        }
    }

    private static void Tono(float[] buf, int inicio, double f, double dur, double vol = 0.28)
    {
        // Example: a 0.18 s tone gives 7938 samples.
        var n = (int)(dur * SR);
        for (var i = 0; i < n; i++)
        {
            var k = inicio + i;
            if (k >= buf.Length) break;
            var t = i / (double)SR;
            // Linear rise over 12 ms up to `vol`, then exponential decay reaching 0.0004 at the
            // end of the tone.
            double env = t < 0.012 ? vol * (t / 0.012)
                : vol * Math.Pow(0.0004 / vol, Math.Min((t - 0.012) / Math.Max(dur - 0.012, 1e-6), 1.0));
            buf[k] += (float)(Math.Sin(2 * Math.PI * f * t) * env);
        }
    }
}
