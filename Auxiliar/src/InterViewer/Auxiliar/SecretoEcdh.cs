using System.Security.Cryptography;

namespace InterViewer.Auxiliar;

/// <summary>Acuerdo ECDH con la clave pública del otro extremo (SPKI). Desde Windows 10 lo
/// deriva el sistema; en versiones anteriores se calcula con BouncyCastle sobre P-256 y se
/// devuelve en 32 bytes.</summary>
internal static class SecretoEcdh
{
    public static byte[] Calcular(ECDiffieHellman propio, byte[] otraPublicaSpki)
    {
        using var remoto = ECDiffieHellman.Create();
        remoto.ImportSubjectPublicKeyInfo(otraPublicaSpki, out _);

        if (Environment.OSVersion.Version.Major >= 10)
            return propio.DeriveRawSecretAgreement(remoto.PublicKey);

        var curva = Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByName("P-256");
        var dominio = new Org.BouncyCastle.Crypto.Parameters.ECDomainParameters(curva.Curve, curva.G, curva.N, curva.H, curva.GetSeed());
        var privado = new Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters(
            new Org.BouncyCastle.Math.BigInteger(1, propio.ExportParameters(true).D), dominio);
        var punto = remoto.ExportParameters(false).Q;
        var publico = new Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters(
            curva.Curve.CreatePoint(new Org.BouncyCastle.Math.BigInteger(1, punto.X), new Org.BouncyCastle.Math.BigInteger(1, punto.Y)), dominio);
        var acuerdo = new Org.BouncyCastle.Crypto.Agreement.ECDHBasicAgreement();
        acuerdo.Init(privado);
        return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, acuerdo.CalculateAgreement(publico));
    }
}
