namespace InterViewer.Shared;

public sealed record ActualizarApp : Mensaje;

/// <summary>Confirmación: la aplicación está actualizada.</summary>
public sealed record AppActualizada(string Hash, string Version) : Mensaje;
