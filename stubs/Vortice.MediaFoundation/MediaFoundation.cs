// Stand-in for the Vortice.MediaFoundation package, which the registry does not serve. It holds only the
// members that CodificadorH264 calls, under the same names, and hands the work on to the Media Foundation
// COM interop of NAudio.Wasapi (namespace NAudio.MediaFoundation), so the system's H.264 encoder really runs.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using MF = NAudio.MediaFoundation;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false)
    {
        try { MF.MediaFoundationApi.Startup(); return Result.Ok; }
        catch (Exception e) { return Result.GetResultFromException(e); }
    }

    public static IMFMediaType MFCreateMediaType() => new(MF.MediaFoundationApi.CreateMediaType());

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(MF.MediaFoundationApi.CreateMemoryBuffer(maxLength));

    public static IMFSample MFCreateSample() => new(MF.MediaFoundationApi.CreateSample());
}

/// <summary>Base de los envoltorios: suelta el objeto COM al disponerse.</summary>
public abstract class ComEnvoltorio(object nativo) : IDisposable
{
    internal object Nativo { get; } = nativo;

    public void Dispose()
    {
        if (Marshal.IsComObject(Nativo)) Marshal.ReleaseComObject(Nativo);
        GC.SuppressFinalize(this);
    }
}

public class IMFAttributes(object nativo) : ComEnvoltorio(nativo)
{
    private const int AtributoNoEncontrado = unchecked((int)0xC00D36E6); // MF_E_ATTRIBUTENOTFOUND

    private MF.IMFAttributes Atributos => (MF.IMFAttributes)Nativo;

    public void Set(Guid key, Guid value) => Atributos.SetGUID(key, value);
    public void Set(Guid key, uint value) => Atributos.SetUINT32(key, unchecked((int)value));
    public void Set(Guid key, ulong value) => Atributos.SetUINT64(key, unchecked((long)value));

    /// <summary>El valor del atributo; 0 si la muestra no lo trae.</summary>
    public uint GetUInt32(Guid key)
    {
        try { Atributos.GetUINT32(key, out var v); return unchecked((uint)v); }
        catch (COMException e) when (e.HResult == AtributoNoEncontrado) { return 0; }
    }
}

public sealed class IMFMediaType(MF.IMFMediaType nativo) : IMFAttributes(nativo)
{
    internal MF.IMFMediaType Tipo => nativo;
}

public sealed class IMFSample(MF.IMFSample nativo) : IMFAttributes(nativo)
{
    internal MF.IMFSample Muestra => nativo;

    public void AddBuffer(IMFMediaBuffer buffer) => nativo.AddBuffer(buffer.Buffer);

    public long SampleTime { get { nativo.GetSampleTime(out var t); return t; } set => nativo.SetSampleTime(value); }

    public long SampleDuration { get { nativo.GetSampleDuration(out var d); return d; } set => nativo.SetSampleDuration(value); }
}

public sealed class IMFMediaBuffer(MF.IMFMediaBuffer nativo) : ComEnvoltorio(nativo)
{
    internal MF.IMFMediaBuffer Buffer => nativo;

    public void Lock(out nint buffer, out int maxLength, out int currentLength) => nativo.Lock(out buffer, out maxLength, out currentLength);

    public void Unlock() => nativo.Unlock();

    public int CurrentLength { get { nativo.GetCurrentLength(out var n); return n; } set => nativo.SetCurrentLength(value); }
}

public struct OutputStreamInfo
{
    public int Size;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
}

public enum TMessageType
{
    NotifyBeginStreaming = 0x10000000,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
}

/// <summary>Un MFT creado por CoCreateInstance; el GUID es el IID de IMFTransform.</summary>
[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public sealed class IMFTransform : ComEnvoltorio
{
    public IMFTransform(nint puntero) : base(Marshal.GetObjectForIUnknown(puntero)) => Marshal.Release(puntero);

    private MF.IMFTransform Mft => (MF.IMFTransform)Nativo;

    public IMFAttributes Attributes { get { Mft.GetAttributes(out var a); return new IMFAttributes(a); } }

    public void SetOutputType(int streamId, IMFMediaType type, int flags) => Mft.SetOutputType(streamId, type.Tipo, (MF._MFT_SET_TYPE_FLAGS)flags);

    public void SetInputType(int streamId, IMFMediaType type, int flags) => Mft.SetInputType(streamId, type.Tipo, (MF._MFT_SET_TYPE_FLAGS)flags);

    public void ProcessMessage(TMessageType message, nint param) => Mft.ProcessMessage((MF.MFT_MESSAGE_TYPE)message, param);

    public OutputStreamInfo GetOutputStreamInfo(int streamId)
    {
        Mft.GetOutputStreamInfo(streamId, out var info);
        return new OutputStreamInfo { Size = info.cbSize };
    }

    public void ProcessInput(int streamId, IMFSample sample, int flags) => Mft.ProcessInput(streamId, sample.Muestra, flags);

    public Result ProcessOutput(int flags, int count, ref OutputDataBuffer buffer, out int status)
    {
        var buffers = new[] { new MF.MFT_OUTPUT_DATA_BUFFER { dwStreamID = buffer.StreamID, pSample = buffer.Sample?.Muestra! } };
        var hr = Mft.ProcessOutput((MF._MFT_PROCESS_OUTPUT_FLAGS)flags, count, buffers, out var s);
        status = (int)s;
        return new Result(hr);
    }
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid YuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    public static readonly Guid MaxKeyframeSpacing = new("c16eb52b-73a1-476f-8d62-839d6a020652");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}

public static class SampleAttributeKeys
{
    public static readonly Guid CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
}

public static class ResultCode
{
    public static readonly Result TransformNeedMoreInput = new(0xC00D6D72);
}
