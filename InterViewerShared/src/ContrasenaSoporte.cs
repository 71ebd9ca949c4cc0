using System.Security.Cryptography;
using System.Text;

namespace InterViewer.Shared;

public static class ContrasenaSoporte
{
    // Sin los caracteres que se confunden al leerse de viva voz: ni I ni 1,
    // ni O ni 0. Un técnico le dicta esto a un usuario por teléfono.
    private const string Alfabeto = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    public static string Generar(int largo = 6)
    {
        var sb = new StringBuilder(largo);
        for (int i = 0; i < largo; i++)
            sb.Append(Alfabeto[RandomNumberGenerator.GetInt32(Alfabeto.Length)]);
        return sb.ToString();
    }

    public static (byte[] Hash, byte[] Sal) Hashear(string contrasena)
    {
        var sal = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(contrasena), sal,
            Protocolo.IteracionesContrasenaSoporte,
            HashAlgorithmName.SHA256, outputLength: 32);
        return (hash, sal);
    }

    public static string ArchivoDatos => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "InterViewerAgente", "soporte.json");

    /// <summary>
    /// El mismo nombre lo escribe el agente y lo lee el técnico, por eso vive
    /// aquí.
    /// </summary>
    public static string ArchivoPublico => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "InterViewerAgente", "publico", "soporte.json");

    public static string ArchivoPedidoActualizar => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "InterViewerAgente", "pedidos", "buscar-actualizaciones");
}

/// <summary>Lo que viaja del agente al técnico cuando hay sesión. IdPublico y
/// Contrasena son los datos del acceso de soporte (nunca los de Windows);
/// Organizacion, el nombre con el que el servidor puso esta instalación en su
/// lista, y null si la dejó sin nombrar.</summary>
public sealed record DatosSoporte(string IdPublico, string Contrasena, string? Organizacion = null);
