/*
 * Issues, checks and screens session tokens. Firmar serializes the record to JSON, signs those
 * bytes with ECDSA, and joins both parts in base64url with a dot. Verificar reverses this and
 * checks the signature, the device and the expiry. VerificadorSesion does no cryptography, so
 * Evaluar relies on a token already returned by Verificar. Evaluar compares the v2 identity and
 * photo hashes with the start message, and ClaveCoincide checks the ECDH key that is presented
 * later. RegistroTokens rejects a session id that is reused within its retention window.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InterViewer.Shared;

public sealed record TokenSesion(
    Guid SesionId,
    Guid EquipoId,
    Permisos Permisos,
    long VenceUnixMs,
    int Version = 1,
    bool PedirAceptacion = false,
    string TecnicoHash = "",
    string FotoHash = "",
    string ClaveTecnicoHash = "")
{
    public const int SegundosValido = 60;
    /// <summary>
    /// Tokens below this version skip the identity, photo and key checks in Evaluar.
    /// </summary>
    public const int VersionActual = 2;

    /// <summary>
    /// The newline separators keep field boundaries distinct as long as no field itself contains a
    /// newline.
    /// </summary>
    public static string HashTecnico(string tecnico, string nombre, string organizacion) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{tecnico}\n{nombre}\n{organizacion}")));

    /// <summary>
    /// A null or empty photo hashes to an empty string, so a token without a photo matches a
    /// message whose photo is missing or is not valid base64.
    /// </summary>
    public static string HashFoto(byte[]? foto) =>
        foto is { Length: > 0 } ? Convert.ToHexStringLower(SHA256.HashData(foto)) : "";

    public static string HashClave(byte[] spki) => Convert.ToHexStringLower(SHA256.HashData(spki));

    public string Firmar(ECDsa claveServidor)
    {
        // The exact serialized bytes are signed, and Verificar deserializes those same bytes
        // rather than serializing again.
        var c = JsonSerializer.SerializeToUtf8Bytes(this, Protocolo.Json);
        // The signature uses the fixed-length r||s format rather than DER, and the verifier must
        // use the same format.
        var f = claveServidor.SignData(c, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return B64Url(c) + "." + B64Url(f);
    }

    public static TokenSesion? Verificar(string token, byte[] clavePublicaServidor,
        Guid equipoEsperado, long ahoraUnixMs)
    {
        // The length cap is applied before any decoding work is done.
        if (string.IsNullOrEmpty(token) || token.Length > 1024) return null;
        var p = token.IndexOf('.');
        // This rejects a token with no dot or an empty payload, since base64url output never
        // contains a dot.
        if (p <= 0) return null;
        try
        {
            var c = DeB64Url(token[..p]);
            var f = DeB64Url(token[(p + 1)..]);
            using var p256 = ECDsa.Create();
            p256.ImportSubjectPublicKeyInfo(clavePublicaServidor, out _);
            if (!p256.VerifyData(c, f, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return null;
            var t = JsonSerializer.Deserialize<TokenSesion>(c, Protocolo.Json);
            // A token whose VenceUnixMs equals ahoraUnixMs still passes, and the expiry is judged
            // against the clock the caller passes in.
            if (t is null || t.EquipoId != equipoEsperado || t.VenceUnixMs < ahoraUnixMs) return null;
            return t;
        }
        catch (Exception e) when (e is CryptographicException or FormatException or JsonException)
        {
            return null;
        }
    }

    private static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] DeB64Url(string s)
    {
        var d = s.Replace('-', '+').Replace('_', '/');
        // For example, a string of length 6 gets (4 - 2) % 4 = 2 padding characters, while a
        // string of length 8 gets none.
        return Convert.FromBase64String(d.PadRight(d.Length + (4 - d.Length % 4) % 4, '='));
    }
}

public sealed record DecisionSesion(
    bool Aceptada,
    Permisos Permisos,
    bool PedirAceptacion,
    string ClaveTecnicoHash,
    string Motivo = "")
{
    public static DecisionSesion Rechazar(string motivo) =>
        new(false, Permisos.Ninguno, false, "", motivo);
}

/// <summary>
/// Verificación pura (sin crypto) del token v2 contra los datos de la sesión.
/// </summary>
public static class VerificadorSesion
{
    public static DecisionSesion Evaluar(IniciarSesion m, TokenSesion t)
    {
        if (t.SesionId != m.SesionId)
            return DecisionSesion.Rechazar($"el token es de otra sesión ({t.SesionId})");

        // A v1 token is accepted with the message's own permissions, and its empty key hash makes
        // ClaveCoincide return true.
        if (t.Version < TokenSesion.VersionActual)
            return new DecisionSesion(true, m.Permisos, m.PedirAceptacion, "");

        // HashTecnico yields lowercase hex and this comparison is ordinal, so an uppercase
        // TecnicoHash is rejected.
        if (TokenSesion.HashTecnico(m.Tecnico, m.TecnicoNombre, m.Organizacion) != t.TecnicoHash)
            return DecisionSesion.Rechazar("la identidad del técnico no coincide con la firmada");

        var foto = FotoBytes(m.FotoTecnico);
        if (TokenSesion.HashFoto(foto) != t.FotoHash)
            return DecisionSesion.Rechazar("la foto del técnico no coincide con la firmada");

        // For v2, the permissions and the acceptance flag come from the signed token, not from the
        // message.
        return new DecisionSesion(true, t.Permisos, t.PedirAceptacion, t.ClaveTecnicoHash);
    }

    public static byte[]? FotoBytes(string? base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        try { return Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
    }

    /// <summary>True si no hay clave firmada (sesión v1) o su hash coincide con la clave presentada.</summary>
    public static bool ClaveCoincide(string ecdhPublicaB64, string hashFirmado)
    {
        if (string.IsNullOrEmpty(hashFirmado)) return true;
        string hash;
        // Invalid base64 counts as a mismatch instead of throwing.
        try { hash = TokenSesion.HashClave(Convert.FromBase64String(ecdhPublicaB64)); }
        catch (FormatException) { return false; }
        return string.Equals(hash, hashFirmado, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Anti-replay en memoria: recuerda qué sesiones ya se usaron durante la
/// ventana de retención. El token caduca pronto, así que la memoria queda acotada.
/// </summary>
public sealed class RegistroTokens
{
    /// <summary>
    /// Maps each session id to the time it was first used.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, DateTime> _usados = new();
    private readonly TimeSpan _retencion;

    public RegistroTokens(TimeSpan? retencion = null) =>
        _retencion = retencion ?? TimeSpan.FromMinutes(5);

    /// <summary>Devuelve false si la sesión ya se había usado.</summary>
    public bool MarcarUso(Guid sesionId) => MarcarUso(sesionId, DateTime.UtcNow);

    /// <summary>Para tests: permite alterar el reloj.</summary>
    public bool MarcarUso(Guid sesionId, DateTime ahora)
    {
        // Expired entries are pruned on every call, which costs time proportional to the entries
        // held.
        foreach (var (k, v) in _usados)
            if (ahora - v > _retencion) _usados.TryRemove(k, out _);
        // TryAdd is atomic, so only one of two concurrent calls for the same id returns true. With
        // a 5-minute retention, an id first used at t is accepted again at t+6 min.
        return _usados.TryAdd(sesionId, ahora);
    }
}
