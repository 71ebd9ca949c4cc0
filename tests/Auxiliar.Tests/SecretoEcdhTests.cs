/*
 * Checks that SecretoEcdh.Calcular, given its own P-256 key and the peer's SubjectPublicKeyInfo
 * bytes, returns the same 32-byte raw agreement the peer derives with DeriveRawSecretAgreement.
 */
using System.Security.Cryptography;
using InterViewer.Auxiliar;

public class SecretoEcdhTests
{
    [Fact]
    public void ElSecretoCoincideConElDelOtroLado()
    {
        using var propio = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var otro = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var secreto = SecretoEcdh.Calcular(propio, otro.ExportSubjectPublicKeyInfo());
        Assert.Equal(otro.DeriveRawSecretAgreement(propio.PublicKey), secreto);
        Assert.Equal(32, secreto.Length);
    }
}
