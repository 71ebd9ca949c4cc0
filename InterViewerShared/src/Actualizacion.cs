using System.Security.Cryptography;
using System.Text;

namespace InterViewer.Shared;

/// <summary>Metadatos de un paquete de actualización del agente.<para/><paramref name="Version"/> es el
/// tag (<c>app-1.x.y</c>); <paramref name="Sha256"/> y <paramref name="Tamano"/> describen el paquete.
/// Composición de la firma: «interviewer-agente:v1:{Version}:{Sha256}:{Tamano}»</summary>
public sealed record ManifiestoActualizacion(string Version, string Sha256, long Tamano, string Fecha)
{
    public byte[] ParaFirmar() => Encoding.UTF8.GetBytes($"interviewer-agente:v1:{Version}:{Sha256}:{Tamano}");

    /// <summary>El tag se normaliza quitando <c>app-</c> y se compara como <see cref="System.Version"/>; nunca como texto.</summary>
    public System.Version? VersionNumero() =>
        System.Version.TryParse(Version.StartsWith(PrefijoApp, StringComparison.Ordinal) ? Version[PrefijoApp.Length..] : Version, out var v) ? v : null;

    public const string PrefijoApp = "app-";
}

public sealed record ManifiestoFirmado(ManifiestoActualizacion Manifiesto, string Firma)
{
    // ECDSA P-256 SubjectPublicKeyInfo, Base64.
    private const string ClavePublicaB64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEImfcz5+g1seLG3MXs3Ohd46Eyb32M3p6K1/nvv7WaP2g6NpIYdFXTrW1d2KwYaOK2HQ2aJLSKOaD/MvjgA0QfA==";

    public bool FirmaValida()
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ClavePublicaB64), out _);
            return ecdsa.VerifyData(Manifiesto.ParaFirmar(), Convert.FromBase64String(Firma), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }
}
