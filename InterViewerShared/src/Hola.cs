namespace InterViewer.Shared;

/// <summary>
/// Primer mensaje del supervisor al conectar.
/// Lleva un desafío que el agente deberá firmar.
/// </summary>
public sealed record Hola(int Version, string Desafio) : Mensaje;
