using System.IO;
using InterViewer.Auxiliar;
using InterViewer.Shared;

// Arranque del Auxiliar: el servicio del agente lo lanza en la sesión del usuario con el modo que
// corresponde; cada modo devuelve su código de salida.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class Programa
{
    private static int Main(string[] args)
    {
        var bitacora = new Bitacora(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "InterViewerAgente"), "auxiliar.log");
        switch (args)
        {
            case ["--pp-leer", var archivo]: return PortapapelesIpc.Leer(archivo);
            case ["--pp-escribir", var archivo]: return PortapapelesIpc.Escribir(archivo);
            case ["--soporte"]: return VentanaSoporte.Mostrar();
            case ["--terminos"]: return AvisoTerminos.Mostrar();
            case ["--sesion", var tuberia]: return SesionAuxiliar.Ejecutar(tuberia, bitacora);
            default:
                bitacora.Escribir("Auxiliar: modo no reconocido: " + string.Join(' ', args));
                return 2;
        }
    }
}
