using System.Runtime.InteropServices;

namespace InterViewer.Auxiliar;

/// <summary>
/// Decide cuándo un cambio del portapapeles de la sesión se manda a quien mira: el número de
/// secuencia lo da el sistema (cambia con cada copia); se manda un cambio estable que apareció
/// a poco de un input del técnico, y no lo que la propia sesión escribió.
/// </summary>
internal sealed class VigiaPortapapeles
{
    // Margen de estabilidad: 0,6 s sin cambios antes de leerlo, para que otro programa no esté a
    // media escritura.
    private const long EstableMs = 600;
    // Cuánto después de un input del técnico un cambio todavía se le atribuye.
    private const long VentanaInputMs = 5000;
    // Durante cuánto tiempo lo recién mandado cuenta como tal.
    private const long RecienMandadoMs = 3000;

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    /// <summary>Número de secuencia del portapapeles de esta sesión. Devuelve 0 si no es legible ahora.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static uint Secuencia()
        => GetClipboardSequenceNumber();

    // La secuencia arranca en el valor actual: lo que la sesión ya tenía copiado no cuenta.
    private uint _visto;
    private uint _candidato;
    private long _ultimoInput = long.MinValue / 2;
    private long _candidatoDesde;
    private uint _mandado;
    private long _mandadoEn = long.MinValue / 2;

    public void Iniciar(uint secuencia) => _visto = _candidato = secuencia;

    /// <summary>El técnico tocó el teclado o el ratón.</summary>
    public void InputDelTecnico(long ahoraMs) => _ultimoInput = ahoraMs;

    /// <summary>La sesión puso algo en su portapapeles; no vale para mandarse de vuelta.</summary>
    public void EscritoPorLaSesion(uint secuencia) => _visto = _candidato = secuencia;

    /// <summary>Si el portapapeles con este número se tiene que mandar: estable y aparecido a poco
    /// de un input del técnico. Queda «visto» aunque no se mande.</summary>
    public bool DebeMandar(uint secuencia, long ahoraMs)
    {
        if (secuencia == 0 || secuencia == _visto) return false;

        if (secuencia != _candidato)
        {
            _candidato = secuencia;
            _candidatoDesde = ahoraMs;
            return false;
        }
        if (ahoraMs - _candidatoDesde < EstableMs) return false;
        _visto = secuencia;

        // Solo cuenta si el cambio apareció a poco de un input del técnico.
        if (_candidatoDesde - _ultimoInput > VentanaInputMs) return false;

        Mandado(secuencia, ahoraMs);
        return true;
    }

    /// <summary>Marca el portapapeles de esta sesión como mandado, para no volver a mandarlo.</summary>
    public void Mandado(uint secuencia, long ahoraMs)
    {
        _visto = _candidato = _mandado = secuencia;
        _mandadoEn = ahoraMs;
    }

    /// <summary>Si este número es el último mandado y se mandó hace menos de RecienMandadoMs.</summary>
    public bool RecienMandado(uint secuencia, long ahoraMs)
        => secuencia == _mandado && ahoraMs - _mandadoEn < RecienMandadoMs;
}
