/*
 * Checks the payload appended after an installer executable, and the update manifest helpers.
 * CargaInstalador.Leer returns the payload, or null, together with the offset where it starts;
 * when nothing is found that offset is the file length, as the 100-byte case shows.
 */
using System.Buffers.Binary;
using InterViewer.Shared;

public class CargaYActualizacionTests : IDisposable
{
    private readonly string _archivo = Path.GetTempFileName();

    public void Dispose() => File.Delete(_archivo);

    [Fact]
    public void LaCargaAgregadaAlProgramaSeEncuentraConDondeEmpieza()
    {
        var programa = new byte[1000];
        var carga = new CargaInstalador("wss://soporte.example", "Q0xBVkU=", "Cliente", "tok");
        File.WriteAllBytes(_archivo, [.. programa, .. carga.Serializar()]);
        Assert.Equal((carga, 1000L), CargaInstalador.Leer(_archivo));
    }

    [Fact]
    public void SinMarcaOConUnLargoImposibleNoHayCarga()
    {
        File.WriteAllBytes(_archivo, new byte[100]);
        Assert.Equal((null, 100L), CargaInstalador.Leer(_archivo));

        // The footer is 12 bytes: a little-endian length in the first 4, then the 8-byte marker.
        var pie = new byte[12];
        "IVAGENT1"u8.CopyTo(pie.AsSpan(4));
        // A zero length and lengths of 500 and 20000, which cannot fit in the 100 bytes before the
        // footer, each give no payload.
        foreach (var largo in new[] { 0, 500, 20_000 })
        {
            BinaryPrimitives.WriteInt32LittleEndian(pie, largo);
            File.WriteAllBytes(_archivo, [.. new byte[100], .. pie]);
            Assert.Null(CargaInstalador.Leer(_archivo).Carga);
        }
    }

    [Fact]
    public void LaVersionDelManifiestoYSuFirma()
    {
        // The version is read from the numbers in the text, with or without a prefix, and text
        // without digits gives null.
        Assert.Equal(new Version(1, 4, 2), new ManifiestoActualizacion("app-1.4.2", "ab", 10, "").VersionNumero());
        Assert.Equal(new Version(1, 10), new ManifiestoActualizacion("1.10", "ab", 10, "").VersionNumero());
        Assert.Null(new ManifiestoActualizacion("app-uno", "ab", 10, "").VersionNumero());
        var m = new ManifiestoActualizacion("app-1.4.2", "ab", 10, "");
        // Neither a blank 64-byte signature nor text that is not base64 validates.
        Assert.False(new ManifiestoFirmado(m, Convert.ToBase64String(new byte[64])).FirmaValida());
        Assert.False(new ManifiestoFirmado(m, "no es base64").FirmaValida());
    }
}
