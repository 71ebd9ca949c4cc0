/*
 * Small always-on-top WinForms chat window that shows the text, image and voice-note messages
 * exchanged with a technician. Messages the user sends are echoed into the history first and then
 * passed to the onTexto, onImagen or onAudio callbacks. Exceptions from those callbacks are
 * swallowed, so a failed send never breaks the window. Incoming messages arrive through Agregar,
 * AgregarImagen and AgregarAudio, which all build a bubble with Burbuja and append it through
 * AgregarAlHistorial. Recording mode is shared state: _grabando and _grabador change what the
 * attach and microphone buttons do, and ActualizarModoGrab keeps the controls in step.
 */
using System.Diagnostics;
using System.Text.Json;
using InterViewer.Shared;

namespace InterViewer.Auxiliar;

/// <summary>
/// Ventana de chat con el técnico, en la sesión del usuario (WinForms).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class VentanaChat : Form
{
    private static readonly Color Violeta = Color.FromArgb(109, 74, 232);
    private static readonly Color Texto = Color.FromArgb(30, 32, 40);
    private readonly FlowLayoutPanel _hist;
    private readonly TextBox _entrada;
    private readonly string _tecnico;
    private readonly Action<string> _onTexto;
    private readonly Action<byte[]> _onImagen;
    private readonly Action<byte[]> _onAudio;
    private Button _mic = null!, _adjuntar = null!, _enviar = null!;
    private GrabadorWav? _grabador;
    private bool _grabando, _vibrando;

    public VentanaChat(string tecnico, Action<string> onTexto,
                       Action<byte[]> onImagen, Action<byte[]> onAudio)
    {
        // Only the part before the first '(' is shown, so "Mesa (equipo 2)" becomes "Mesa". A null
        // or blank name falls back to "Técnico".
        var nombre = (tecnico ?? "").Split('(')[0].Trim();
        _tecnico = nombre.Length > 0 ? nombre : "Técnico";
        _onTexto = onTexto;
        _onImagen = onImagen;
        _onAudio = onAudio;

        Text = "InterViewer — Chat con el soporte";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        ShowInTaskbar = true;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(340, 460);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10);

        var cabecera = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Violeta };
        cabecera.Controls.Add(new Label
        {
            Text = "Chat con el soporte",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(12, 11),
        });

        _hist = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.White,
            Padding = new Padding(10, 8, 10, 8),
        };

        var barra = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 54,
            BackColor = Color.White,
            Padding = new Padding(8),
            ColumnCount = 4,
            RowCount = 1,
        };
        barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));   // 📎 adjuntar
        barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));   // 🎙 grabar
        barra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));   // texto
        barra.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));   // Enviar
        _adjuntar = Boton("📎", DockStyle.Fill, 0);
        _adjuntar.Margin = new Padding(0, 0, 4, 0);
        // While recording, the attach button acts as cancel and discards the note. The microphone
        // button stops and sends it.
        _adjuntar.Click += (_, _) => { if (_grabando) DetenerGrab(false); else Adjuntar(); };
        _mic = Boton("🎙️", DockStyle.Fill, 0);
        _mic.Margin = new Padding(0, 0, 4, 0);
        _mic.Click += (_, _) => { if (_grabando) DetenerGrab(true); else IniciarGrab(); };
        _entrada = new TextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10),
            Margin = new Padding(0, 6, 4, 6),
        };
        _entrada.KeyDown += Entrada_KeyDown;
        _enviar = Boton("Enviar", DockStyle.Fill, 0);
        _enviar.Click += (_, _) => EnviarTexto();
        barra.Controls.Add(_adjuntar, 0, 0);
        barra.Controls.Add(_mic, 1, 0);
        barra.Controls.Add(_entrada, 2, 0);
        barra.Controls.Add(_enviar, 3, 0);

        // WinForms docks controls in reverse order of addition, so adding the fill panel first
        // lets it take only the space left by the bottom bar and the header.
        Controls.Add(_hist);
        Controls.Add(barra);
        Controls.Add(cabecera);

        Shown += (_, _) => { _entrada.Focus(); };
        // A recording still running when the window closes is disposed without being sent.
        FormClosed += (_, _) => { _grabador?.Dispose(); _grabador = null; };

    }

    private static Button Boton(string texto, DockStyle dock, int ancho)
    {
        var b = new Button
        {
            Text = texto,
            Dock = dock,
            Width = ancho,
            FlatStyle = FlatStyle.Flat,
            BackColor = Violeta,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>Lo deja abajo a la derecha del área de trabajo de esa pantalla.</summary>
    public void MostrarAbajoDerecha(Screen pantalla)
    {
        var a = pantalla.WorkingArea;
        // Leaves an 18-pixel margin from the bottom-right corner of the working area, which
        // excludes the taskbar.
        Location = new Point(a.Right - Width - 18, a.Bottom - Height - 18);
        if (!Visible) Show();
    }

    public void AlFrente()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        TopMost = true;
        Activate();
    }

    /// <summary>Lo agita un instante de izquierda a derecha.</summary>
    public void Vibrar()
    {
        // The flag stops a second shake from starting mid-shake, because it would capture an
        // already displaced position as its base and leave the window off place.
        if (_vibrando || IsDisposed) return;
        _vibrando = true;
        var baseLoc = Location;
        // Decaying horizontal offsets, one per 45 ms tick: eight steps, about 360 ms, then one
        // more tick restores the original position.
        int[] pasos = { 10, -9, 8, -7, 5, -4, 3, 0 };
        var i = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 45 };
        timer.Tick += (_, _) =>
        {
            if (i >= pasos.Length || IsDisposed)
            {
                timer.Stop();
                timer.Dispose();
                _vibrando = false;
                if (!IsDisposed) Location = baseLoc;
                return;
            }
            Location = new Point(baseLoc.X + pasos[i], baseLoc.Y);
            i++;
        };
        timer.Start();
    }

    /// <summary>
    /// Builds a message bubble holding only the sender and time header. Callers add the content
    /// control and then append the bubble.
    /// </summary>
    private FlowLayoutPanel Burbuja(bool mio)
    {
        var caja = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 0, 12),
        };
        caja.Controls.Add(new Label
        {
            Text = $"{(mio ? "Usted" : _tecnico)} · {DateTime.Now:HH:mm}",
            AutoSize = true,
            ForeColor = mio ? Color.Gray : Violeta,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Margin = new Padding(0),
        });
        return caja;
    }

    public void Agregar(bool mio, string texto)
    {
        var caja = Burbuja(mio);
        caja.Controls.Add(new Label
        {
            Text = texto,
            AutoSize = true,
            MaximumSize = new Size(292, 0),
            ForeColor = Texto,
            Font = new Font("Segoe UI", 10),
            Margin = new Padding(0, 2, 0, 0),
        });
        AgregarAlHistorial(caja);
    }

    public void AgregarImagen(bool mio, Bitmap img)
    {
        var caja = Burbuja(mio);
        var tam = Thumb(img.Size, 240, 200);
        var pic = new PictureBox
        {
            Image = img,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = tam,
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 2, 0, 0),
        };
        pic.Click += (_, _) => AbrirImagen(img);
        caja.Controls.Add(pic);
        AgregarAlHistorial(caja);
    }

    private void AgregarAlHistorial(Control c)
    {
        _hist.Controls.Add(c);
        _hist.ScrollControlIntoView(c);
    }

    /// <summary>
    /// The scale factor is capped at 1, so images are only shrunk. For 1920x1080 into 240x200,
    /// min(0.125, 0.185) = 0.125 gives 240x135. The 1-pixel floor keeps tiny results visible.
    /// </summary>
    private static Size Thumb(Size s, int maxW, int maxH)
    {
        var esc = Math.Min(1.0, Math.Min((double)maxW / s.Width, (double)maxH / s.Height));
        return new Size(Math.Max(1, (int)(s.Width * esc)), Math.Max(1, (int)(s.Height * esc)));
    }

    private void Entrada_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Suppressing the key press stops Enter from reaching the text box after the message
            // is sent.
            e.SuppressKeyPress = true;
            EnviarTexto();
        }
        else if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsImage())
        {
            e.SuppressKeyPress = true;
            try { using var img = Clipboard.GetImage(); if (img is not null) EnviarImagen(img); } catch { }
        }
    }

    private void Adjuntar()
    {
        try
        {
            using var dlg = new OpenFileDialog
            {
                Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp",
                Title = "Elegí una foto",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The image is disposed when this method returns. EnviarImagen therefore keeps nothing
            // that refers to it.
            using var img = Image.FromFile(dlg.FileName);
            EnviarImagen(img);
        }
        catch { }
    }

    private void EnviarImagen(Image img)
    {
        var bytes = ImagenChat.Reducir(img, 1920, 85L);
        // When the encoded bytes come back empty, nothing is shown or sent.
        if (bytes.Length == 0) return;
        // The local bubble shows a bitmap rebuilt from the sent bytes, so it does not depend on
        // the caller's image, which may be disposed.
        var bmp = ImagenChat.Desde(bytes);
        if (bmp is not null) AgregarImagen(true, bmp);
        try { _onImagen(bytes); } catch { }
    }

    private void IniciarGrab()
    {
        _grabador = new GrabadorWav();
        // When the microphone cannot start, the recorder is released and a notice appears in the
        // user's own history instead of entering recording mode.
        if (!_grabador.Iniciar()) { _grabador.Dispose(); _grabador = null; Agregar(true, "🎙️ No se pudo usar el micrófono."); return; }
        _grabando = true;
        ActualizarModoGrab();
    }

    private void DetenerGrab(bool mandar)
    {
        var g = _grabador;
        // Recording state is cleared before the null check, so the controls return to normal even
        // when no recorder exists.
        _grabador = null;
        _grabando = false;
        ActualizarModoGrab();
        if (g is null) return;
        var wav = g.Detener();
        g.Dispose();
        // A WAV of 44 bytes or less is only a header with no audio. Notes over 10 MiB (10,485,760
        // bytes) are dropped. A cancelled recording is dropped too.
        if (!mandar || wav.Length <= 44 || wav.Length > 10 * 1024 * 1024) return;
        AgregarAudio(true, wav);
        try { _onAudio(wav); } catch { }
    }

    private void ActualizarModoGrab()
    {
        if (_grabando)
        {
            _mic.Text = "⏹";
            _mic.BackColor = Color.FromArgb(220, 60, 70);
            _adjuntar.Text = "✕";
            _entrada.Enabled = false;
            _entrada.Text = "🔴 Grabando nota de voz…";
            _enviar.Enabled = false;
        }
        else
        {
            _mic.Text = "🎙️";
            _mic.BackColor = Violeta;
            _adjuntar.Text = "📎";
            _entrada.Enabled = true;
            _entrada.Clear();
            _enviar.Enabled = true;
        }
    }

    public void AgregarAudio(bool mio, byte[] wav)
    {
        var caja = Burbuja(mio);
        // Duration assumes 16,000 samples per second of 2 bytes after the 44-byte header: 44 +
        // 96,000 bytes gives 3 s, shown as "0:03".
        var seg = Math.Max(0, (wav.Length - 44) / (16000 * 2));
        var b = new Button
        {
            Text = $"▶  Nota de voz  ({seg / 60}:{seg % 60:00})",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(245, 247, 250),
            ForeColor = Violeta,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 2, 0, 0),
            Padding = new Padding(10, 7, 10, 7),
            Tag = wav,
        };
        b.FlatAppearance.BorderColor = Color.FromArgb(210, 214, 222);
        // The WAV bytes are kept in the button's Tag and replayed from a new stream on each click.
        // Playback errors are ignored.
        b.Click += (_, _) => { try { new System.Media.SoundPlayer(new MemoryStream((byte[])b.Tag!)).Play(); } catch { } };
        caja.Controls.Add(b);
        AgregarAlHistorial(caja);
    }

    private static void AbrirImagen(Image img)
    {
        try
        {
            // A unique temp file name means opening several images never overwrites an earlier
            // one. The JPEG is then opened in the system's default viewer.
            var ruta = Path.Combine(Path.GetTempPath(), $"iv-chat-{Guid.NewGuid():N}.jpg");
            img.Save(ruta, System.Drawing.Imaging.ImageFormat.Jpeg);
            Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
        }
        catch { }
    }

    private void EnviarTexto()
    {
        // Whitespace-only input is ignored. The box is cleared before the message is echoed and
        // sent.
        var t = _entrada.Text.Trim();
        if (t.Length == 0) return;
        _entrada.Clear();
        Agregar(true, t);
        try { _onTexto(t); } catch { }
    }
}
