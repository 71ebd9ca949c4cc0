// Trozo que sale del proceso Auxiliar: si es de control y sus datos.
internal readonly record struct OutgoingChunk(bool Control, byte[] Datos);
