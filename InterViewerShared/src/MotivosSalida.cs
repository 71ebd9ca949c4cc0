namespace InterViewer.Shared;

public sealed record Saliendo(string Motivo) : Mensaje;

/// <summary>Los motivos admitidos para <see cref="Saliendo"/>.</summary>
public static class MotivosSalida
{
    /// <summary>Se pidió apagado.</summary>
    public const string Apagado = "apagado";

    /// <summary>El supervisor se cierra para actualizarse.</summary>
    public const string Actualizando = "actualizando";

    /// <summary>Se pidió parar el puesto.</summary>
    public const string Detenido = "detenido";

    /// <summary>El equipo se quedó sin red.</summary>
    public const string SinConexion = "sin-conexion";

    public static bool Valido(string? m) =>
        m is Apagado or Actualizando or Detenido or SinConexion;
}
