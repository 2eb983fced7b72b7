// Stand-in for the package SIPSorceryMedia.Abstractions, which is not served here: only the types and
// members that RemoteAgent calls.
namespace SIPSorceryMedia.Abstractions;

public enum VideoCodecsEnum { VP8, H264 }

public enum VideoPixelFormatsEnum { Bgra }

public readonly record struct VideoFormat(VideoCodecsEnum Codec, int FormatID, int ClockRate, string? Parameters = null);

/// <summary>An encoded frame; the duration is in RTP units of the 90 kHz video clock.</summary>
public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);

public interface IVideoSource
{
    event EncodedSampleDelegate OnVideoSourceEncodedSample;
    void ExternalVideoSourceRawSample(uint durationMilliseconds, int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat);
    Task StartVideo();
    Task CloseVideo();
}

/// <summary>
/// What both stand-in sources share: the formats offered, start and close, and raw frames in, encoded
/// frames out while the source is started.
/// </summary>
public abstract class VideoSourceStandIn(params VideoFormat[] formats) : IVideoSource
{
    List<VideoFormat> _formats = [.. formats];
    volatile bool _started;

    public event EncodedSampleDelegate? OnVideoSourceEncodedSample;

    public List<VideoFormat> GetVideoSourceFormats() => [.. _formats];

    public void RestrictFormats(Func<VideoFormat, bool> filter) => _formats = _formats.Where(filter).ToList();

    public Task StartVideo() { _started = true; return Task.CompletedTask; }

    public Task CloseVideo() { _started = false; return Task.CompletedTask; }

    public void ExternalVideoSourceRawSample(uint durationMilliseconds, int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat)
    {
        if (_started) OnVideoSourceEncodedSample?.Invoke(durationMilliseconds * 90, Encode(width, height, sample));
    }

    protected abstract byte[] Encode(int width, int height, byte[] bgra);
}
