using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace InterViewer.Auxiliar;

/// <summary>
/// Helpers de imagen sin dependencias externas.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ImagenChat
{
	/// <summary>
	/// Achica a <paramref name="maxLado"/> px (altura o ancho, lo que gane) y re-codifica a
	/// JPEG con la calidad dada.
	/// </summary>
	public static byte[] Reducir(Image src, int maxLado = 1920, long calidad = 85)
	{
		try
		{
			double escala = Math.Min(1d, (double)maxLado / Math.Max(src.Width, src.Height));
			int w = Math.Max(1, (int)Math.Round(src.Width * escala));
			int h = Math.Max(1, (int)Math.Round(src.Height * escala));
			using Bitmap destino = new Bitmap(w, h);
			using (Graphics g = Graphics.FromImage(destino))
			{
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.DrawImage(src, 0, 0, w, h);
			}

			ImageCodecInfo? jpg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
			if (jpg == null)
			{
				using MemoryStream msJpeg = new MemoryStream();
				destino.Save(msJpeg, ImageFormat.Jpeg);
				return msJpeg.ToArray();
			}

			using EncoderParameters ep = new EncoderParameters(1);
			ep.Param[0] = new EncoderParameter(Encoder.Quality, calidad);
			using MemoryStream ms = new MemoryStream();
			destino.Save(ms, jpg, ep);
			return ms.ToArray();
		}
		catch
		{
			return Array.Empty<byte>();
		}
	}

	/// <summary>
	/// Los bytes del JPEG/PNG/etc. a un Bitmap usable por WinForms en el mismo proceso.
	/// El Image.FromStream deja el stream “vivo” ligado a la imagen, por eso se copia dentro
	/// de un Bitmap nuevo (que hace cuerpo propio) mientras el stream todavía existe.
	/// </summary>
	public static Bitmap? Desde(byte[] jpeg)
	{
		try
		{
			using MemoryStream ms = new MemoryStream(jpeg);
			using Image src = Image.FromStream(ms);
			return new Bitmap(src);
		}
		catch
		{
			return null;
		}
	}
}
