/*
 * Pins the byte layout of session frames built by CuadroSesion and the framing done by Tuberia.
 * The frame builders put a type byte first and write multi-byte numbers big-endian, which U16 and
 * S16 read back; file frames carry a 16-byte id at bytes 1..16. Tuberia round-trips each class
 * with its payload, returns null at a clean or cut-off end, and throws when a length exceeds
 * Maximo. The log test checks that Bitacora trims its file once it grows too large.
 */
using System.Buffers.Binary;
using InterViewer.Shared;

public class CuadroYTuberiaTests
{
    [Fact]
    public void LosCuadrosTienenSuDisposicionBigEndian()
    {
        var k = CuadroSesion.Keyframe(1, 1920, 1080, [9]);
        // Keyframe: type 0, then the byte 1, width and height as 16-bit values at 2 and 4, and the
        // payload from byte 6.
        Assert.Equal((0, 1, 1920, 1080, 9), (k[0], k[1], CuadroSesion.U16(k, 2), CuadroSesion.U16(k, 4), k[6]));
        var r = CuadroSesion.Region(300, 260, 128, 64, [7]);
        // Region: type 1, then x, y, width and height at bytes 1, 3, 5 and 7, and the payload from
        // byte 9.
        Assert.Equal((1, 300, 260, 128, 64, 7), (r[0], CuadroSesion.U16(r, 1), CuadroSesion.U16(r, 3), CuadroSesion.U16(r, 5), CuadroSesion.U16(r, 7), r[9]));
        var v = CuadroSesion.Video(true, 1280, 720, [5]);
        Assert.Equal((CuadroSesion.TipoVideo, 1, 1280, 720, 5), (v[0], v[1], CuadroSesion.U16(v, 2), CuadroSesion.U16(v, 4), v[6]));
        // S16 reads the wheel value as signed, so -120 comes back unchanged.
        Assert.Equal(-120, CuadroSesion.S16(CuadroSesion.Rueda(-120), 1));
        // 1920 is 0x0780 and 1080 is 0x0438, each written high byte first.
        Assert.Equal([4, 0x07, 0x80, 0x04, 0x38], CuadroSesion.MouseMover(1920, 1080));
        // Type 7, the first flag, the 16-bit code 0xE01D, and then the last flag.
        Assert.Equal([7, 1, 0xE0, 0x1D, 1], CuadroSesion.Tecla(true, 0xE01D, true));
        Assert.Equal([CuadroSesion.TipoFinTanda, 0x12, 0x34], CuadroSesion.FinTanda(0x1234));
        Assert.Equal([50, 0x01, 0x02], CuadroSesion.Pong(0x0102));
        // The text is UTF-8, so "é" takes the two bytes 0xC3 0xA9.
        Assert.Equal([20, (byte)'h', 0xC3, 0xA9], CuadroSesion.Portapapeles("hé"));

        var id = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        var o = CuadroSesion.OffsetArchivo(id, 0x0102030405);
        // The offset is 64-bit big-endian at byte 17, after the type byte and the id.
        Assert.Equal((22, 0x0102030405L), (o[0], BinaryPrimitives.ReadInt64BigEndian(o.AsSpan(17))));
        Assert.Equal(id, o[1..17]);
        var i = CuadroSesion.DescargaInfo(id, true, 77);
        Assert.Equal((24, 1, 77L), (i[0], i[17], BinaryPrimitives.ReadInt64BigEndian(i.AsSpan(18))));
        // With a length of 3 and 4 bytes given, only the first 3 follow the offset, starting at
        // byte 25.
        var t = CuadroSesion.DescargaTrozo(id, 1 << 20, [1, 2, 3, 4], 3);
        Assert.Equal((25, 1L << 20), (t[0], BinaryPrimitives.ReadInt64BigEndian(t.AsSpan(17))));
        Assert.Equal([1, 2, 3], t[25..]);
        // DescargaFin ends with a 0 byte when its flag is false.
        Assert.Equal([26, .. id, 0], CuadroSesion.DescargaFin(id, false));
    }

    [Fact]
    public async Task LaTuberiaLlevaCadaClaseYSeCuidaDeLoCortadoYLoEnorme()
    {
        var ms = new MemoryStream();
        foreach (var clase in Enum.GetValues<ClaseTuberia>())
            await Tuberia.EnviarAsync(ms, clase, new byte[] { (byte)clase, 42 }, CancellationToken.None);
        ms.Position = 0;
        foreach (var clase in Enum.GetValues<ClaseTuberia>())
        {
            var (c, p) = (await Tuberia.RecibirAsync(ms, CancellationToken.None))!.Value;
            Assert.Equal(clase, c);
            Assert.Equal([(byte)clase, 42], p);
        }
        // At a clean end of stream the call returns null.
        Assert.Null(await Tuberia.RecibirAsync(ms, CancellationToken.None));

        // Six bytes stop partway into the first message and three stop sooner; both give null
        // rather than an error.
        var cortado = ms.ToArray()[..6];
        Assert.Null(await Tuberia.RecibirAsync(new MemoryStream(cortado), CancellationToken.None));
        Assert.Null(await Tuberia.RecibirAsync(new MemoryStream(cortado[..3]), CancellationToken.None));

        var enorme = new byte[5];
        // The length is little-endian in the first 4 bytes, and one over Maximo makes RecibirAsync
        // throw InvalidDataException.
        BinaryPrimitives.WriteInt32LittleEndian(enorme, Tuberia.Maximo + 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => Tuberia.RecibirAsync(new MemoryStream(enorme), CancellationToken.None));
    }

    [Fact]
    public void LaBitacoraAgregaYPasadoElTopeConservaLaMitadNueva()
    {
        var carpeta = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var b = new Bitacora(carpeta, "b.log");
            var linea = new string('x', 1000);
            // 530 lines of about 1005 bytes, roughly 530 KB in all, push the log past its limit.
            for (var n = 0; n < 530; n++) b.Escribir($"{n:D4} {linea}");
            var lineas = File.ReadAllLines(Path.Combine(carpeta, "b.log"));
            Assert.InRange(new FileInfo(Path.Combine(carpeta, "b.log")).Length, 200_000, 524_288);
            Assert.EndsWith($"0529 {linea}", lineas[^1]);
            Assert.DoesNotContain(lineas, l => l.Contains("0000 "));
            Assert.Contains(lineas, l => l.Contains("0400 "));
        }
        finally { Directory.Delete(carpeta, true); }
    }
}
