/*
 * Records that carry the session handshake messages: the agent's greeting, the agent's ECDH key
 * with its screens, and the technician's ECDH key.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InterViewer.Shared;

public sealed record SesionAgenteHola(Guid SesionId, string Firma);

public sealed record SesionAgenteClave(string EcdhPublica, string Firma, Pantalla[] Pantallas, bool Terminal = false);

public sealed record SesionTecnicoClave(string EcdhPublica, bool Reconexion = false);
