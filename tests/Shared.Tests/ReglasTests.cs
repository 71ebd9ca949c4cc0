/*
 * Checks small shared rules: whether accepted terms are still current, valid exit reasons,
 * generating and hashing the support password, cleaning a folder name, and choosing which session
 * to capture.
 */
using System.Security.Cryptography;
using System.Text;
using InterViewer.Shared;
using S = InterViewer.Shared.EleccionSesion.Sesion;

public class ReglasTests
{
    [Fact]
    public void TerminosVigentesYMotivosDeSalida()
    {
        // The stored text is the version, a space and a timestamp; another version, or null, is
        // not current.
        Assert.True(Terminos.Vigente(Terminos.Version + " 2026-12-18T10:00:00Z"));
        Assert.False(Terminos.Vigente("2026-10-25.1 2026-12-18T10:00:00Z"));
        Assert.False(Terminos.Vigente(null));
        Assert.True(MotivosSalida.Valido(MotivosSalida.Apagado) && MotivosSalida.Valido(MotivosSalida.Actualizando) && MotivosSalida.Valido(MotivosSalida.Detenido));
        Assert.False(MotivosSalida.Valido("otro"));
        Assert.False(MotivosSalida.Valido(null));
    }

    [Fact]
    public void LaContrasenaDeSoporteYSuDerivacion()
    {
        var c = ContrasenaSoporte.Generar(40);
        Assert.Equal(40, c.Length);
        Assert.Equal(6, ContrasenaSoporte.Generar().Length);
        // The alphabet leaves out I, O, 0, 1 and lowercase letters, so only uppercase letters and
        // the digits 2 to 9 appear.
        Assert.DoesNotContain(c, ch => "IO01abc".Contains(ch));
        Assert.All(c, ch => Assert.True(char.IsAsciiLetterUpper(ch) || ch is >= '2' and <= '9'));

        var (hash, sal) = ContrasenaSoporte.Hashear("K7M2QX");
        Assert.Equal(16, sal.Length);
        // The hash must equal PBKDF2 with SHA-256 over the UTF-8 password, the returned 16-byte
        // salt and the iteration count from Protocolo, producing 32 bytes.
        Assert.Equal(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes("K7M2QX"), sal, Protocolo.IteracionesContrasenaSoporte, HashAlgorithmName.SHA256, 32), hash);
    }

    [Fact]
    public void NombreDeCarpeta()
    {
        // The slash, the NUL and ".." are removed and the ends trimmed, so "  Informes/ 2026\0.. "
        // becomes "Informes 2026".
        Assert.Equal("Informes 2026", Discos.NombreCarpeta("  Informes/ 2026\0.. "));
        Assert.Null(Discos.NombreCarpeta(".."));
        Assert.Null(Discos.NombreCarpeta(" / "));
        // 201 characters are over the limit, so the result is null.
        Assert.Null(Discos.NombreCarpeta(new string('x', 201)));
        Assert.Null(Discos.NombreCarpeta(null));
    }

    [Fact]
    public void LaSesionQueSeCaptura()
    {
        // On a server the given session 9 is used whatever the list holds.
        Assert.Equal(9u, EleccionSesion.Elegir(9, [new S(1, true, 5)], esServidor: true));
        // An empty list falls back to the given session 9.
        Assert.Equal(9u, EleccionSesion.Elegir(9, []));
        Assert.Equal(3u, EleccionSesion.Elegir(9, [new S(3, false, 0)]));
        // Among the sessions marked true, 2 with 10 wins over 4 with 5.
        Assert.Equal(2u, EleccionSesion.Elegir(9, [new S(1, false, 90), new S(2, true, 10), new S(3, false, 50), new S(4, true, 5)]));
        // With none marked true, session 3, with the largest value 50, is chosen.
        Assert.Equal(3u, EleccionSesion.Elegir(9, [new S(1, false, 10), new S(3, false, 50), new S(2, false, 20)]));
    }
}
