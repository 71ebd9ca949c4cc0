namespace InterViewer.Shared;

/// <summary>
/// Qué sesión captura el escritorio en un equipo multisesión.
///
/// <para><c>WTSGetActiveConsoleSessionId</c> acierta cuando sólo hay una
/// sesión iniciada. En escritorio remoto o con Citrix son varias a la vez.</para>
/// </summary>
public static class EleccionSesion
{
    /// <summary>0xFFFFFFFF: no hay sesión con usuario conectado.</summary>
    public const uint SinConsola = 0xFFFFFFFF;

    public static uint Elegir(uint consola, IReadOnlyList<Sesion> activasConUsuario, bool esServidor = false)
    {
        if (esServidor)
            return consola;
        if (activasConUsuario.Count == 0)
            return consola;
        if (activasConUsuario.Count == 1)
            return activasConUsuario[0].Id;

        // Si hay alguna sesión de administrador, se elige entre ellas; si no
        // hay ninguna, todas valen. Gana la de entrada más reciente.
        bool hayAdmin = false;
        foreach (var s in activasConUsuario)
            if (s.EsAdmin) { hayAdmin = true; break; }

        var elegida = activasConUsuario[0];
        var mejor = false;
        foreach (var s in activasConUsuario)
        {
            if (hayAdmin && !s.EsAdmin)
                continue;
            if (!mejor || s.UltimoInput > elegida.UltimoInput)
            {
                elegida = s;
                mejor = true;
            }
        }
        return elegida.Id;
    }

    public readonly record struct Sesion(uint Id, bool EsAdmin, long UltimoInput);
}
