namespace InterViewer.Shared;

public enum EstadoEquipo { Pendiente, Activo, Rechazado, Baja }

/// <summary>Bits de permiso del modelo de control fino (ADR-0011). Cada bit habilita una capacidad
/// específica. Almacenado como int en la BD.
/// VerPantalla+Controlar permiten transmitir imágenes y controlar el equipo. El resto gatea las
/// capacidades específicas de Fases 2-3.</summary>
[Flags]
public enum Permisos
{
    Ninguno           = 0,
    VerPantalla       = 1 << 0,   // capturar y transmitir pantalla
    Controlar         = 1 << 1,   // mouse + teclado inyectados (requiere VerPantalla)
    Portapapeles      = 1 << 2,   // portapapeles del equipo
    ArchivosUsuario   = 1 << 3,   // explorador bajo Downloads/Desktop/Documents (Fase 2)
    ArchivosElevado   = 1 << 4,   // explorador sobre C:\ excluyendo Windows/AppData/Bradevex (Fase 3)
    Terminal          = 1 << 5,   // PowerShell interactivo sobre el equipo (Fase 2)
    Chat              = 1 << 6,   // chat en vivo de la sesión (Fase 3)
}
