namespace InterViewer.Shared;

public enum EstadoEquipo { Pendiente, Activo, Rechazado, Baja }

/// <summary>Bits de permiso del modelo de control fino. Cada bit habilita una capacidad
/// específica. Almacenado como int en la BD.
/// VerPantalla+Controlar permiten transmitir imágenes y controlar el equipo. El resto gatea las
/// capacidades específicas.</summary>
[Flags]
public enum Permisos
{
    Ninguno           = 0,
    VerPantalla       = 1 << 0,   // capturar y transmitir pantalla
    Controlar         = 1 << 1,   // mouse + teclado inyectados (requiere VerPantalla)
    Portapapeles      = 1 << 2,   // portapapeles del equipo
    ArchivosUsuario   = 1 << 3,   // explorador bajo Downloads/Desktop/Documents
    ArchivosElevado   = 1 << 4,   // explorador sobre C:\ excluyendo Windows/AppData/Bradevex
    Terminal          = 1 << 5,   // PowerShell interactivo sobre el equipo
    Chat              = 1 << 6,   // chat en vivo de la sesión
}
