namespace InterViewer.Shared;

/// <summary>
/// Mensaje del agente con su identidad.
/// La firma completa el intercambio del desafío.
/// </summary>
public sealed record Identificar(
    Guid EquipoId,
    string Desafio,
    string Firma,
    string VersionAgente,
    string? TerminosAceptados = null,
    bool Portatil = false,
    string? HashApp = null,
    string? VersionApp = null) : Mensaje;
