/*
 * The code shows a topmost window with the public ID and current password. It polls the support
 * data file every 1.5 s and refreshes the fields when the file content changes. Copy buttons place
 * each value on the clipboard without spaces. `Mostrar` runs the window's message loop on its own
 * STA thread and blocks until the window closes.
 */
using System.Drawing;
using System.Windows.Forms;
using InterViewer.Shared;

namespace InterViewer.Auxiliar;

/// <summary>
/// Panel mínimo de soporte rápido: muestra el ID y la
/// contraseña vigente para que el cliente se los dé al técnico.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class VentanaSoporte : Form
{
    private readonly TextBox _id = Campo();
    private readonly TextBox _clave = Campo();
    private readonly Label _estado = new()
    {
        AutoSize = true, ForeColor = Color.Gray, Location = new Point(20, 268), MaximumSize = new Size(350, 0)
    };
    /// <summary>
    /// Raw file content from the last read. Identical content is not parsed again.
    /// </summary>
    private string _ultimo = "";

    /// <summary>La ventana en su propio hilo (STA para el portapapeles); devuelve 0 al cerrarse.</summary>
    public static int Mostrar()
    {
        var hilo = new Thread(() =>
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new VentanaSoporte());
        });
        // STA is required for `Clipboard.SetText`, used by the copy buttons.
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
        // Blocks the caller until the window is closed.
        hilo.Join();
        return 0;
    }

    private VentanaSoporte()
    {
        Text = "InterViewer — Soporte rápido";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(390, 300);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        TopMost = true;

        var titulo = new Label
        {
            Text = "InterViewer — Soporte rápido", Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            AutoSize = true, Location = new Point(20, 18)
        };
        var detalle = new Label
        {
            Text = "Comparta estos dos datos con quien le va a dar soporte:",
            AutoSize = true, MaximumSize = new Size(350, 0), Location = new Point(20, 52)
        };

        var eId = new Label { Text = "Su ID", ForeColor = Color.Gray, AutoSize = true, Location = new Point(20, 90) };
        _id.Location = new Point(20, 110); _id.Size = new Size(270, 38);
        var copiarId = Boton("Copiar", 300, 110, () => Copiar(_id.Text));

        var eClave = new Label { Text = "Contraseña", ForeColor = Color.Gray, AutoSize = true, Location = new Point(20, 158) };
        _clave.Location = new Point(20, 178); _clave.Size = new Size(270, 38);
        var copiarClave = Boton("Copiar", 300, 178, () => Copiar(_clave.Text));

        var nota = new Label
        {
            Text = "La contraseña cambia después de cada conexión.",
            ForeColor = Color.Gray, AutoSize = true, MaximumSize = new Size(350, 0),
            Location = new Point(20, 228)
        };

        Controls.AddRange([titulo, detalle, eId, _id, copiarId, eClave, _clave, copiarClave, nota, _estado]);
        // Reads once before the timer starts so the fields fill immediately.
        Leer();
        // The WinForms timer ticks on the UI thread, so `Leer` can update controls directly.
        var temporizador = new System.Windows.Forms.Timer { Interval = 1500 };
        temporizador.Tick += (_, _) => Leer();
        temporizador.Start();
    }

    private static TextBox Campo() => new()
    {
        ReadOnly = true, Font = new Font("Consolas", 20f, FontStyle.Bold),
        TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.FixedSingle,
        BackColor = Color.FromArgb(245, 247, 250)
    };

    private static Button Boton(string texto, int x, int y, Action al)
    {
        var b = new Button { Text = texto, Location = new Point(x, y), Size = new Size(72, 38) };
        b.Click += (_, _) => al();
        return b;
    }

    private void Leer()
    {
        try
        {
            var ruta = ContrasenaSoporte.ArchivoDatos;
            // With no file, only the status changes, and the ID and password fields keep what they
            // showed.
            if (!File.Exists(ruta))
            { _estado.Text = "Conectando con InterViewer…"; return; }

            var raw = File.ReadAllText(ruta);
            if (raw == _ultimo) return;
            _ultimo = raw;
            var datos = System.Text.Json.JsonSerializer.Deserialize<DatosSoporte>(raw, Protocolo.Json);
            if (datos is null || string.IsNullOrEmpty(datos.IdPublico))
            { _estado.Text = "Conectando con InterViewer…"; return; }

            _id.Text = EspaciarId(datos.IdPublico);
            _clave.Text = datos.Contrasena;
            _estado.Text = "En línea. Esperando que alguien se conecte.";
        }
        catch { /* archivo a medio escribir: se reintenta en el próximo tick */ }
    }

    private static void Copiar(string s)
    {
        // Removes the spaces added by `EspaciarId`. Blank text is not copied, and clipboard errors
        // are ignored.
        try { if (!string.IsNullOrWhiteSpace(s)) Clipboard.SetText(s.Replace(" ", "")); } catch { }
    }

    private static string EspaciarId(string id)
        => id.Length == 9 ? $"{id[..3]} {id.Substring(3, 3)} {id[6..]}" : id;
}
