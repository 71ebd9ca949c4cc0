namespace InterViewer.Shared;

/// <summary>
/// Respuesta a <see cref="Identificar"/>, con el estado del equipo.
/// </summary>
public sealed record Bienvenido(
    string Firma,
    EstadoEquipo Estado,
    string IdPublico,
    string? Organizacion = null) : Mensaje;
