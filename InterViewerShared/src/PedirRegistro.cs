namespace InterViewer.Shared;

/// <summary>
/// El controlador pide el registro de un equipo: aparecerá en la lista de
/// solicitudes para que el operador pueda autorizarlo.
/// </summary>
public sealed record PedirRegistro(Guid PedidoId, string Empresa, string Tecnico) : Mensaje;

/// <summary>
/// La respuesta del operador a la solicitud de registro.
/// <see cref="Terminos"/> es opcional.
/// </summary>
public sealed record RespuestaRegistro(Guid PedidoId, bool Aceptado, string? Terminos = null) : Mensaje;
