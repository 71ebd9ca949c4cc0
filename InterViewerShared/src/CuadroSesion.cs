/*
 * Builds session payloads as byte arrays and reads back their 16-bit fields. Each builder writes a
 * one-byte type, then fixed-size fields big-endian, then any variable part (UTF-8 text, JSON, JPEG
 * or video bytes). That last part runs to the end of the array with no length prefix. Some types
 * are named constants here, while other builders write their type byte as a literal, so a new type
 * value must be checked against both.
 */
namespace InterViewer.Shared;

/// <summary>Construcción y lectura de los cuadros del canal de sesión. Pura: sin
/// Windows ni red, así la comparten agente y técnico y se prueba sin ninguna de las dos.
/// Cada cuadro empieza por un byte de tipo.</summary>
public static class CuadroSesion
{
    /// <summary>Índice de pantalla que indica que no hay pantalla extra.</summary>
    public const byte SinPantallaExtra = 255;

    public const byte TipoEscala              = 8;  // [t][nivel]
    public const byte TipoCrearCarpeta        = 27; // [t][JSON {padre, nombre}]
    public const byte TipoTrozoArchivo        = 28; // [t][id 16][datos]
    public const byte TipoActivarTandas       = 54;
    public const byte TipoConfirmarTanda      = 55;
    public const byte TipoFinTanda            = 56; // [t][tanda u16]
    public const byte TipoActivarVideo        = 57;
    public const byte TipoVideo               = 58; // [t][clave u8][ancho u16][alto u16][H.264...]
    public const byte TipoCapturaCompatible   = 59;
    public const byte TipoChat                = 60; // [t][clase: 0 texto, 1 imagen, 2 nota de voz][datos]
    public const byte TipoAudio               = 61; // [t][1|0] pedido; [t][PCM 16 bits mono 16 kHz] trama de 20 ms

    /// <summary>
    /// Only the low 16 bits survive, so tanda 300 gives [56, 0x01, 0x2C].
    /// </summary>
    public static byte[] FinTanda(ushort tanda) => [TipoFinTanda, (byte)(tanda >> 8), (byte)tanda];

    /// <summary>
    /// Width and height are cut to 16 bits big-endian, so 1920 becomes 0x07, 0x80. The encoded
    /// stream starts at byte 6.
    /// </summary>
    public static byte[] Video(bool clave, int ancho, int alto, byte[] datos) =>
        [TipoVideo, (byte)(clave ? 1 : 0), (byte)(ancho >> 8), (byte)ancho, (byte)(alto >> 8), (byte)alto, .. datos];

    /// <summary>
    /// Type 0 carries a whole image for screen indice, and the index is cast to a single byte.
    /// KeyframeExtra (31) uses the same layout.
    /// </summary>
    public static byte[] Keyframe(int indice, int ancho, int alto, byte[] jpeg)
        => [0, (byte)indice, (byte)(ancho >> 8), (byte)ancho, (byte)(alto >> 8), (byte)alto, .. jpeg];

    /// <summary>
    /// Type 1 carries a patch: x, y, width and height as four big-endian 16-bit fields, then the
    /// JPEG from byte 9. RegionExtra (32) adds the screen index after the type byte.
    /// </summary>
    public static byte[] Region(int x, int y, int ancho, int alto, byte[] jpeg)
        => [1, (byte)(x >> 8), (byte)x, (byte)(y >> 8), (byte)y, (byte)(ancho >> 8), (byte)ancho, (byte)(alto >> 8), (byte)alto, .. jpeg];

    public static byte[] KeyframeExtra(int indice, int ancho, int alto, byte[] jpeg)
        => [31, (byte)indice, (byte)(ancho >> 8), (byte)ancho, (byte)(alto >> 8), (byte)alto, .. jpeg];

    public static byte[] RegionExtra(int indice, int x, int y, int ancho, int alto, byte[] jpeg)
        => [32, (byte)indice, (byte)(x >> 8), (byte)x, (byte)(y >> 8), (byte)y, (byte)(ancho >> 8), (byte)ancho, (byte)(alto >> 8), (byte)alto, .. jpeg];

    public static byte[] CambiarMonitor(int indice) => [2, (byte)indice];

    public static byte[] Calidad(int nivel) => [3, (byte)nivel];

    public static byte[] MouseMover(int x, int y)
        => [4, (byte)(x >> 8), (byte)x, (byte)(y >> 8), (byte)y];

    public static byte[] MouseBoton(int boton, bool abajo) => [5, (byte)boton, (byte)(abajo ? 1 : 0)];

    /// <summary>
    /// A negative delta is kept in two's complement: -120 writes 0xFF, 0x88, which S16 reads back
    /// as -120 and U16 as 65416.
    /// </summary>
    public static byte[] Rueda(int delta) => [6, (byte)(delta >> 8), (byte)delta];

    /// <summary>
    /// The layout is [7][down flag][scancode 16 bits big-endian][extended flag].
    /// </summary>
    public static byte[] Tecla(bool abajo, int scancode, bool extendida)
        => [7, (byte)(abajo ? 1 : 0), (byte)(scancode >> 8), (byte)scancode, (byte)(extendida ? 1 : 0)];

    public static byte[] Portapapeles(string texto)
    {
        var d = System.Text.Encoding.UTF8.GetBytes(texto);
        // The text runs from byte 1 to the end with no length field, so an empty string yields
        // just the type byte.
        var pk = new byte[1 + d.Length]; int i = 0; pk[i++] = 20; d.CopyTo(pk, i); i += d.Length; return pk;
    }

