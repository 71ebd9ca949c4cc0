using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace InterViewer.Shared;

/// <summary>
/// Los lugares de un PC por los que tiene sentido moverse al transferir un
/// archivo, los mismos en todas las instalaciones.
///
/// Se piden las carpetas conocidas del shell y no "personal, escritorio,
/// descargas": en un equipo al que se le cambió la carpeta Descargas a otro
/// disco, el camino correcto sale solo, y el técnico no se queda mirando una
/// carpeta que no existe.
///
/// Las unidades se añaden después porque SHGetKnownFolderPath no las cubre.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Discos
{
    // Tope agregado para TODAS las unidades, no por unidad.
    private static readonly TimeSpan Tope = TimeSpan.FromMilliseconds(600);

    private static readonly (string Nombre, string Tipo, Guid Id)[] Conocidas =
    {
        ("Escritorio",  "escritorio",  new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641")),
        ("Documentos",  "documentos",  new("FDD39AD0-238F-46AF-ADB4-6C85480369C7")),
        ("Descargas",   "descargas",   new("374DE290-123F-4565-9164-39C4925E467B")),
    };

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid rfid, uint flags, nint token, out nint path);

    public sealed record Lugar(string Nombre, string Ruta, string Tipo);

    /// <summary>
    /// Resuelve las rutas sobre el perfil de <paramref name="tokenUsuario"/>.
    /// Con 0, las del usuario bajo el que corre el proceso.
    /// </summary>
    public static List<Lugar> Listar(nint tokenUsuario = 0)
    {
        var lugares = new List<Lugar>();

        foreach (var (nombre, tipo, id) in Conocidas)
        {
            var ruta = CarpetaConocida(id, tokenUsuario);
            if (ruta != null && Directory.Exists(ruta))
                lugares.Add(new(nombre, ruta, tipo));
        }

        lugares.AddRange(Unidades());
        return lugares;
    }

    private static IEnumerable<Lugar> Unidades()
    {
        DriveInfo[] todas;
        try { todas = DriveInfo.GetDrives(); }
        catch (Exception) { return Array.Empty<Lugar>(); }

        // En paralelo y a la vez en cada disco: Tope lo reparten todos, en
        // lugar de recorrerlos en cadena y acumular 600 ms por cada uno.
        var tareas = todas.Select(d => Task.Run(() =>
        {
            try { return d.IsReady; }
            catch (Exception) { return false; }
        })).ToArray();
        try { Task.WaitAll(tareas, Tope); }
        catch (AggregateException) { }

        var lista = new List<Lugar>();
        for (var i = 0; i < todas.Length; i++)
        {
            var d = todas[i];
            var red = d.DriveType == DriveType.Network;
            // Una unidad de red que no responde a tiempo se sigue listando.
            if (!(tareas[i].IsCompletedSuccessfully && tareas[i].Result || red && !tareas[i].IsCompleted))
                continue;

            var nombre = d.Name.TrimEnd('\\');
            if (red) nombre += " (red)";
            lista.Add(new(nombre, d.Name, red ? "red" : "unidad"));
        }
        return lista;
    }

    public static string? TemporalUsuario(nint tokenUsuario = 0)
    {
        var perfil = CarpetaConocida(new("F1B32785-6FBA-4FCF-9D55-7B8E7F157091"), tokenUsuario);
        return perfil == null ? null : Path.Combine(perfil, "Temp");
    }

    private static string? CarpetaConocida(Guid id, nint token)
    {
        try
        {
            if (SHGetKnownFolderPath(ref id, 0, token, out var ptr) != 0 || ptr == IntPtr.Zero)
                return null;
            try { return Marshal.PtrToStringUni(ptr); }
            finally { Marshal.FreeCoTaskMem(ptr); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Un nombre usable como carpeta: sin caracteres no válidos, y null si
    /// queda vacío, pasa de 200 caracteres o es "." o "..".
    /// </summary>
    public static string? NombreCarpeta(string? nombre)
    {
        if (nombre == null) return null;
        var invalidos = Path.GetInvalidFileNameChars();
        var limpio = new string(nombre.Where(c => !invalidos.Contains(c)).ToArray())
            .Trim().TrimEnd('.', ' ');
        return limpio.Length is > 200 or 0 || limpio is "." or ".." ? null : limpio;
    }
}
