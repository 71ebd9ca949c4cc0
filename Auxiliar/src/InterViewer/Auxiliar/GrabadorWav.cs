using System.Runtime.InteropServices;
using InterViewer.Shared;

namespace InterViewer.Auxiliar;

/// <summary>
/// Graba el micrófono a PCM 16kHz mono y devuelve un .wav. Más simple y portable que WASAPI
/// (ni sample rate ni formato nativo de la tarjeta le preocupan a nadie).
/// Se detiene por orden del padre o por el límite de seguridad de 3 min.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class GrabadorWav : IDisposable
{
	private const int Hz = 16000;
	private const int SegundosMax = 180;

	// estructura que indica el formato de audio (16k, 16bits, mono)
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	private struct WAVEFORMATEX
	{
		public short wFormatTag, nChannels;
		public int nSamplesPerSec;
		public int nAvgBytesPerSec;
		public short nBlockAlign, wBitsPerSample, cbSize;
	}
	// el encabezado del buffer del audio
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	private struct WAVEHDR
	{
		public nint lpData; 
		public uint dwBufferLength; 
		public uint dwBytesRecorded;
		public nint dwUser; 
		public uint dwFlags; 
		public uint dwLoops;
		public nint lpNext; 
		public nint reserved;
	}

	// funciones de la API de Windows para manejar el audio sin necesidad de NAudio
	[DllImport("winmm.dll")] private static extern int waveInOpen(out nint h, int dev, ref WAVEFORMATEX fmt, nint cb, nint inst, int flags);
	[DllImport("winmm.dll")] private static extern int waveInClose(nint h);
	[DllImport("winmm.dll")] private static extern int waveInPrepareHeader(nint h, nint hdr, uint size);
	[DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(nint h, nint hdr, uint size);
	[DllImport("winmm.dll")] private static extern int waveInAddBuffer(nint h, nint hdr, uint size);
	[DllImport("winmm.dll")] private static extern int waveInStart(nint h);
	[DllImport("winmm.dll")] private static extern int waveInStop(nint h);
	[DllImport("winmm.dll")] private static extern int waveInReset(nint h);
	private const int WAVE_MAPPER = -1, CALLBACK_NULL = 0;

	private nint _h;
	private nint _bufData, _pHdr;
	private bool _grabando;
	
	// se prepara todo: formato de audio a 16k mono, abre los canales y empieza a grabar
	public bool Iniciar()
	{
		try
		{
			WAVEFORMATEX fmt = new WAVEFORMATEX
			{
				wFormatTag = 1,
				nChannels = 1,
				nSamplesPerSec = Hz,
				nAvgBytesPerSec = Hz * 2,
				nBlockAlign = 2,
				wBitsPerSample = 16,
				cbSize = 0
			};
			if (waveInOpen(out _h, WAVE_MAPPER, ref fmt, 0, 0, CALLBACK_NULL) != 0)
				return false;

			// buffer grande para no llenarse nunca
			int tam = Hz * 2 * SegundosMax;
			_bufData = Marshal.AllocHGlobal(tam);
			WAVEHDR hdr = new WAVEHDR { lpData = _bufData, dwBufferLength = (uint)tam };
			int tamHdr = Marshal.SizeOf<WAVEHDR>();
			_pHdr = Marshal.AllocHGlobal(tamHdr);
			Marshal.StructureToPtr(hdr, _pHdr, false);
			if (waveInPrepareHeader(_h, _pHdr, (uint)tamHdr) != 0 || waveInAddBuffer(_h, _pHdr, (uint)tamHdr) != 0 || waveInStart(_h) != 0)
			{
				Limpiar();
				return false;
			}
			_grabando = true;
			return true;
		}
		catch { Limpiar(); return false; }
	}
	
	// se para la grabación, se terminan de volcar los datos y se arma el .wav
	public byte[] Detener()
	{
		if (!_grabando)
			return Array.Empty<byte>();
		_grabando = false;
		try
		{
			waveInStop(_h);
			waveInReset(_h);
			int bytes = (int)Marshal.PtrToStructure<WAVEHDR>(_pHdr).dwBytesRecorded;
			byte[] pcm = new byte[bytes];
			if (bytes > 0)
				Marshal.Copy(_bufData, pcm, 0, bytes);
			waveInUnprepareHeader(_h, _pHdr, (uint)Marshal.SizeOf<WAVEHDR>());
			return ArmarWav(pcm);
		}
		catch { return Array.Empty<byte>(); }
		finally { Limpiar(); }
	}
	
	// solo le pone el encabezado al archivo como toca
	private static byte[] ArmarWav(byte[] pcm)
	{
		using MemoryStream ms = new MemoryStream();
		using BinaryWriter bw = new BinaryWriter(ms);
		bw.Write("RIFF"u8.ToArray()); bw.Write(36 + pcm.Length);
		bw.Write("WAVE"u8.ToArray());
		bw.Write("fmt "u8.ToArray()); bw.Write(16);
		bw.Write((short)1); bw.Write((short)1); bw.Write(Hz); // PCM, mono, 16 kHz
		bw.Write(Hz * 2); bw.Write((short)2); bw.Write((short)16);
		bw.Write("data"u8.ToArray()); bw.Write(pcm.Length);
		bw.Write(pcm);
		bw.Flush();
		return ms.ToArray();
	}
	
	// suelta todos los recursos que hayan quedado
	private void Limpiar()
	{
		try { if (_h != nint.Zero) waveInClose(_h); } catch { }
		_h = nint.Zero;
		if (_pHdr != nint.Zero) { Marshal.FreeHGlobal(_pHdr); _pHdr = nint.Zero; }
		if (_bufData != nint.Zero) { Marshal.FreeHGlobal(_bufData); _bufData = nint.Zero; }
	}

	// por si el padre se muere a la mitad, que no quede el micrófono tomado
	public void Dispose()
	{
		if (_grabando) { try { waveInStop(_h); waveInReset(_h); } catch { } _grabando = false; }
		Limpiar();
	}
}