    public static byte[] SalidaTerminal(bool error, string texto)
    {
        var d = System.Text.Encoding.UTF8.GetBytes(texto);
        // The layout is [44][1 for error output, else 0][UTF-8 text].
        var pk = new byte[2 + d.Length]; int i = 0; pk[i++] = 44; pk[i++] = (byte)(error ? 1 : 0); d.CopyTo(pk, i);
        return pk;
    }

    public static byte[] CompletadoTerminal(string json)
    {
        var d = System.Text.Encoding.UTF8.GetBytes(json);
        var pk = new byte[1 + d.Length]; int i = 0; pk[i++] = 46; d.CopyTo(pk, i); return pk;
    }

    public static byte[] EstadoTerminal(bool abierto, string? mensaje = null)
    {
        // The payload is a JSON object with the fields abierto and mensaje, serialized with the
        // shared Protocolo.Json options.
        var d = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { abierto, mensaje }, Protocolo.Json);
        var pk = new byte[1 + d.Length]; int i = 0; pk[i++] = 45; d.CopyTo(pk, i); return pk;
    }

    public static byte[] FocoTexto(bool hayCampo) => [47, (byte)(hayCampo ? 1 : 0)];

    /// <summary>
    /// Only the low 16 bits of id are kept.
    /// </summary>
    public static byte[] Pong(int id) => [50, (byte)(id >> 8), (byte)id];

    public static byte[] CarpetaPegado(string ruta)
    {
        var d = System.Text.Encoding.UTF8.GetBytes(ruta);
        var pk = new byte[1 + d.Length]; int i = 0; pk[i++] = 36; d.CopyTo(pk, i); return pk;
    }

    public static byte[] ArchivosCopiados(string json)
    {
        var d = System.Text.Encoding.UTF8.GetBytes(json);
        var pk = new byte[1 + d.Length]; int i = 0; pk[i++] = 37; d.CopyTo(pk, i); return pk;
    }

    public static byte[] ImagenCopiada(string json)
    {
        var d = System.Text.Encoding.UTF8.GetBytes(json);
        var pk = new byte[1 + d.Length]; int i = 0; pk[i++] = 38; d.CopyTo(pk, i); return pk;
    }

    public static byte[] ArchivoGuardado(string ruta)
    {
        var d = System.Text.Encoding.UTF8.GetBytes(ruta);
        var pk = new byte[1 + d.Length]; int i = 0; pk[i++] = 21; d.CopyTo(pk, i); return pk;
    }

    public static byte[] OffsetArchivo(byte[] transferId, long offset)
    {
        // The id length is taken from the array itself. The offset is then written by hand as 8
        // bytes, most significant first.
        var pk = new byte[1 + transferId.Length + 8]; int i = 0; pk[i++] = 22;
        transferId.CopyTo(pk, i); i += transferId.Length;
        pk[i++] = (byte)(offset >> 56); pk[i++] = (byte)(offset >> 48); pk[i++] = (byte)(offset >> 40); pk[i++] = (byte)(offset >> 32);
        pk[i++] = (byte)(offset >> 24); pk[i++] = (byte)(offset >> 16); pk[i++] = (byte)(offset >> 8);  pk[i++] = (byte)offset;
        return pk;
    }
    public static byte[] Listado(string json)
    {
        var d = System.Text.Encoding.UTF8.GetBytes(json);
        var pk = new byte[1 + d.Length]; int i = 0; pk[i++] = 23; d.CopyTo(pk, i); return pk;
    }
    public static byte[] DescargaInfo(byte[] transferId, bool ok, long tam)
    {
        // The frame is a fixed 26 bytes: [24][id 16][ok][size as i64 big-endian], with the id
        // occupying 16 bytes.
        var pk = new byte[1 + 16 + 1 + 8]; int i = 0; pk[i++] = 24;
        transferId.CopyTo(pk, i); i += 16; pk[i++] = (byte)(ok ? 1 : 0);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(pk.AsSpan(i), tam);
        return pk;
    }
    public static byte[] DescargaTrozo(byte[] transferId, long offset, byte[] datos, int len)
    {
        var pk = new byte[1 + 16 + 8 + len]; int i = 0; pk[i++] = 25;
        transferId.CopyTo(pk, i); i += 16;
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(pk.AsSpan(i), offset); i += 8;
        // Only the first len bytes of datos are copied, so a larger reused read buffer can be
        // passed together with the count actually read.
        Array.Copy(datos, 0, pk, i, len);
        return pk;
    }
    public static byte[] DescargaFin(byte[] transferId, bool ok)
    {
        // The ok flag comes after the id, so it is always the last byte of the frame.
        var pk = new byte[2 + transferId.Length]; int i = 0; pk[i++] = 26;
        transferId.CopyTo(pk, i); i += transferId.Length; pk[i++] = (byte)(ok ? 1 : 0);
        return pk;
    }

    // Lectura big-endian de los campos de 16 bits del cabecero.
    public static int U16(ReadOnlySpan<byte> b, int i) => (b[i] << 8) | b[i + 1];
    /// <summary>
    /// This reads the same two bytes as U16 but reinterprets them as signed, for fields such as the
    /// wheel delta.
    /// </summary>
    public static short S16(ReadOnlySpan<byte> b, int i) => (short)((b[i] << 8) | b[i + 1]);
}
