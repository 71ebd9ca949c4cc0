namespace InterViewer.Shared;

/// <summary>
/// Registro persistente de diagnóstico. Los programas interactivos en
/// Session 0 no tienen consola visible al usuario, hay que escribir a
/// archivo para poder depurar.
/// </summary>
public sealed class Bitacora
{
    private readonly string _archivo;
    private readonly object _lock = new();

    public Bitacora(string carpeta, string nombre)
    {
        try { Directory.CreateDirectory(carpeta); } catch (Exception) { }
        _archivo = Path.Combine(carpeta, nombre);
    }

    public void Escribir(string texto)
    {
        try
        {
            lock (_lock)
            {
                File.AppendAllText(_archivo,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {texto}{Environment.NewLine}");

                // Recorte sencillo para que no crezca sin límite.
                var info = new FileInfo(_archivo);
                if (info.Length > 524_288)
                {
                    var lineas = File.ReadAllLines(_archivo);
                    File.WriteAllLines(_archivo, lineas[(lineas.Length / 2)..]);
                }
            }
        }
        catch (Exception) { }
    }
}
