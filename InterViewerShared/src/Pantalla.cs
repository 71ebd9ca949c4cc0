namespace InterViewer.Shared;

/// <summary>Descriptor de una pantalla conectada al equipo del agente.</summary>
public sealed record Pantalla(int Indice, int Ancho, int Alto, bool Principal);
