namespace InterViewer.Auxiliar;

/// <summary>
/// Una fuente de vídeo del Auxiliar: monitores disponibles, seleccionar uno y extraer su frame.
/// </summary>
internal interface IFuente : IDisposable
{
    /// <summary>Monitores (salidas) que la fuente puede mostrar/capturar.</summary>
    IReadOnlyList<Monitor> Monitores { get; }

    /// <summary>Selecciona el monitor por indice. Prepara lo necesario para Capturar.</summary>
    void Seleccionar(int indice);

    /// <summary>Extrae un frame del monitor seleccionado. esperaMs = espera interna. true si hay frame.</summary>
    bool Capturar(out byte[] bgra, out int ancho, out int alto, out int stride, int esperaMs);
}
