/*
 * Each public operation first checks whether the process runs as LocalSystem. If it does not, the
 * call goes straight to `Portapapeles`. Under SYSTEM, the request goes through a JSON file in a
 * shared folder. The same executable is started in the current session with the logged-on user's
 * token, and the code waits up to 8 seconds for it. Exit code 0 counts as success. A failed read
 * falls back to reading SYSTEM's own clipboard, while a failed write returns false. Every
 * temporary file is deleted in a `finally`, whatever the outcome.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using InterViewer.Shared;

namespace InterViewer.Auxiliar;

/// <summary>
/// El proceso puede correr como SYSTEM, que tiene su propio portapapeles y no ve el del usuario.
/// Para leer o escribir el del usuario se lanza este mismo ejecutable en la sesión del usuario
/// (--pp-leer / --pp-escribir), que intercambia los datos por un archivo temporal. Fuera de SYSTEM
/// se usa el portapapeles directamente.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class PortapapelesUsuario
{
    /// <summary>
    /// `Tipo` says which field carries data: `Rutas` for `Archivos`, `Png` for `Imagen`, `Texto`
    /// for `Texto`. The other fields stay empty: an empty array, null and "".
    /// </summary>
    public readonly record struct Lectura(Portapapeles.Contenido Tipo, string[] Rutas, byte[]? Png, string Texto)
    {
        /// <summary>
        /// Shared empty result, used when the clipboard holds nothing recognised or the helper
        /// reports an unknown type.
        /// </summary>
        public static readonly Lectura Nada = new(Portapapeles.Contenido.Nada, [], null, "");
    }

    /// <summary>Lee el portapapeles del usuario (texto, archivos o imagen), sea quien sea quien llama.</summary>
    public static Lectura Leer(Bitacora log)
    {
        if (!EsSystem()) return LeerDirecto();

        // The helper writes its JSON answer to this path, and this method only reads it after the
        // helper has exited.
        var tmp = ArchivoTmp("leer");
        try
        {
            if (!ComoUsuario($"--pp-leer \"{tmp}\"", 8000, log))
            {
                log.Escribir("Portapapeles: el helper de usuario no corrió; se lee como SYSTEM.");
                return LeerDirecto();
            }
            // Expected shape: a "tipo" string plus "rutas" (string array), "png" (base64) or
            // "texto". A missing property throws and ends in the catch below.
            using var doc = JsonDocument.Parse(File.ReadAllText(tmp));
            var r = doc.RootElement;
            // An unknown "tipo" yields `Nada` without falling back to a direct read.
            return r.GetProperty("tipo").GetString() switch
            {
                "archivos" => new Lectura(Portapapeles.Contenido.Archivos,
                    r.GetProperty("rutas").EnumerateArray().Select(x => x.GetString() ?? "").ToArray(),
                    null, ""),
                "imagen" => new Lectura(Portapapeles.Contenido.Imagen, [], B64(r, "png"), ""),
                "texto" => new Lectura(Portapapeles.Contenido.Texto, [], null, r.GetProperty("texto").GetString() ?? ""),
                _ => Lectura.Nada
            };
        }
        catch (Exception ex)
        {
            // Any failure here, such as a missing file, malformed JSON or invalid base64, falls
            // back to the direct read, which sees SYSTEM's clipboard rather than the user's.
            log.Escribir($"Portapapeles: no se pudo leer como usuario ({ex.Message}); se lee como SYSTEM.");
            return LeerDirecto();
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>Pone texto en el portapapeles del usuario.</summary>
    public static bool Escribir(string texto, Bitacora log)
    {
        // Serialized as {"tipo":"texto","texto":...} for the helper.
        if (EsSystem()) return EscribirComoUsuario(new { tipo = "texto", texto }, log);
        return EscribirDirectoTexto(texto);
    }

    /// <summary>Pone una lista de archivos en el portapapeles del usuario (para pegar archivos con
    /// Ctrl+V en el escritorio recibido).</summary>
    public static bool EscribirArchivos(IReadOnlyList<string> rutas, Bitacora log)
    {
        if (EsSystem()) return EscribirComoUsuario(new { tipo = "archivos", rutas }, log);
        return Portapapeles.EscribirArchivos(rutas);
    }

    /// <summary>Pone una imagen PNG en el portapapeles del usuario.</summary>
    public static bool EscribirImagen(byte[] png, Bitacora log)
    {
        // The PNG bytes are not embedded in the JSON. They go to their own temporary file, and
        // only that path travels in the "png" property.
        if (!EsSystem()) return Portapapeles.EscribirImagen(png);
        var tmp = ArchivoTmp("png");
        try
        {
            File.WriteAllBytes(tmp, png);
            // `ComoUsuario` waits for the helper to exit or time out, so the `finally` deletes the
            // PNG only after that wait.
            return EscribirComoUsuario(new { tipo = "imagen", png = tmp }, log);
        }
        catch (Exception ex) { log.Escribir($"Portapapeles: no se pudo preparar la imagen ({ex.Message})."); return false; }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// Returns true only when the helper ran and exited with code 0 within 8 s.
    /// </summary>
    private static bool EscribirComoUsuario(object instruccion, Bitacora log)
    {
        var tmp = ArchivoTmp("escribir");
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(instruccion));
            if (!ComoUsuario($"--pp-escribir \"{tmp}\"", 8000, log))
            {
                log.Escribir("Portapapeles: el helper de usuario (escribir) no corrió.");
                return false;
            }
            return true;
        }
        catch (Exception ex) { log.Escribir($"Portapapeles: no se pudo escribir como usuario ({ex.Message})."); return false; }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// Asks `QueHay` first and then calls only the reader for that format.
    /// </summary>
    private static Lectura LeerDirecto() => Portapapeles.QueHay() switch
    {
        Portapapeles.Contenido.Archivos => new Lectura(Portapapeles.Contenido.Archivos, Portapapeles.LeerArchivos(), null, ""),
        Portapapeles.Contenido.Imagen => new Lectura(Portapapeles.Contenido.Imagen, [], Portapapeles.LeerImagenPng(), ""),
        Portapapeles.Contenido.Texto => new Lectura(Portapapeles.Contenido.Texto, [], null, Portapapeles.Leer()),
        _ => Lectura.Nada
    };

    private static bool EscribirDirectoTexto(string texto)
    {
        return Portapapeles.Escribir(texto);
    }

    /// <summary>
    /// Returns null when the property is absent or an empty string. Bad base64 throws
    /// `FormatException`, which the catch in `Leer` handles.
    /// </summary>
    private static byte[]? B64(JsonElement r, string prop)
        => r.TryGetProperty(prop, out var v) && (v.GetString() is { Length: > 0 } s) ? Convert.FromBase64String(s) : null;

    private static bool EsSystem()
    {
        using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        return id.IsSystem;
    }

    /// <summary>Archivo temporal que el usuario también puede leer/escribir/borrar (carpeta compartida).</summary>
    private static string ArchivoTmp(string que)
    {
        // One folder under CommonApplicationData is shared by the SYSTEM process and the helper
        // running as the user.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "InterViewerAgente", "pp");
        Directory.CreateDirectory(dir);
        // Grants BUILTIN\Users Modify, inherited by files and subfolders, so the user's helper can
        // read, write and delete files created by SYSTEM. This is repeated on every call, and a
        // failure is ignored while the path is still returned.
        try
        {
            var di = new DirectoryInfo(dir);
            var seg = di.GetAccessControl();
            seg.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            di.SetAccessControl(seg);
        }
        catch { }
        // A GUID in "N" format (32 hex digits) gives each call its own file name.
        return Path.Combine(dir, $"{que}-{Guid.NewGuid():N}.json");
    }

    private static bool ComoUsuario(string argumentos, int timeoutMs, Bitacora log)
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return false;
        // `WTSQueryUserToken` returns the primary token of the user logged on to this process's
        // session and requires a LocalSystem-level caller, which is why it is used only under
        // SYSTEM.
        if (!WTSQueryUserToken((uint)System.Diagnostics.Process.GetCurrentProcess().SessionId, out IntPtr token) || token == IntPtr.Zero)
        {
            log.Escribir($"Portapapeles: WTSQueryUserToken falló: {Marshal.GetLastWin32Error()}");
            return false;
        }
        var entorno = IntPtr.Zero;
        try
        {
            // Builds the user's environment variables from the token. The block is released in the
            // `finally` when non-zero.
            CreateEnvironmentBlock(out entorno, token, false);
            // winsta0\default is the interactive window station and desktop, where the user's
            // clipboard lives. `cb` must hold the struct size.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // The quoted executable is repeated as the first token of the command line so the
            // helper sees `argumentos` as its normal arguments.
            if (!CreateProcessAsUser(token, exe, $"\"{exe}\" {argumentos}", IntPtr.Zero, IntPtr.Zero, false,
                CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT, entorno, null, ref si, out PROCESS_INFORMATION pi))
            {
                log.Escribir($"Portapapeles: CreateProcessAsUser falló: {Marshal.GetLastWin32Error()}");
                return false;
            }
            // The thread handle is not needed, so it is closed immediately.
            CloseHandle(pi.hThread);
            // A result of 0 (WAIT_OBJECT_0) means the helper exited. Any other value means a
            // timeout or failure.
            var espera = WaitForSingleObject(pi.hProcess, (uint)timeoutMs);
            // Starting at uint.MaxValue keeps a helper that never finished from looking like a
            // success.
            uint codigo = uint.MaxValue;
            if (espera == 0) GetExitCodeProcess(pi.hProcess, out codigo);
            else log.Escribir("Portapapeles: el helper no terminó a tiempo.");
            CloseHandle(pi.hProcess);
            return espera == 0 && codigo == 0;
        }
        finally
        {
            // The environment block and token are freed even when process creation fails.
            if (entorno != IntPtr.Zero) DestroyEnvironmentBlock(entorno);
            CloseHandle(token);
        }
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sesion, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr entorno, IntPtr token, bool heredar);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr entorno);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? app, string cmd, IntPtr procAttr, IntPtr hiloAttr,
        bool heredar, uint flags, IntPtr entorno, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr h, uint ms);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr h, out uint codigo);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// Win32 creation flags: start without a console window, and mark the environment block as
    /// Unicode, as `CreateEnvironmentBlock` produces.
    /// </summary>
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    /// <summary>
    /// Mirrors the Win32 STARTUPINFOW layout. Field order and types must match it exactly, and the
    /// Unicode charset marshals the strings as wide characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb; public string? lpReserved; public string lpDesktop; public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
        public int dwFlags; public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// Filled by `CreateProcessAsUser`. Both handles must be closed by the caller, as done above.
    /// </summary>
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }
}
