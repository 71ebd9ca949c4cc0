/*
 * Keeps one AES-GCM key, nonce prefix and counter per direction, all derived from a shared secret.
 * The role flag in Derivar swaps send and receive, so each side's send key and prefix equal the
 * other side's receive key and prefix. Cifrar stamps each frame with the next send counter, and
 * Descifrar checks it against the receive mark.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace InterViewer.Shared;

/// <summary>Cifrado AES-GCM del canal de sesión con claves derivadas por HKDF de un
/// secreto compartido. Clave y prefijo de nonce distintos por sentido: el nonce va
/// [prefijo 4 bytes][contador u64], así no se repite ningún par (clave, nonce). Al recibir solo se
/// admite un contador mayor que el último abierto: un cuadro repetido o fuera de orden no abre.</summary>
public sealed class ClaveSesion
{
    private readonly byte[] _claveEnvio, _claveRecepcion;
    private readonly byte[] _prefijoEnvio, _prefijoRecepcion;
    private ulong _contadorEnvio, _contadorRecepcion;

    private ClaveSesion(byte[] envio, byte[] recepcion, byte[] prefijoEnvio, byte[] prefijoRecepcion)
    { _claveEnvio = envio; _claveRecepcion = recepcion; _prefijoEnvio = prefijoEnvio; _prefijoRecepcion = prefijoRecepcion; }

    public static ClaveSesion Derivar(byte[] secretoCompartido, bool soyAgente)
        => Derivar(secretoCompartido, soyAgente, "sesion");
    public static ClaveSesion Derivar(byte[] secretoCompartido, bool soyAgente, string canal)
    {
        byte[] Clave(string etiqueta)
            => HKDF.DeriveKey(HashAlgorithmName.SHA256, secretoCompartido, 32, info: System.Text.Encoding.ASCII.GetBytes(etiqueta));
        // The labels contain the channel name, so another canal on the same secret yields
        // unrelated keys and prefixes.
        var (etAgente, etTecnico, noncePrefijo, noncePrefAgente) = canal == "sesion"
            ? ("interviewer-sesion-a-agente", "interviewer-sesion-a-tecnico", "nonce-a-agente", "nonce-a-tecnico")
            : ($"interviewer-{canal}-a-agente", $"interviewer-{canal}-a-tecnico", $"nonce-{canal}-a-agente", $"nonce-{canal}-a-tecnico");
        var a = Clave(etAgente);
        var b = Clave(etTecnico);
        var pa = HKDF.DeriveKey(HashAlgorithmName.SHA256, secretoCompartido, 4, info: System.Text.Encoding.ASCII.GetBytes(noncePrefijo));
        var pt = HKDF.DeriveKey(HashAlgorithmName.SHA256, secretoCompartido, 4, info: System.Text.Encoding.ASCII.GetBytes(noncePrefAgente));
        // The agent sends with the technician-bound key and prefix, and the technician does the
        // opposite, so each side opens what the other seals.
        return soyAgente ? new ClaveSesion(b, a, pt, pa) : new ClaveSesion(a, b, pa, pt);
    }

    public byte[] Cifrar(ReadOnlySpan<byte> claro)
    {
        var contador = _contadorEnvio++;
        // A frame is [counter 8 bytes big-endian][tag 16][ciphertext], so 5 plaintext bytes give a
        // 29-byte frame. The counter travels in clear but feeds the nonce, so altering it makes
        // the tag check fail.
        var cuadro = new byte[8 + 16 + claro.Length];
        BinaryPrimitives.WriteUInt64BigEndian(cuadro, contador);
        var nonce = Nonce(_prefijoEnvio, contador);
        using var aes = new AesGcm(_claveEnvio, 16);
        aes.Encrypt(nonce, claro, cuadro.AsSpan(24), cuadro.AsSpan(8, 16));
        return cuadro;
    }

    public byte[]? Descifrar(ReadOnlySpan<byte> cuadro)
    {
        if (cuadro.Length < 8 + 16) return null;
        var contador = BinaryPrimitives.ReadUInt64BigEndian(cuadro);
        // A counter equal to the expected one is accepted and gaps are allowed: after 2 opens, 5
        // still opens, and then 3 and 4 are refused.
        if (contador < _contadorRecepcion) return null;
        var nonce = Nonce(_prefijoRecepcion, contador);
        var claro = new byte[cuadro.Length - 24];
        try
        {
            using var aes = new AesGcm(_claveRecepcion, 16);
            aes.Decrypt(nonce, cuadro.Slice(24), cuadro.Slice(8, 16), claro);
            // The receive mark moves only after the tag verifies, so a forged frame cannot push it
            // forward.
            _contadorRecepcion = contador + 1;
            return claro;
        }
        catch (AuthenticationTagMismatchException) { return null; }
    }

    private static byte[] Nonce(byte[] prefijo, ulong contador)
    {
        // Counter 1 with prefix P gives P followed by 00 00 00 00 00 00 00 01, the 12 bytes
        // AES-GCM takes.
        var nonce = new byte[12];
        prefijo.CopyTo(nonce, 0);
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), contador);
        return nonce;
    }
}
