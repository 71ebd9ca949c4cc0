/*
 * Carries clipboard contents between processes through a JSON file with the fields tipo, rutas,
 * texto and png. Leer asks Portapapeles what the clipboard holds and serializes it, while Escribir
 * parses such a file and writes its content back through Portapapeles. Both return 0 on success
 * and 1 on failure.
 */
using System.Text.Json;
using System.Runtime.Versioning;

namespace InterViewer.Auxiliar;

/// <summary>
/// IPC por archivo json para leer y escribir el clipboard del host desde otro proceso.
/// </summary>
[SupportedOSPlatform("windows")]
public static class PortapapelesIpc
{
	public static int Leer(string archivo)
	{
		try
		{
			// Every branch uses the same four fields, so the JSON shape never changes, and an
			// image with no readable PNG becomes an empty base64 string.
			object salida = Portapapeles.QueHay() switch
			{
				Portapapeles.Contenido.Archivos =>
					new { tipo = "archivos", rutas = Portapapeles.LeerArchivos(), texto = "", png = "" },
				Portapapeles.Contenido.Imagen =>
					new { tipo = "imagen", rutas = Array.Empty<string>(), texto = "", png = Convert.ToBase64String(Portapapeles.LeerImagenPng() ?? Array.Empty<byte>()) },
				Portapapeles.Contenido.Texto =>
					new { tipo = "texto", rutas = Array.Empty<string>(), texto = Portapapeles.Leer(), png = "" },
				_ => new { tipo = "nada", rutas = Array.Empty<string>(), texto = "", png = "" },
			};
			File.WriteAllText(archivo, JsonSerializer.Serialize(salida));
			return 0;
		}
		catch (Exception)
		{
			// Even on failure the reader gets a valid empty record.
			try { File.WriteAllText(archivo, "{\"tipo\":\"nada\",\"rutas\":[],\"texto\":\"\",\"png\":\"\"}"); } catch (Exception) { }
			return 1;
		}
	}

	public static int Escribir(string archivo)
	{
		try
		{
			using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(archivo));
			JsonElement root = doc.RootElement;
			switch (root.GetProperty("tipo").GetString())
			{
				case "archivos":
					var lista = new List<string>();
					lista.AddRange(root.GetProperty("rutas").EnumerateArray().Select(x => x.GetString() ?? ""));
					return Portapapeles.EscribirArchivos(lista) ? 0 : 1;
				case "imagen":
					// Here png is a path to a file to read, not base64 as Leer writes it.
					return Portapapeles.EscribirImagen(File.ReadAllBytes(root.GetProperty("png").GetString()!)) ? 0 : 1;
				case "texto":
					string s = root.GetProperty("texto").GetString() ?? "";
					return Texto(s) ? 0 : 1;
				// An unknown or null tipo counts as failure.
				default:
					return 1;
			}
		}
		catch (Exception) { return 1; }
	}

	private static bool Texto(string t)
	{
		return Portapapeles.Escribir(t);
	}
}
