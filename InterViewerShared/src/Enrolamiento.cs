using System.Text.Json.Serialization;

namespace InterViewer.Shared;

/// <summary>Alta de un equipo con un token de enrolamiento. Puede traer ya la contraseña del panel y los
/// términos aceptados.</summary>
public sealed record PedidoEnrolamiento(
    string Token,
    string ClavePublica,
    string NombreEquipo,
    string VersionAgente,
    string? ContrasenaHash = null,
    string? ContrasenaSalt = null,
    string? TerminosAceptados = null);

/// <summary>Saliendo: el propio equipo avisa a Control de que ya no debe existir. Se
/// firma como el resto.</summary>
public sealed record PedidoDesinstalacion(Guid EquipoId, string Cuando, string Firma);

/// <summary>Primer arranque: antes de que exista ningún equipo con esta clave. Quien llega aquí
/// no ha identificado nada todavía; la prueba de que la clave de verdad es suya es un desafío aparte.
/// Puede traer ya la contraseña del panel: el usuario la aporta en esta misma ventana.</summary>
public sealed record PedidoRegistroGeneral(
    string ClavePublica,
    string NombreEquipo,
    string VersionAgente,
    string? ContrasenaHash,
    string? ContrasenaSalt,
    string? TerminosAceptados = null,
    string? Desafio = null,
    string? Firma = null);

/// <summary>Se pide antes de nada que pueda mentir: quien llama dice ser la clave y el servidor contesta
/// con un desafío. Sólo el que tiene la clave privada sabe firmarlo.</summary>
public sealed record PedidoDesafioRegistro(string ClavePublica);
public sealed record RespuestaDesafioRegistro(string Desafio);

public sealed record RespuestaEnrolamiento(Guid EquipoId, string IdPublico, EstadoEquipo Estado, string Firma);
