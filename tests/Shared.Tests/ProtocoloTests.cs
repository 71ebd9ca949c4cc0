/*
 * Checks JSON round trips of polymorphic Mensaje records through Protocolo.Json, and ECDSA P-256
 * signing and verification over the byte strings Protocolo builds for each purpose. In every case
 * the test checks, a signature made for another purpose, device, session or key does not verify,
 * and malformed signatures or keys give false rather than an exception.
 */
using System.Security.Cryptography;
using System.Text.Json;
using InterViewer.Shared;

public class ProtocoloTests
{
    [Fact]
    public void UnMensajeIdaYVueltaPorProtocoloJsonConSuTipo()
    {
        Mensaje m = new IniciarSesion(Guid.NewGuid(), "tok", Permisos.VerPantalla | Permisos.Chat, true, "ana", "Ana Pérez");
        var json = JsonSerializer.Serialize(m, Protocolo.Json);
        // The discriminator "tipo" is written, so deserialising as the base Mensaje restores an
        // equal concrete record.
        Assert.Contains("\"tipo\":\"iniciarSesion\"", json);
        Assert.Equal(m, JsonSerializer.Deserialize<Mensaje>(json, Protocolo.Json));
        Assert.Equal(new Bienvenido("f", EstadoEquipo.Activo, "123"),
            JsonSerializer.Deserialize<Mensaje>(JsonSerializer.Serialize<Mensaje>(new Bienvenido("f", EstadoEquipo.Activo, "123"), Protocolo.Json), Protocolo.Json));
    }

    [Fact]
    public void LaFirmaValeSoloParaSuEquipoSuDominioYSuClave()
    {
        using var clave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otra = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publica = clave.ExportSubjectPublicKeyInfo();
        var equipo = Guid.NewGuid();
        var desafio = Protocolo.NuevoDesafio();
        // Firmar returns the signature as text, and Verificar checks it against the public key in
        // SubjectPublicKeyInfo form.
        var firma = Protocolo.Firmar(clave, Protocolo.DatosFirmaAgente(equipo, desafio));

        Assert.True(Protocolo.Verificar(publica, Protocolo.DatosFirmaAgente(equipo, desafio), firma));
        Assert.False(Protocolo.Verificar(publica, Protocolo.DatosFirmaAgente(Guid.NewGuid(), desafio), firma));
        // The same device and challenge under the server's purpose does not verify.
        Assert.False(Protocolo.Verificar(publica, Protocolo.DatosFirmaServidor(equipo, desafio), firma));
        Assert.False(Protocolo.Verificar(otra.ExportSubjectPublicKeyInfo(), Protocolo.DatosFirmaAgente(equipo, desafio), firma));

        var clavePublica = RandomNumberGenerator.GetBytes(65);
        var sesion = Guid.NewGuid();
        Assert.True(Protocolo.Verificar(publica, Protocolo.DatosClaveSesion(sesion, clavePublica),
            Protocolo.Firmar(clave, Protocolo.DatosClaveSesion(sesion, clavePublica))));
        // A signature over enrollment data for the same session and key does not verify as
        // session-key data.
        Assert.False(Protocolo.Verificar(publica, Protocolo.DatosClaveSesion(sesion, clavePublica),
            Protocolo.Firmar(clave, Protocolo.DatosFirmaEnrolamiento(sesion, "123", clavePublica))));
    }

    [Fact]
    public void UnaFirmaLargaMalFormadaOConClaveQueNoEsP256NoVale()
    {
        using var clave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var datos = Protocolo.DatosFirmaDesinstalacion(Guid.NewGuid(), "2026-12-18T00:00:00Z");
        var publica = clave.ExportSubjectPublicKeyInfo();
        // 204 base64 characters decode to 153 bytes, longer than a P-256 signature, and the check
        // returns false.
        Assert.False(Protocolo.Verificar(publica, datos, new string('A', 204)));
        Assert.False(Protocolo.Verificar(publica, datos, "no es base64!"));
        Assert.False(Protocolo.Verificar(publica, datos, ""));
        // Three bytes are not a valid public key, and the result is false.
        Assert.False(Protocolo.Verificar([1, 2, 3], datos, Protocolo.Firmar(clave, datos)));

        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        // A P-384 key is refused even with a signature it made itself.
        Assert.False(Protocolo.Verificar(p384.ExportSubjectPublicKeyInfo(), datos, Protocolo.Firmar(p384, datos)));
    }
}
