using System.Buffers.Binary;
using System.Text.Json;

namespace InterViewer.Shared;

/// <summary>
/// La configuración viaja como "overlay": bytes añadidos al final del
/// programa. Un PE termina de cargarse en su última sección, así que el
/// código no ve estos datos: solo los lee quien los busca por el final del
/// archivo.
/// </summary>
public sealed record CargaInstalador(
    string Servidor,
    string ClavePublicaServidor,
    string Cliente,
    string Token)
{
    /// Marca al pie de la carga. "IVAGENT1": InterViewer AGENT, formato 1.
    private static readonly byte[] Marca = "IVAGENT1"u8.ToArray();
    private const int MaximoJson = 16 * 1024;

    public byte[] Serializar()
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(this, Protocolo.Json);
        var longitud = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(longitud, json.Length);
        return [.. json, .. longitud, .. Marca];
    }

    /// <summary>
    /// Busca la carga al final del archivo. Devuelve también dónde empieza.
    /// </summary>
    public static (CargaInstalador? Carga, long Inicio) Leer(string archivo)
    {
        using var fs = File.OpenRead(archivo);
        if (fs.Length < 12)
            return (null, fs.Length);

        var pie = new byte[12];
        fs.Seek(-12, SeekOrigin.End);
        fs.ReadExactly(pie);

        if (!pie.AsSpan(4).SequenceEqual(Marca))
            return (null, fs.Length);

        var longitud = BinaryPrimitives.ReadInt32LittleEndian(pie);

        // Un campo escrito por los bytes del propio programa podría dar
        // cualquier número. Se acota antes de reservar la memoria.
        if (longitud <= 0 || longitud > MaximoJson || longitud > fs.Length - 12)
            return (null, fs.Length);

        var inicio = fs.Length - 12 - longitud;
        var json = new byte[longitud];
        fs.Seek(inicio, SeekOrigin.Begin);
        fs.ReadExactly(json);
        return (JsonSerializer.Deserialize<CargaInstalador>(json, Protocolo.Json), inicio);
    }
}
