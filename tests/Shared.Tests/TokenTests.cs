using System.Security.Cryptography;
using System.Text;
using InterViewer.Shared;

public class TokenTests
{
    /// <summary>
    /// One P-256 key shared by every test. It signs tokens, and its exported public key is what
    /// verification checks against.
    /// </summary>
    private static readonly ECDsa Servidor = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// A fixed "now" is passed in explicitly, so expiry checks never depend on the wall clock.
    /// Expiries are written as offsets from it.
    /// </summary>
    private static readonly long Ahora = 1_800_000_000_000;

    [Fact]
    public void UnTokenFirmadoSeVerificaConSusDatos()
    {
        // The expiry is 60_000 after Ahora, so verifying at Ahora must succeed and return a record
        // equal to the one that was signed.
        var t = new TokenSesion(Guid.NewGuid(), Guid.NewGuid(), Permisos.VerPantalla | Permisos.Controlar, Ahora + 60_000, TokenSesion.VersionActual);
        Assert.Equal(t, TokenSesion.Verificar(t.Firmar(Servidor), Servidor.ExportSubjectPublicKeyInfo(), t.EquipoId, Ahora));
    }

    [Fact]
    public void VencidoDeOtroEquipoAlteradoOMalFormadoDaNull()
    {
        var publica = Servidor.ExportSubjectPublicKeyInfo();
        var t = new TokenSesion(Guid.NewGuid(), Guid.NewGuid(), Permisos.VerPantalla, Ahora);
        var firmado = t.Firmar(Servidor);
        // This token expires exactly at Ahora, so checking one unit later must already be refused.
        Assert.Null(TokenSesion.Verificar(firmado, publica, t.EquipoId, Ahora + 1));
        Assert.Null(TokenSesion.Verificar(firmado, publica, Guid.NewGuid(), Ahora));
        var otro = (t with { Permisos = Permisos.ArchivosElevado }).Firmar(Servidor);
        // The payload before the dot comes from a token with ArchivosElevado, and the signature
        // after it comes from the original. The mismatch has to be caught.
        Assert.Null(TokenSesion.Verificar(otro[..otro.IndexOf('.')] + firmado[firmado.IndexOf('.')..], publica, t.EquipoId, Ahora));
        Assert.Null(TokenSesion.Verificar("sin-punto", publica, t.EquipoId, Ahora));
        // A valid signature after a payload that is not valid Base64 must still yield null.
        Assert.Null(TokenSesion.Verificar("no*b64." + firmado[(firmado.IndexOf('.') + 1)..], publica, t.EquipoId, Ahora));
        // A 1025-character input is rejected even though it has no dot at all.
        Assert.Null(TokenSesion.Verificar(new string('a', 1025), publica, t.EquipoId, Ahora));
    }

    [Fact]
    public void ElVerificadorExigeLaSesionLaIdentidadYLaFotoFirmadas()
    {
        var foto = Convert.ToBase64String(Encoding.UTF8.GetBytes("foto"));
        var m = new IniciarSesion(Guid.NewGuid(), "tok", Permisos.Chat, false, "ana", "Ana", "Org", foto);
        var t = new TokenSesion(m.SesionId, Guid.NewGuid(), Permisos.VerPantalla, Ahora, TokenSesion.VersionActual, true,
            TokenSesion.HashTecnico("ana", "Ana", "Org"), TokenSesion.HashFoto(Encoding.UTF8.GetBytes("foto")), "abc");

        // The message and token agree on SesionId, the identity hash and the photo hash. The
        // result takes the token's permissions, not the message's Chat.
        var d = VerificadorSesion.Evaluar(m, t);
        Assert.Equal((true, Permisos.VerPantalla, true, "abc"), (d.Aceptada, d.Permisos, d.PedirAceptacion, d.ClaveTecnicoHash));
        // Each of these three cases breaks one signed element: the session, the technician's name,
        // or the photo.
        Assert.False(VerificadorSesion.Evaluar(m, t with { SesionId = Guid.NewGuid() }).Aceptada);
        Assert.False(VerificadorSesion.Evaluar(m with { TecnicoNombre = "Otro" }, t).Aceptada);
        Assert.False(VerificadorSesion.Evaluar(m with { FotoTecnico = null }, t).Aceptada);
        // v1: sin identidad firmada, valen los permisos del mensaje.
        var v1 = VerificadorSesion.Evaluar(m, t with { Version = 1, TecnicoHash = "" });
        Assert.Equal((true, Permisos.Chat, ""), (v1.Aceptada, v1.Permisos, v1.ClaveTecnicoHash));
    }

    [Fact]
    public void LaClaveDelTecnicoCoincideConSuHashFirmado()
    {
        var spki = RandomNumberGenerator.GetBytes(91);
        var b64 = Convert.ToBase64String(spki);
        // An uppercase hash still matches, so the comparison ignores case.
        Assert.True(VerificadorSesion.ClaveCoincide(b64, TokenSesion.HashClave(spki).ToUpperInvariant()));
        // An empty signed hash accepts any key.
        Assert.True(VerificadorSesion.ClaveCoincide(b64, ""));
        Assert.False(VerificadorSesion.ClaveCoincide(b64, TokenSesion.HashClave([1])));
        // Text that is not valid Base64 fails instead of throwing.
        Assert.False(VerificadorSesion.ClaveCoincide("%%", TokenSesion.HashClave(spki)));
    }

    [Fact]
    public void UnaSesionUsadaSeRechazaDuranteLaRetencion()
    {
        var registro = new RegistroTokens(TimeSpan.FromMinutes(5));
        var sesion = Guid.NewGuid();
        var t0 = new DateTime(2026, 12, 18, 0, 0, 0, DateTimeKind.Utc);
        Assert.True(registro.MarcarUso(sesion, t0));
        // Four minutes is inside the five-minute retention, so the reuse is refused. After six
        // minutes the same session is accepted again.
        Assert.False(registro.MarcarUso(sesion, t0.AddMinutes(4)));
        Assert.True(registro.MarcarUso(sesion, t0.AddMinutes(6)));
    }
}
