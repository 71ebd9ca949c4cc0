using System.Runtime.Versioning;
using System.Text.Json.Serialization;

namespace InterViewer.Shared;

/// <summary>
/// Mensaje del protocolo. El discriminador <c>tipo</c> lo añade <c>System.Text.Json</c> automáticamente.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "tipo", UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization)]
[JsonDerivedType(typeof(Hola), "hola")]
[JsonDerivedType(typeof(Identificar), "identificar")]
[JsonDerivedType(typeof(Bienvenido), "bienvenido")]
[JsonDerivedType(typeof(Desafio), "desafio")]
[JsonDerivedType(typeof(RespuestaDesafio), "respuestaDesafio")]
[JsonDerivedType(typeof(Rechazado), "rechazado")]
[JsonDerivedType(typeof(Latido), "latido")]
[JsonDerivedType(typeof(InformeInventario), "inventario")]
[JsonDerivedType(typeof(PedirInventario), "pedirInventario")]
[JsonDerivedType(typeof(IniciarSesion), "iniciarSesion")]
[JsonDerivedType(typeof(Actualizar), "actualizar")]
[JsonDerivedType(typeof(Reiniciar), "reiniciar")]
[JsonDerivedType(typeof(NuevaContrasena), "nuevaContrasena")]
[JsonDerivedType(typeof(Saliendo), "saliendo")]
[JsonDerivedType(typeof(ActualizarApp), "actualizarApp")]
[JsonDerivedType(typeof(AppActualizada), "appActualizada")]
[JsonDerivedType(typeof(PedirRegistro), "pedirRegistro")]
[JsonDerivedType(typeof(RespuestaRegistro), "respuestaRegistro")]
[JsonDerivedType(typeof(BloquearEquipo), "bloquearEquipo")]
public abstract record Mensaje;
