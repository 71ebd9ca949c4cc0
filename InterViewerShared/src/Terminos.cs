namespace InterViewer.Shared;

/// <summary>Términos y condiciones de uso de InterViewer: fuente única que el agente muestra en la primera
/// ejecución del usuario, que la consola aloja en /agente/terminos y que el instalador acerca al cliente.
/// La cadena de la aceptación ("&lt;Version&gt; &lt;fecha-ISO-hora&gt;") prueba que el equipo aceptó
/// Y CUÁL fue el texto aceptado: si Version sube, los equipos deben reaceptar.</summary>
public static class Terminos
{
    /// <summary>Versión vigente del texto. ⚠️ Cambiar el texto de Texto/UrlPublica implica subir esta versión
    /// (los controles de consentimiento usan igualdad estricta: cualquier versión distinta exige reaceptar).</summary>
    public const string Version = "2026-10-25.2";

    /// <summary>URL publicada del mismo texto (la aloja la consola en /agente/terminos). ⚠️ Despliegue: el
    /// host debe instalar su certificado TLS público (SAN = este host) para que un equipo del cliente abra
    /// el texto desde el agente sin advertencias — el enlace "Ver términos" del popup lo usa.</summary>
    public const string UrlPublica = "https://soporte.example/agente/terminos";

    /// <summary>Resumen en castellano de los cambios respecto de la versión anterior, para los textos que
    /// muestra el programa. ⚠️ Actualizar junto con Version + Texto.</summary>
    public const string ResumenCambios =
        "Ahora se detalla qué datos técnicos del equipo informa el programa, se aclara que puede actualizarse a distancia en forma automática (solo con versiones firmadas por Bradevex) y cómo desinstalarlo desde Aplicaciones instaladas de Windows.";

    public const string Texto =
"TÉRMINOS Y CONDICIONES DE USO — InterViewer\r\n" +
"Bradevex Business Solutions\r\n" +
"\r\n" +
"Al instalar y/o utilizar InterViewer (\"el software\") usted acepta estos términos. Si no está de acuerdo, no lo instale ni lo use.\r\n" +
"\r\n" +
"1. QUÉ ES. InterViewer es una herramienta de soporte y asistencia técnica remota que permite que un técnico autorizado vea y controle este equipo durante una sesión de soporte, con el fin de brindar asistencia.\r\n" +
"\r\n" +
"2. USO AUTORIZADO. Usted declara ser el titular o usuario legítimo de este equipo, o contar con autorización suficiente para instalar el software y para permitir el acceso remoto. Se compromete a utilizarlo únicamente de forma lícita y a no emplearlo para acceder a equipos o datos sin autorización. El uso indebido es de su exclusiva responsabilidad.\r\n" +
"\r\n" +
"3. CONSENTIMIENTO AL ACCESO REMOTO. Mientras el software esté activo, el equipo puede ser accedido mediante su ID y contraseña, o por los técnicos de la empresa o proveedor de soporte que lo administra, si el equipo fue agregado a su cuenta o instalado con su instalador. Usted consiente dicho acceso para las finalidades de soporte. El software muestra un aviso visible mientras una sesión está en curso.\r\n" +
"\r\n" +
"4. DATOS. Para el soporte y la administración, el software informa al servidor datos técnicos del equipo: nombre del equipo, sistema operativo, hardware, espacio en disco, direcciones IP, usuario con sesión iniciada y estado de conexión. Durante las sesiones se transmiten imágenes de pantalla y comandos de teclado/mouse, cifrados de extremo a extremo; el técnico podrá ver el contenido que esté visible en pantalla durante la sesión. El software no se provee para recolectar otra información personal. Usted es responsable de la información que exponga durante una sesión.\r\n" +
"\r\n" +
"5. ACTUALIZACIONES. El software puede actualizarse o modificarse de forma remota y automática (por ejemplo, para corregir errores, mejorar la seguridad o agregar funciones), sin intervención del usuario. Las actualizaciones están firmadas digitalmente por Bradevex Business Solutions y el software solo instala versiones con una firma válida. Al aceptar estos términos, usted consiente dichas actualizaciones.\r\n" +
"\r\n" +
"6. SIN GARANTÍAS. El software se entrega \"TAL CUAL\" y \"SEGÚN DISPONIBILIDAD\", sin garantías de ningún tipo, expresas o implícitas, incluyendo —sin limitación— garantías de comerciabilidad, idoneidad para un fin particular, disponibilidad continua o ausencia de errores.\r\n" +
"\r\n" +
"7. LÍMITE DE RESPONSABILIDAD. En la máxima medida permitida por la ley, Bradevex Business Solutions no será responsable por daños directos, indirectos, incidentales, especiales o emergentes, ni por pérdida de datos, lucro cesante o interrupción de la actividad, derivados del uso o la imposibilidad de uso del software o de las sesiones de soporte. Usted utiliza el software bajo su propio riesgo.\r\n" +
"\r\n" +
"8. DISPONIBILIDAD Y CAMBIOS. El servicio puede modificarse, suspenderse o discontinuarse en cualquier momento, sin aviso. Estos términos pueden actualizarse; el uso continuado implica su aceptación.\r\n" +
"\r\n" +
"9. DESINSTALACIÓN. Usted puede dejar de ser accesible cerrando la aplicación (si no está instalada como servicio) o desinstalando el agente en cualquier momento desde \"Aplicaciones instaladas\" de Windows (requiere permisos de administrador).\r\n" +
"\r\n" +
"10. LEY APLICABLE. Estos términos se rigen por las leyes de la República Argentina, y toda controversia se someterá a los tribunales competentes del domicilio de Bradevex Business Solutions.\r\n" +
"\r\n" +
"Al aceptar, usted declara haber leído, comprendido y aceptado estos términos y condiciones.\r\n";

    /// <summary>true si la aceptación guardada sigue al día: la cadena guarda "&lt;versión&gt; &lt;fecha&gt;" y el primer
    /// token es el número de versión, que se compara con <see cref="Version"/>; la fecha no interviene.</summary>
    public static bool Vigente(string? aceptada)
        => aceptada?.Split(' ')[0] == Version;
}
