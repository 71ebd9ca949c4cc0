using System.Buffers.Binary;

namespace InterViewer.Shared;

/// <summary>Clase de un mensaje de la tubería entre sesiones: Control, Texto (payload en JSON UTF-8)
/// o Binario (payload crudo).</summary>
public enum ClaseTuberia : byte { Control = 0, Texto = 1, Binario = 2 }

public static class Tuberia
{
    /// <summary>Tamaño máximo admitido por mensaje. Sobra para un fotograma 1080p JPEG de compresión moderada, y un mensaje
    /// corrupto o hostil no puede pedir un reclamo de memoria arbitrario (un campo falso de 4 GB en el encabezado).</summary>
    public const int Maximo = 8 * 1024 * 1024;

    /// <summary>Escribe un mensaje: encabezado de 5 bytes (largo del payload como int32 LE, luego el byte de clase)
    /// más el payload, y después hace flush.</summary>
    public static async Task EnviarAsync(Stream pipe, ClaseTuberia clase, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        byte[] encabezado = new byte[5];
        BinaryPrimitives.WriteInt32LittleEndian(encabezado, payload.Length);
        encabezado[4] = (byte)clase;
        await pipe.WriteAsync(encabezado, ct);
        await pipe.WriteAsync(payload, ct);
        await pipe.FlushAsync(ct);
    }

    /// <summary>Lee el próximo mensaje, o null si el stream terminó antes de completar el encabezado o el payload. Lanza
    /// <see cref="InvalidDataException"/> ante un largo inválido.</summary>
    public static async Task<(ClaseTuberia Clase, byte[] Payload)?> RecibirAsync(Stream pipe, CancellationToken ct)
    {
        byte[] encabezado = new byte[5];
        if (!await LeerExactoAsync(pipe, encabezado, ct))
            return null;
        int largo = BinaryPrimitives.ReadInt32LittleEndian(encabezado);
        if (largo < 0 || largo > Maximo)
            throw new InvalidDataException("mensaje de tubería inválido");
        byte[] payload = new byte[largo];
        if (!await LeerExactoAsync(pipe, payload, ct))
            return null;
        return ((ClaseTuberia)encabezado[4], payload);
    }

    /// <summary>Lee exactamente buffer.Length bytes. false si el stream terminó antes de completarlos.</summary>
    private static async Task<bool> LeerExactoAsync(Stream pipe, byte[] buffer, CancellationToken ct)
    {
        int leido = 0;
        while (leido < buffer.Length)
        {
            int n = await pipe.ReadAsync(buffer.AsMemory(leido), ct);
            if (n == 0)
                return false;
            leido += n;
        }
        return true;
    }
}
