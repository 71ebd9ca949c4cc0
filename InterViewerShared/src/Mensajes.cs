/*
 * Declares the sealed message records, each deriving from Mensaje, for challenge answers,
 * rejections, heartbeats, inventory, session start, and restart, lock, update and password
 * requests.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InterViewer.Shared;

public sealed record RespuestaDesafio(string Firma) : Mensaje;

public sealed record Rechazado(string Motivo, bool Definitivo) : Mensaje;

/// <summary>
/// Memory and network figures are optional and stay null when omitted.
/// </summary>
public sealed record Latido(string Usuario, int? MemoriaUsadaMb = null, int? MemoriaTotalMb = null, string? Red = null) : Mensaje;

public sealed record InformeInventario(Inventario Datos) : Mensaje;

public sealed record PedirInventario : Mensaje;

/// <summary>
/// The trailing parameters have defaults, so callers may leave them out.
/// </summary>
public sealed record IniciarSesion(Guid SesionId, string Token, Permisos Permisos, bool PedirAceptacion, string Tecnico, string TecnicoNombre = "", string Organizacion = "Organizacion Ejemplo", string? FotoTecnico = null, bool? EsServidor = null) : Mensaje;

public sealed record Actualizar : Mensaje;

/// <summary>
/// With no arguments, this means 60 seconds, not forced, and an empty reason.
/// </summary>
public sealed record Reiniciar(int Segundos = 60, bool Forzar = false, string Motivo = "") : Mensaje;

public sealed record BloquearEquipo : Mensaje;

public sealed record NuevaContrasena(string Hash, string Salt) : Mensaje;
