/*
 * Exercises the file-transfer helpers in a throwaway temp folder. Folder listing and folder
 * creation return JSON, which is parsed back with JsonDocument. Copied-file gathering walks the
 * selected folders, and EnvioArchivo and RecepcionArchivo instances are driven through their
 * start, read or chunk, and finish calls. Each test instance gets its own folder and log, and
 * Dispose deletes them recursively, so no two tests share files.
 */
using System.Text.Json;
using InterViewer.Shared;

public sealed class ArchivosTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this folder is created once per test and
    /// removed with its contents by Dispose.
    /// </summary>
    private readonly string _carpeta = Directory.CreateTempSubdirectory("archivos-").FullName;
    private readonly Bitacora _bitacora;

    public ArchivosTests() => _bitacora = new Bitacora(_carpeta, "b.log");

    public void Dispose() => Directory.Delete(_carpeta, true);

    /// <summary>
    /// Only the root element is kept for assertions, and the parsed document is not disposed.
    /// </summary>
    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    [Fact]
    public void ElListadoOcultaLoOcultoYCrearCarpetaAvisa()
    {
        File.WriteAllText(Path.Combine(_carpeta, "visible.txt"), "x");
        File.WriteAllText(Path.Combine(_carpeta, ".oculto"), "x");
        Directory.CreateDirectory(Path.Combine(_carpeta, ".oculta"));
        // The dot-prefixed file and folder count as hidden, so visible.txt must be the only name
        // listed.
        var nombres = Json(EnvioArchivo.ListarJson(_carpeta)).GetProperty("entradas").EnumerateArray().Select(e => e.GetProperty("nombre").GetString());
        Assert.Equal(["visible.txt"], nombres);

        // ".." is refused as a folder name, and the name of an existing file is reported as a
        // clash; each case comes back as a text warning in "aviso".
        Assert.Equal("Ese nombre no sirve para una carpeta.", Json(EnvioArchivo.CrearCarpetaJson(_carpeta, "..", _bitacora)).GetProperty("aviso").GetString());
        Assert.Equal("Ya hay algo con ese nombre en el equipo.", Json(EnvioArchivo.CrearCarpetaJson(_carpeta, "visible.txt", _bitacora)).GetProperty("aviso").GetString());
        var creada = Json(EnvioArchivo.CrearCarpetaJson(_carpeta, "Nueva", _bitacora));
        // On success "aviso" is present but JSON null, and the response also carries the refreshed
        // listing that includes the new folder.
        Assert.Equal(JsonValueKind.Null, creada.GetProperty("aviso").ValueKind);
        Assert.True(Directory.Exists(Path.Combine(_carpeta, "Nueva")));
        Assert.Contains(creada.GetProperty("entradas").EnumerateArray(), e => e.GetProperty("nombre").GetString() == "Nueva");
    }

    [Fact]
    public void LosArchivosCopiadosRecorrenLasCarpetas()
    {
        var suelto = Path.Combine(_carpeta, "suelto.txt");
        File.WriteAllText(suelto, "12345");
        var fotos = Directory.CreateDirectory(Path.Combine(_carpeta, "fotos", "2026")).Parent!.FullName;
        File.WriteAllText(Path.Combine(fotos, "2026", "a.jpg"), "123");
        // The path that does not exist is included to show it is skipped without failing the whole
        // call.
        var j = Json(EnvioArchivo.ArchivosCopiadosJson([suelto, fotos, Path.Combine(_carpeta, "no-existe")]));
        // The total of 8 is the 5 bytes of suelto.txt plus the 3 bytes of a.jpg, which is found
        // two levels down.
        Assert.Equal(8, j.GetProperty("total").GetInt64());
        Assert.False(j.GetProperty("truncado").GetBoolean());
        Assert.Equal(["suelto.txt", "fotos"], j.GetProperty("elementos").EnumerateArray().Select(e => e.GetProperty("nombre").GetString()));
        var relativas = j.GetProperty("archivos").EnumerateArray().Select(e => e.GetProperty("relativa").GetString());
        // The loose file has an empty relative path, while a.jpg keeps its path under the selected
        // folder, "fotos/2026".
        Assert.Equal(["", Path.Combine("fotos", "2026")], relativas);
    }

    [Fact]
    public async Task LaDescargaFueraDelArchivoTermina()
    {
        var ruta = Path.Combine(_carpeta, "d.bin");
        File.WriteAllBytes(ruta, new byte[10]);
        using var envio = new EnvioArchivo(_bitacora);
        // A missing file gives (false, 0), and a later read returns 0 bytes with the end flag set.
        Assert.Equal((false, 0L), envio.Comenzar(new byte[16], Path.Combine(_carpeta, "no-existe")));
        Assert.Equal((0, true), await envio.LeerAsync(new byte[16], 0, 5, default));
        Assert.Equal((true, 10L), envio.Comenzar(new byte[16], ruta));
        // Offset 10 is at the end of the 10-byte file, so the read returns 0 bytes and ends.
        Assert.Equal((0, true), await envio.LeerAsync(new byte[16], 10, 5, default));
    }

    [Fact]
    public async Task LaSubidaTomaUnNombreSeguroYUnicoEnElDestino()
    {
        // Each upload uses a fresh id, declares 2 bytes, writes "ok" and returns the final path,
        // or null.
        string? Subir(string nombre)
        {
            using var r = new RecepcionArchivo(_bitacora);
            r.Comenzar(Guid.NewGuid().ToByteArray(), nombre, 2, _carpeta);
            r.TrozoAsync("ok"u8.ToArray(), 0, 2, default).Wait();
            return r.Terminar();
        }
        Assert.Equal(Path.Combine(_carpeta, "informe.pdf"), Subir("informe.pdf"));
        // A repeated name gets " (2)" and then " (3)" before the extension, and the earlier file
        // keeps its contents, as the final read shows.
        Assert.Equal(Path.Combine(_carpeta, "informe (2).pdf"), Subir("informe.pdf"));
        Assert.Equal(Path.Combine(_carpeta, "informe (3).pdf"), Subir("informe.pdf"));
        // Separators are stripped, so "/etc/passwd" lands in the destination as "etcpasswd"; a
        // name that ends up empty becomes "archivo".
        Assert.Equal(Path.Combine(_carpeta, "etcpasswd"), Subir("/etc/passwd"));
        Assert.Equal(Path.Combine(_carpeta, "archivo"), Subir("/\0/"));
        Assert.Equal("ok", await File.ReadAllTextAsync(Path.Combine(_carpeta, "informe (2).pdf")));
        using var sinComenzar = new RecepcionArchivo(_bitacora);
        // Calling Terminar without a prior Comenzar returns null.
        Assert.Null(sinComenzar.Terminar());
    }
}
