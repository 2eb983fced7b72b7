// Stand-in for the package SIPSorceryMedia.FFmpeg, which is not served here. Initialise checks the
// folder as the real one needs it; the end point, which would need native FFmpeg, is a plain stand-in
// that offers H264 and passes the raw frames on unencoded.
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.FFmpeg;

public enum FfmpegLogLevelEnum { AV_LOG_FATAL = 8 }

public static class FFmpegInit
{
    public static void Initialise(FfmpegLogLevelEnum? logLevel = null, string? libPath = null)
    {
        if (libPath is null || !Directory.Exists(libPath) || Directory.GetFiles(libPath, "*avcodec*").Length == 0)
            throw new DllNotFoundException($"no avcodec library in {libPath}");
    }
}

public class FFmpegVideoEndPoint : VideoSourceStandIn
{
    readonly FFmpegVideoEncoder _ffmpegEncoder = new();

    public FFmpegVideoEndPoint(Dictionary<string, string>? encoderOptions = null)
        : base(new VideoFormat(VideoCodecsEnum.H264, 96, 90000)) { }

    protected override byte[] Encode(int width, int height, byte[] bgra) => bgra;
}

sealed class FFmpegVideoEncoder
{
    /// <summary>Nothing is encoded here, so the rates are not used.</summary>
    public void SetBitrate(long? bitrate, long? minBitrate, long? maxBitrate, long? bufferSize) { }
}
