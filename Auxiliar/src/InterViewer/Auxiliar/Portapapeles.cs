using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace InterViewer.Auxiliar;

/// <summary>
/// Clipboard de Windows. El .NET no corre como STA por default, y Clipboard necesita
/// STA; sin este hilo dedicado GetText/SetText lanzan ThreadStateException.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Portapapeles
{
	/// <summary>Texto, archivos (los de un click derecho -> Copiar) o imagen — lo que haya en el clipboard.</summary>
	public static Contenido QueHay()
	{
		return EnSta(() =>
		{
			try
			{
				if (Clipboard.ContainsFileDropList()) return Contenido.Archivos;
				if (Clipboard.ContainsText()) return Contenido.Texto;
				if (HayPng() || Clipboard.ContainsImage()) return Contenido.Imagen;
			}
			catch (Exception) { }
			return Contenido.Nada;
		});
	}

	public static string Leer()
	{
		return EnSta(() =>
		{
			try { return Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
			catch (Exception) { return ""; }
		});
	}

	public static string[] LeerArchivos()
	{
		return EnSta(() =>
		{
			try { return Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().ToArray() : Array.Empty<string>(); }
			catch (Exception) { return Array.Empty<string>(); }
		});
	}

	/// <summary>
	/// El PNG del clipboard, SIN reencodear. El formato "PNG" (lo que pone Win+Shift+S o un
	/// right-click -> Copiar image) entrega los bytes tal cual. Solo si no está se
	/// recurre a GetImage (bitmaps sin formato PNG).
	/// </summary>
	public static byte[]? LeerImagenPng()
	{
		return EnSta(() =>
		{
			try
			{
				if (Clipboard.GetData("PNG") is MemoryStream png && png.Length > 8)
					return png.ToArray();

				if (!Clipboard.ContainsImage())
					return null;
				using Image? img = Clipboard.GetImage();
				if (img == null)
					return null;
				using MemoryStream ms = new MemoryStream();
				img.Save(ms, ImageFormat.Png);
				return ms.ToArray();
			}
			catch (Exception) { return null; }
		});
	}

	public static bool Escribir(string texto)
	{
		return EnSta(() =>
		{
			try
			{
				if (string.IsNullOrEmpty(texto)) Clipboard.Clear();
				else Clipboard.SetText(texto);
				return true;
			}
			catch (Exception) { return false; }
		});
	}

	/// <summary>
	/// Pone una lista de archivos en el clipboard como los pondría Explorer (FileDropList +
	/// el efecto "copiar").
	/// </summary>
	public static bool EscribirArchivos(IReadOnlyList<string> rutas)
	{
		return EnSta(() =>
		{
			try
			{
				if (rutas.Count == 0)
					return false;
				StringCollection lista = new StringCollection();
				foreach (string r in rutas)
					lista.Add(r);
				DataObject obj = new DataObject();
				obj.SetFileDropList(lista);
				// 1 = DROPEFFECT_COPY (2 sería move) — así el destino COPIA, como Explorer.
				obj.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
				Clipboard.SetDataObject(obj, true);
				return true;
			}
			catch (Exception) { return false; }
		});
	}

	public static bool EscribirImagen(byte[] png)
	{
		return EnSta(() =>
		{
			try
			{
				using Image img = Image.FromStream(new MemoryStream(png));
				DataObject data = new DataObject();
				data.SetImage(new Bitmap(img));
				// el mismo PNG crudo también, para que el destino lo tome sin perder
				// calidad — Clipboard.SetImage re-encodea el Bitmap a DIB/PNG a su gusto.
				data.SetData("PNG", new MemoryStream(png));
				Clipboard.SetDataObject(data, true);
				return true;
			}
			catch (Exception) { return false; }
		});
	}

	/// <summary>¿Hay un PNG en el clipboard?</summary>
	private static bool HayPng()
	{
		try
		{
			IDataObject? o = Clipboard.GetDataObject();
			return o != null && o.GetDataPresent("PNG");
		}
		catch (Exception) { return false; }
	}

	/// <summary>Qué hay en el clipboard.</summary>
	public enum Contenido
	{
		Nada,
		Texto,
		Imagen,
		Archivos,
	}

	private static T EnSta<T>(Func<T> f)
	{
		T r = default!;
		Thread t = new Thread(() => { try { r = f(); } catch (Exception) { } })
		{
			IsBackground = true,
			Name = "InterViewerPortapapeles",
		};
		t.SetApartmentState(ApartmentState.STA);
		t.Start();
		t.Join();
		return r;
	}
}
