namespace InterViewer.Auxiliar;

using System.Runtime.InteropServices;
using InterViewer.Shared;

// Aviso que el Auxiliar muestra cuando se actualizaron los Términos y
// condiciones: un cuadro de mensaje del sistema con un solo botón Aceptar,
// siempre visible y al frente.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AvisoTerminos
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint ventana, string texto, string titulo, uint tipo);

    public static int Mostrar()
    {
        string texto = $"Se actualizaron los Términos y condiciones de InterViewer, el programa de soporte remoto instalado en este equipo.\n\n{Terminos.ResumenCambios}\n\nPuede leerlos completos en:\n{Terminos.UrlPublica}\n\nMientras InterViewer siga instalado en este equipo, se aplican los términos actualizados. Si no está de acuerdo, pídale a quien administra el equipo que lo desinstale (o hágalo usted desde Aplicaciones instaladas, con permisos de administrador).";
        // MB_OK | MB_ICONINFORMATION = 0x40 | MB_SETFOREGROUND = 0x10000 | MB_TOPMOST = 0x40000.
        int r = MessageBoxW(nint.Zero, texto, "InterViewer — Términos y condiciones actualizados", 0x00000040u | 0x00010000u | 0x00040000u);
        // IDOK (1) → 0; cualquier otra respuesta → 2.
        return r != 1 ? 2 : 0;
    }
}
