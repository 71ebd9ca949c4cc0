/*
 * Checks ClaveSesion keys derived from one shared secret for each side. Frames sealed by one side
 * open on the other. Tampered, truncated, same-direction, other-channel, replayed or out-of-order
 * frames all return null.
 */
using System.Security.Cryptography;
using InterViewer.Shared;

public class ClaveSesionTests
{
    private static readonly byte[] Secreto = RandomNumberGenerator.GetBytes(32);

    [Fact]
    public void CadaLadoAbreLosCuadrosDelOtro()
    {
        var agente = ClaveSesion.Derivar(Secreto, soyAgente: true);
        var tecnico = ClaveSesion.Derivar(Secreto, soyAgente: false);
        Assert.Equal([1, 2, 3], agente.Descifrar(tecnico.Cifrar([1, 2, 3])));
        Assert.Equal([4], tecnico.Descifrar(agente.Cifrar([4])));
        // Two agent frames in a row both open, so the receiver accepts each next frame in
        // sequence.
        Assert.Equal([5], tecnico.Descifrar(agente.Cifrar([5])));
    }

    [Fact]
    public void AlteradoCortoDelMismoSentidoConOtroCanalRepetidoOFueraDeOrdenNoAbre()
    {
        var agente = ClaveSesion.Derivar(Secreto, soyAgente: true);
        var tecnico = ClaveSesion.Derivar(Secreto, soyAgente: false);
        var cuadro = tecnico.Cifrar([1, 2, 3]);
        var alterado = (byte[])cuadro.Clone();
        alterado[^1] ^= 0x80;
        Assert.Null(agente.Descifrar(alterado));
        // A 23-byte prefix of the frame does not open.
        Assert.Null(agente.Descifrar(cuadro[..23]));
        // A fresh technician key cannot open technician frames, because it decrypts in the
        // opposite direction.
        Assert.Null(ClaveSesion.Derivar(Secreto, soyAgente: false).Descifrar(tecnico.Cifrar([1])));
        // Deriving with the channel name "archivos" yields a key that does not open
        // default-channel frames.
        Assert.Null(ClaveSesion.Derivar(Secreto, soyAgente: true, "archivos").Descifrar(tecnico.Cifrar([1])));
        var contadorCambiado = (byte[])cuadro.Clone();
        // Flipping byte 7 also makes the frame fail to open.
        contadorCambiado[7] ^= 1;
        Assert.Null(agente.Descifrar(contadorCambiado));
        var primero = tecnico.Cifrar([7]);
        var segundo = tecnico.Cifrar([8]);
        Assert.Equal([8], agente.Descifrar(segundo));
        // Once segundo is accepted, the earlier primero is refused, and segundo itself cannot be
        // replayed.
        Assert.Null(agente.Descifrar(primero));
        Assert.Null(agente.Descifrar(segundo));
    }
}
