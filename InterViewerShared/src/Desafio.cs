/*
 * Defines an immutable message record that carries a single string, Valor.
 */
namespace InterViewer.Shared;

public sealed record Desafio(string Valor) : Mensaje;
