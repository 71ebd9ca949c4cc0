using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InterViewer.Shared;

public static class Protocolo
{
    public const int Version = 1;

    /// Cadencia del latido.
    public static readonly TimeSpan IntervaloLatido = TimeSpan.FromSeconds(30);

    /// Cadencia del inventario del equipo.
    public static readonly TimeSpan IntervaloInventario = TimeSpan.FromHours(6);

    /// El agente re-desafía su firma de equipo con esta cadencia.
    public static readonly TimeSpan IntervaloReautenticacion = TimeSpan.FromHours(1);

    public const string RutaWebSocket = "/agente/ws";
    public const string RutaEnrolar = "/agente/enrolar";

    public const string RutaRegistroGeneral = "/agente/registrar";

    public const string RutaDesafioRegistro = "/agente/registrar/desafio";

    /// Lo que un agente que no figura recibe en vez de la carga.
    public const string MotivoEquipoDesconocido = "equipo desconocido";

    public const string RutaDesinstalado = "/agente/desinstalado";

    /// <summary>
    /// Iteraciones PBKDF2 de la contraseña de soporte: se guarda solo su
    /// derivación.
    /// </summary>
    public const int IteracionesContrasenaSoporte = 100_000;
    public const int SegundosCartelRegistro = 180;
    public const string RutaSesion = "/agente/sesion";

    public const string RutaArchivos = "/agente/archivos";

    public const int TamanoMaximoMensaje = 256 * 1024;

    // --- Desinstalación ---

    /// <summary>
    /// Dominio de la firma de desinstalación. El desafío de enrol es de un
    /// solo uso y éste tiene que poder reenviarse si la llamada no cuela, así
    /// que el reloj es lo que caduca la orden.
    /// </summary>
    public static byte[] DatosFirmaDesinstalacion(Guid equipoId, string cuando)
        => System.Text.Encoding.UTF8.GetBytes($"interviewer-desinstalar:v1:{equipoId:D}:{cuando}");

    // --- Firmas del intercambio (dominio v1) ---

    // Vinculadas al dominio y al equipo para que no se puedan reutilizar en
    // otra versión del protocolo ni replayar una firma de un equipo a otro.
    public static byte[] DatosFirmaAgente(Guid equipoId, string desafioServidor)
        => System.Text.Encoding.UTF8.GetBytes($"interviewer-agente:v1:{equipoId:D}:{desafioServidor}");

    public static byte[] DatosFirmaServidor(Guid equipoId, string desafioAgente)
        => System.Text.Encoding.UTF8.GetBytes($"interviewer-servidor:v1:{equipoId:D}:{desafioAgente}");

    public static byte[] DatosFirmaEnrolamiento(Guid equipoId, string idPublico, byte[] clavePublicaAgente)
        => System.Text.Encoding.UTF8.GetBytes(
            $"interviewer-enrolamiento:v1:{equipoId:D}:{idPublico}:" +
            $"{Convert.ToHexStringLower(SHA256.HashData(clavePublicaAgente))}");

    /// <summary>
    /// Lo que el servidor firma cuando un agente pide figurar. La clave
    /// pública va por su hash, lo mismo que en los demás dominios de firma.
    /// </summary>
    public static byte[] DatosFirmaRegistro(byte[] clavePublicaAgente, string desafioServidor)
        => System.Text.Encoding.UTF8.GetBytes(
            $"interviewer-registro:v1:{Convert.ToHexStringLower(SHA256.HashData(clavePublicaAgente))}:{desafioServidor}");

    public static byte[] DatosSesionAgente(Guid sesionId, Guid equipoId)
        => System.Text.Encoding.UTF8.GetBytes($"interviewer-sesion-agente:v1:{sesionId:D}:{equipoId:D}");

    /// <summary>
    /// Cubre la clave ECDH pública del agente: sin esto un MITM podría
    /// sustituirla por la suya.
    /// </summary>
    public static byte[] DatosClaveSesion(Guid sesionId, byte[] ecdhPublicaAgente)
        => System.Text.Encoding.UTF8.GetBytes(
            $"interviewer-clave-sesion:v1:{sesionId:D}:{Convert.ToHexStringLower(SHA256.HashData(ecdhPublicaAgente))}");

    /// <summary>32 bytes aleatorios, uso único. Se genera por enrol y por
    /// intercambio de sesión.</summary>
    public static string NuevoDesafio() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// ES256 sobre P-256: IEEE P1363 de 64 bytes fijos. DER variaría en longitud
    /// con el signo y rompería verificaciones en otras plataformas.
    public static string Firmar(ECDsa clave, byte[] datos)
        => Convert.ToBase64String(clave.SignData(
            datos, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    public static bool Verificar(byte[] clavePublicaSpki, byte[] datos, string firmaBase64)
    {
        if (string.IsNullOrEmpty(firmaBase64) || firmaBase64.Length > 200)
            return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(clavePublicaSpki, out _);
            // Solo se aceptan claves P-256.
            return ecdsa.KeySize == 256
                && ecdsa.VerifyData(datos, Convert.FromBase64String(firmaBase64),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (
            ex is CryptographicException or FormatException) { return false; }
    }

    /// <summary>
    /// MaxDepth explícito: System.Text.Json ya tiene un límite por defecto de 64,
    /// pero lo fijamos aquí para que el contrato binario sea reproducible en
    /// cualquier par de versiones del runtime y no dependa de cambios futuros.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
        Converters = { new JsonStringEnumConverter() },
    };
}
