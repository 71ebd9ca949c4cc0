/*
 * Serves the machine side of browsing folders and downloading files. Static helpers build JSON
 * listings, create folders, expand copied paths into file lists, store pasted images and prepare
 * paste folders, while an instance streams one file at a time to the caller. Most disk access runs
 * inside ComoUsuario, which gets the session user's token through WTSQueryUserToken and
 * impersonates it, falling back to the process identity when no token is available. Downloads
 * follow a fixed order: Comenzar opens the file into _fs, repeated LeerAsync calls fill the shared
 * _buffer, and Cancelar or reaching the end closes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using InterViewer.Shared;

// Lado del equipo para ver carpetas y bajar archivos. Lo que toca el disco del
// usuario se hace con la identidad del usuario de la sesión.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class EnvioArchivo(Bitacora bitacora) : IDisposable
{
    /// <summary>
    /// The single open download stream, or null when nothing is being downloaded; Comenzar sets it
    /// and Cancelar clears it.
    /// </summary>
    private FileStream? _fs;
    /// <summary>
    /// Reusable 256 KiB read buffer exposed as Buffer; every LeerAsync overwrites it, so each chunk
    /// must be consumed before the next read.
    /// </summary>
    private readonly byte[] _buffer = new byte[262144];

    /// <summary>
    /// Upper bound on entries in the Archivos list of ArchivosCopiadosJson; reaching it sets
    /// Truncado.
    /// </summary>
    private const int TopeArchivosCopiados = 5000;
    /// <summary>
    /// Fragment that EsCarpetaPegado looks for, matching the InterViewer\pegado part that
    /// PrepararCarpetaPegado builds under its root.
    /// </summary>
    private const string MarcaPegado = "\\InterViewer\\pegado\\";

    /// <summary>
    /// Returns the primary token of the user logged on to a session; each caller closes it, either
    /// directly or through SafeAccessTokenHandle.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sesion, out nint token);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    /// <summary>
    /// Callers read each LeerAsync chunk from here, using the byte count it returns.
    /// </summary>
    public byte[] Buffer => _buffer;

    // Sin ruta: lista las unidades y lugares del usuario. Con ruta: el contenido
    // visible de esa carpeta.
    public static string ListarJson(string ruta, string? aviso = null)
    {
        // Any failure, including an access error on the folder itself, becomes a JSON reply with
        // an Error field instead of an exception.
        try
        {
            // A blank path lists the places from Discos.Listar, each reported as a folder of size
            // -1 with its own Ruta and Tipo; a null Padre marks this top level.
            if (string.IsNullOrWhiteSpace(ruta))
            {
                // A zero token is still passed on, and only a nonzero one is closed afterwards.
                nint token = TokenUsuario();
                try
                {
                    var lugares = Discos.Listar(token).Select(l => new { l.Nombre, Tamano = -1L, Carpeta = true, l.Ruta, l.Tipo });
                    return JsonSerializer.Serialize(new { Ruta = "", Padre = (string?)null, Entradas = lugares, Aviso = aviso }, Protocolo.Json);
                }
                finally
                {
                    if (token != nint.Zero) CloseHandle(token);
                }
            }

            // The folder is read while impersonating the session user, so the listing shows what
            // that user can see.
            return ComoUsuario(() =>
            {
                var carpeta = new DirectoryInfo(ruta);
                var entradas = new List<object>();
                // Directories come first, then files, and hidden items are left out; each entry
                // has its own try, so one unreadable item is skipped without losing the rest.
                foreach (DirectoryInfo d in carpeta.EnumerateDirectories())
                {
                    try
                    {
                        if ((d.Attributes & FileAttributes.Hidden) == 0)
                            entradas.Add(new { Nombre = d.Name, Tamano = -1L, Carpeta = true, Modificado = d.LastWriteTime });
                    }
                    catch (Exception) { }
                }
                foreach (FileInfo f in carpeta.EnumerateFiles())
                {
                    try
                    {
                        if ((f.Attributes & FileAttributes.Hidden) == 0)
                            entradas.Add(new { Nombre = f.Name, Tamano = f.Length, Carpeta = false, Modificado = f.LastWriteTime });
                    }
                    catch (Exception) { }
                }
                // At a drive root Parent is null, so Padre becomes an empty string, unlike the
                // null used for the places list.
                return JsonSerializer.Serialize(new { Ruta = carpeta.FullName, Padre = carpeta.Parent?.FullName ?? "", Entradas = entradas, Aviso = aviso }, Protocolo.Json);
            });
        }
        catch (Exception ex)
        {
            // The error reply carries no Aviso field, so any notice passed in is dropped when
            // listing fails.
            return JsonSerializer.Serialize(new { Ruta = ruta, Padre = (string?)null, Entradas = Array.Empty<object>(), Error = ex.Message }, Protocolo.Json);
        }
    }

    // Crea la carpeta y devuelve el listado del padre, con el aviso si falló.
    public static string CrearCarpetaJson(string padre, string nombre, Bitacora bitacora)
    {
        string? aviso = null;
        try
        {
            // Discos.NombreCarpeta gives null for a rejected name; the code then reports a notice
            // without touching the disk.
            string? limpio = Discos.NombreCarpeta(nombre);
            if (limpio == null)
            {
                aviso = "Ese nombre no sirve para una carpeta.";
            }
            else
            {
                string ruta = Path.Combine(padre, limpio);
                // The existence check and the creation both run as the session user. The lambda
                // returns a notice or null, so a name already used by a file or folder is reported
                // rather than reused.
                aviso = ComoUsuario<string?>(() =>
                {
                    if (Directory.Exists(ruta) || File.Exists(ruta))
                    {
                        return "Ya hay algo con ese nombre en el equipo.";
                    }
                    Directory.CreateDirectory(ruta);
                    return null;
                });
                if (aviso == null)
                {
                    // Only successful creations are logged.
                    bitacora.Escribir("Carpeta creada: " + ruta);
                }
            }
        }
        catch (Exception ex)
        {
            aviso = "No se pudo crear la carpeta: " + ex.Message;
        }
        // The parent is always listed again, so the caller gets the refreshed contents and any
        // notice in one reply, even when creation failed.
        return ListarJson(padre, aviso);
    }

    // Arma la lista de archivos a copiar (las carpetas, recorridas enteras) con
    // un tope de archivos.
    public static string ArchivosCopiadosJson(string[] rutas)
    {
        // Elementos has one entry per top-level path that exists, Archivos every file with the
        // folder it belongs in relative to the copied item's parent, and Total the byte sum.
        // Copying C:\a\fotos that holds C:\a\fotos\x\b.jpg gives Relativa fotos\x; a single file
        // gives an empty Relativa.
        return ComoUsuario(() =>
        {
            var elementos = new List<object>();
            var archivos = new List<object>();
            long total = 0L;
            bool truncado = false;
            // Recursion skips folders it cannot open, and AttributesToSkip None includes hidden
            // and system files, unlike ListarJson.
            var opciones = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
            foreach (string ruta in rutas)
            {
                try
                {
                    // A path that is neither a file nor a folder is skipped without any entry.
                    if (File.Exists(ruta))
                    {
                        var archivo = new FileInfo(ruta);
                        elementos.Add(new { Nombre = archivo.Name, Carpeta = false });
                        archivos.Add(new { Ruta = archivo.FullName, Relativa = "", Tamano = archivo.Length });
                        total += archivo.Length;
                    }
                    else if (Directory.Exists(ruta))
                    {
                        var carpeta = new DirectoryInfo(ruta);
                        elementos.Add(new { Nombre = carpeta.Name, Carpeta = true });
                        // At a drive root Parent is null, so the root itself becomes the base.
                        string baseRelativa = carpeta.Parent?.FullName ?? carpeta.FullName;
                        foreach (FileInfo archivo in carpeta.EnumerateFiles("*", opciones))
                        {
                            // The cap is checked before adding, so a folder never pushes Archivos
                            // past TopeArchivosCopiados.
                            if (archivos.Count >= TopeArchivosCopiados)
                            {
                                truncado = true;
                                break;
                            }
                            archivos.Add(new { Ruta = archivo.FullName, Relativa = Path.GetRelativePath(baseRelativa, archivo.DirectoryName ?? baseRelativa), Tamano = archivo.Length });
                            total += archivo.Length;
                        }
                    }
                }
                catch (Exception)
                {
                    // An error partway through a path marks the result incomplete, but files
                    // already added from that path are kept.
                    truncado = true;
                }
                // Stops the remaining paths once the cap is reached; this also covers single
                // files, which are added without the inner check.
                if (archivos.Count >= TopeArchivosCopiados)
                {
                    truncado = true;
                    break;
                }
            }
            return JsonSerializer.Serialize(new { Elementos = elementos, Archivos = archivos, Total = total, Truncado = truncado }, Protocolo.Json);
        });
    }

    /// <summary>
    /// Shared location under CommonApplicationData for pasted images, not tied to any user profile.
    /// </summary>
    private static string CarpetaCopiados =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "InterViewerAgente", "copiados");

    // Guarda la imagen copiada como PNG (y borra las de más de una hora).
    public static string? GuardarImagenCopiada(byte[] png)
    {
        // Returns null on any failure.
        try
        {
            Directory.CreateDirectory(CarpetaCopiados);
            // Before saving, PNG files last written more than an hour ago are deleted; one that
            // cannot be deleted is left for a later call.
            foreach (string vieja in Directory.EnumerateFiles(CarpetaCopiados, "*.png"))
            {
                try
                {
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(vieja) > TimeSpan.FromHours(1))
                        File.Delete(vieja);
                }
                catch (Exception) { }
            }
            // The name comes from local time down to milliseconds, in the form
            // imagen-yyyyMMdd-HHmmss-fff.png.
            string ruta = Path.Combine(CarpetaCopiados, $"imagen-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
            File.WriteAllBytes(ruta, png);
            return ruta;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Crea una carpeta nueva dentro del temporal del usuario para pegar ahí, y
    // borra las de más de un día.
    public static string PrepararCarpetaPegado(Bitacora bitacora)
    {
        // The token is used only to find the user's temporary folder; the folders themselves are
        // created with the process identity, not by impersonation.
        nint token = TokenUsuario();
        try
        {
            // Falls back to the process's own temp path when Discos.TemporalUsuario gives null.
            string raiz = Path.Combine(Discos.TemporalUsuario(token) ?? Path.GetTempPath(), "InterViewer", "pegado");
            Directory.CreateDirectory(raiz);
            // Subfolders created more than a day ago are deleted with their contents, and an error
            // on one is ignored.
            foreach (string vieja in Directory.EnumerateDirectories(raiz))
            {
                try
                {
                    if (DateTime.UtcNow - Directory.GetCreationTimeUtc(vieja) > TimeSpan.FromDays(1))
                        Directory.Delete(vieja, true);
                }
                catch (Exception) { }
            }
            // Each call gets a fresh folder named by local time to the millisecond.
            string carpeta = Path.Combine(raiz, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }
        catch (Exception ex)
        {
            bitacora.Escribir("No se pudo preparar la carpeta para pegar: " + ex.Message);
            // An empty string signals failure; EsCarpetaPegado returns false for it, because
            // resolving an empty path throws.
            return "";
        }
        finally
        {
            if (token != nint.Zero) CloseHandle(token);
        }
    }

    public static bool EsCarpetaPegado(string carpeta)
    {
        try
        {
            // Accepts an existing folder whose full path contains the marker, ignoring case. The
            // marker ends in a separator, so folders inside the pegado root match but the root
            // itself does not.
            return Path.GetFullPath(carpeta).Contains(MarcaPegado, StringComparison.OrdinalIgnoreCase) && Directory.Exists(carpeta);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns zero when the call fails or throws; callers take zero to mean run under the current
    /// identity.
    /// </summary>
    private static nint TokenUsuario()
    {
        try
        {
            return WTSQueryUserToken((uint)Process.GetCurrentProcess().SessionId, out nint token) ? token : nint.Zero;
        }
        catch (Exception)
        {
            return nint.Zero;
        }
    }

    // Corre la acción con la identidad del usuario de la sesión; sin token, tal cual.
    private static T ComoUsuario<T>(Func<T> accion)
    {
        // The SafeAccessTokenHandle takes ownership of the token and closes it when disposed. If
        // wrapping fails, the raw handle is closed here and the action runs without impersonation.
        SafeAccessTokenHandle? manija = null;
        nint token = TokenUsuario();
        if (token != nint.Zero)
        {
            try
            {
                manija = new SafeAccessTokenHandle(token);
            }
            catch (Exception)
            {
                CloseHandle(token);
            }
        }
        if (manija == null) return accion();
        using (manija)
        {
            // The result is returned while the handle is still alive; the handle is disposed only
            // after RunImpersonated returns.
            return WindowsIdentity.RunImpersonated(manija, accion);
        }
    }

    public (bool, long) Comenzar(byte[] transferId, string ruta)
    {
        // Any previous download is closed first, so an instance streams only one file at a time.
        Cancelar();
        try
        {
            _fs = ComoUsuario(() =>
            {
                // A missing file gives null, so it is logged apart from open errors.
                // FileShare.ReadWrite allows reading while another program writes, and the stream
                // is opened for async I/O to match LeerAsync.
                if (!new FileInfo(ruta).Exists) return null;
                return new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, true);
            });
            if (_fs == null)
            {
                bitacora.Escribir("Descarga: no existe " + ruta);
                return (false, 0L);
            }
            bitacora.Escribir($"Descarga '{ruta}' ({_fs.Length} bytes).");
            // The length returned lets the caller plan offsets for LeerAsync.
            return (true, _fs.Length);
        }
        catch (Exception ex)
        {
            bitacora.Escribir("No se pudo abrir para descargar: " + ex.Message);
            Cancelar();
            return (false, 0L);
        }
    }

    // Lee en Buffer desde offset; devuelve los bytes leídos y si se llegó al final.
    public async Task<(int, bool)> LeerAsync(byte[] transferId, long offset, int len, CancellationToken ct)
    {
        // Without an open stream, every read reports the end with zero bytes.
        if (_fs == null) return (0, true);
        try
        {
            // An offset at or past the end gives (0, true) but leaves the stream open; only a
            // finished read or an error closes it.
            if (offset < 0L || offset >= _fs.Length) return (0, true);
            // Requests are capped at 262144 bytes. For a 600000-byte file, offsets 0 and 262144
            // return 262144 bytes each, and offset 524288 returns 75712 with fin true.
            if (len > _buffer.Length) len = _buffer.Length;
            if (len <= 0) return (0, offset >= _fs.Length);
            // Seeks only when the caller jumps, so sequential reads skip the seek.
            if (_fs.Position != offset) _fs.Seek(offset, SeekOrigin.Begin);
            int leidos = await _fs.ReadAsync(_buffer.AsMemory(0, len), ct);
            // A zero-byte read or reaching the length ends the transfer and closes the stream, so
            // later reads return (0, true).
            bool fin = leidos == 0 || offset + leidos >= _fs.Length;
            if (fin) Cancelar();
            return (leidos, fin);
        }
        catch (Exception ex)
        {
            bitacora.Escribir("Error leyendo para descargar: " + ex.Message);
            Cancelar();
            return (0, true);
        }
    }

    public void Cancelar()
    {
        // Can be called any number of times: dispose errors are ignored and the field is always
        // cleared.
        try { _fs?.Dispose(); } catch (Exception) { }
        _fs = null;
    }

    public void Dispose() => Cancelar();
}
