using System.Collections.Generic;

namespace InterViewer.Shared;

public sealed record Inventario
{
    public string NombreEquipo { get; init; } = "";
    public string Dominio { get; init; } = "";
    public string Fabricante { get; init; } = "";   // "Dell Inc." / "HP" / "Lenovo" / "Microsoft Corporation" si es VM
    public string Modelo { get; init; } = "";       // "PowerEdge R760" / "VMware Virtual Platform"
    public string NumeroSerie { get; init; } = "";

    public string SistemaOperativo { get; init; } = "";
    public string VersionSo { get; init; } = "";
    public string Arquitectura { get; init; } = "";
    public bool EsServidor { get; init; }

    public string Cpu { get; init; } = "";
    public int Nucleos { get; init; }
    public long RamMb { get; init; }

    public List<Disco> Discos { get; init; } = new();
    public List<string> IpsLocales { get; init; } = new();

    public string? UsuarioLogueado { get; init; }
    public bool? UsuarioEsAdmin { get; init; }

    public long UptimeMinutos { get; init; }
    public string VersionAgente { get; init; } = "";

    /// <summary>
    /// Inventario de software instalado.
    /// </summary>
    public List<ProgramaInstalado>? Software { get; init; } = new();
}

public record Disco(string Unidad, double TotalGb, double LibreGb);

/// <summary>
/// Un programa instalado, como lo reporta el agente.
/// </summary>
public sealed record ProgramaInstalado(string Nombre, string Version, string Editor);
