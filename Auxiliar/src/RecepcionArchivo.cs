/*
 * Receives an uploaded file in chunks. Comenzar opens or resumes a .parcial file under
 * CommonApplicationData named after the transfer id, TrozoAsync appends each chunk, and Terminar
 * puts the result in its final place. The calls must come in that order, and a write error closes
 * the stream, so later chunks are ignored and Terminar returns null. With a destination folder the
 * copy is written while impersonating the session user; without one the file goes to a shared
 * desktop folder and its permissions are reset.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using InterViewer.Shared;

// Recibe un archivo subido por trozos. Lo va escribiendo en un ".parcial" (para
// poder reanudar) y al terminar lo mueve a la carpeta de destino.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class RecepcionArchivo(Bitacora bitacora) : IDisposable
{
    /// <summary>
    /// Open handle to the .parcial file; null when no upload is active or after an error.
    /// </summary>
    private FileStream? _fs;
    /// <summary>
    /// Kept so Terminar can read or move the partial file after its stream is closed.
    /// </summary>
    private string _parcial = "";
    private string _nombre = "";
    private string _destino = "";

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sesion, out nint token);

    private static string CarpetaParciales =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "InterViewerAgente", "subidas");

    // Devuelve cuántos bytes ya había de una subida anterior con el mismo id.
    public long Comenzar(byte[] transferId, string nombre, long tamano, string destino = "")
    {
        // Closes any previous upload's stream; that partial file stays on disk so it can be
        // resumed.
        Cerrar();
        try
        {
            Directory.CreateDirectory(CarpetaParciales);
            // Removes partial files left untouched for more than a day before opening this one.
            LimpiarViejos();
            _nombre = nombre;
            _destino = destino;
            // The same transfer id always gives the same file name, which is what allows resuming;
            // for example, id bytes 0A 1B give 0A1B.parcial.
            _parcial = Path.Combine(CarpetaParciales, Convert.ToHexString(transferId) + ".parcial");
            // This existing length is the resume point returned to the caller.
            long yaRecibido = File.Exists(_parcial) ? new FileInfo(_parcial).Length : 0L;
            // OpenOrCreate keeps earlier bytes, and seeking to the end makes new chunks append
            // after them; the announced size is only logged, never checked.
            _fs = new FileStream(_parcial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 65536, true);
            _fs.Seek(0L, SeekOrigin.End);
            bitacora.Escribir($"Archivo '{nombre}' ({tamano} bytes): {(yaRecibido > 0L ? $"reanudando desde {yaRecibido}" : "nuevo")}.");
            return yaRecibido;
        }
        catch (Exception ex)
        {
            bitacora.Escribir("No se pudo abrir el archivo de subida: " + ex.Message);
            // On failure, zero is returned with no stream open, so incoming chunks are dropped.
            _fs = null;
            return 0L;
        }
    }

    public async Task TrozoAsync(byte[] datos, int offset, int len, CancellationToken ct)
    {
        // Chunks are appended in arrival order with no position, so they must arrive in sequence.
        if (_fs == null || len <= 0) return;
        try
        {
            await _fs.WriteAsync(datos.AsMemory(offset, len), ct);
            // Flushing after each chunk keeps the length on disk current for a later resume.
            await _fs.FlushAsync(ct);
        }
        catch (Exception ex)
        {
            bitacora.Escribir("Error escribiendo el archivo: " + ex.Message);
            // After a failure the stream is closed, so further chunks are ignored and Terminar
            // returns null; the partial file stays for a retry.
            Cerrar();
        }
    }

    // Devuelve la ruta final del archivo guardado, o null si no se pudo.
    public string? Terminar()
    {
        // Returns null when no upload is open, including after a write error.
        if (_fs == null) return null;
        // The write stream must be closed before the partial file can be read or moved.
        Cerrar();
        try
        {
            string final;
            if (!string.IsNullOrWhiteSpace(_destino))
            {
                // La carpeta elegida se escribe con la identidad del usuario de la sesión.
                using (var origen = new FileStream(_parcial, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The source is opened with the process identity and only the copy runs
                    // impersonated, so the user never needs access to the partial folder.
                    final = ComoUsuario(() =>
                    {
                        Directory.CreateDirectory(_destino);
                        string ruta = RutaUnica(Path.Combine(_destino, NombreSeguro(_nombre)));
                        using var salida = new FileStream(ruta, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                        origen.CopyTo(salida);
                        return ruta;
                    });
                }
                // The partial file is deleted only after a successful copy; if the copy throws, it
                // stays.
                File.Delete(_parcial);
            }
            else
            {
                // Without a destination, the file goes to InterViewer recibidos on the all-users
                // desktop.
                string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "InterViewer recibidos");
                Directory.CreateDirectory(carpeta);
                final = RutaUnica(Path.Combine(carpeta, NombreSeguro(_nombre)));
                // Moving rather than copying removes the partial file in the same step.
                File.Move(_parcial, final);
                // The file was moved from another folder, so its permissions are reset to inherit
                // from the new one.
                HeredarPermisos(final);
            }
            bitacora.Escribir("Archivo guardado: " + final);
            return final;
        }
        catch (Exception ex)
        {
            bitacora.Escribir("No se pudo guardar el archivo recibido: " + ex.Message);
            return null;
        }
    }

    // Corre la acción con la identidad del usuario de la sesión; sin token, tal cual.
    private static T ComoUsuario<T>(Func<T> accion)
    {
        nint token;
        try
        {
            if (!WTSQueryUserToken((uint)Process.GetCurrentProcess().SessionId, out token)) token = nint.Zero;
        }
        catch (Exception)
        {
            token = nint.Zero;
        }
        // Without a token the action runs with the process identity; otherwise the handle closes
        // the token once the action returns.
        if (token == nint.Zero) return accion();
        using var manija = new SafeAccessTokenHandle(token);
        return WindowsIdentity.RunImpersonated(manija, accion);
    }

    // Deja que el archivo tome los permisos de la carpeta donde quedó.
    private static void HeredarPermisos(string ruta)
    {
        // Errors are ignored, and the file then keeps the permissions it had.
        try
        {
            var seguridad = new FileSecurity();
            seguridad.SetAccessRuleProtection(false, false);
            new FileInfo(ruta).SetAccessControl(seguridad);
        }
        catch (Exception) { }
    }

    // Borra los parciales de más de un día.
    private static void LimpiarViejos()
    {
        try
        {
            foreach (string parcial in Directory.GetFiles(CarpetaParciales, "*.parcial"))
            {
                // Age is measured from the last write, so a partial file still receiving chunks
                // within a day is kept.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(parcial) > TimeSpan.FromDays(1))
                {
                    File.Delete(parcial);
                }
            }
        }
        catch (Exception) { }
    }

    private void Cerrar()
    {
        try { _fs?.Dispose(); } catch (Exception) { }
        _fs = null;
    }

    public void Dispose() => Cerrar();

    /// <summary>
    /// Drops characters not allowed in file names, trims the rest and keeps at most 150 characters;
    /// a name left empty becomes archivo. For example, a:b?.txt becomes ab.txt.
    /// </summary>
    private static string NombreSeguro(string n)
    {
        char[] invalidos = Path.GetInvalidFileNameChars();
        string limpio = new string(n.Where(c => !invalidos.Contains(c)).ToArray()).Trim();
        if (!string.IsNullOrEmpty(limpio)) return limpio.Substring(0, Math.Min(limpio.Length, 150));
        return "archivo";
    }

    // Si ya existe, agrega " (2)", " (3)", … antes de la extensión.
    private static string RutaUnica(string ruta)
    {
        // Only files are checked. The loop has no upper bound and returns at the first free
        // number, so with informe.pdf and informe (2).pdf taken it returns informe (3).pdf.
        if (!File.Exists(ruta)) return ruta;
        string? carpeta = Path.GetDirectoryName(ruta);
        string nombre = Path.GetFileNameWithoutExtension(ruta);
        string extension = Path.GetExtension(ruta);
        int n = 2;
        while (true)
        {
            string candidata = Path.Combine(carpeta!, $"{nombre} ({n}){extension}");
            if (!File.Exists(candidata)) return candidata;
            n++;
        }
    }
}
