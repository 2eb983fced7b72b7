// Stand-in for the package SIPSorceryMedia.Encoders, which is not served here: a VP8 source whose
// encoder hands each frame to the lossy WebP encoder of Sdcb.SimdCodecs.Webp (a WebP lossy image is one
// VP8 key frame in a RIFF container) and passes on that VP8 frame.
using System.Buffers.Binary;
using Sdcb.SimdCodecs.Abstractions;
using Sdcb.SimdCodecs.Webp;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Encoders;

public class VideoEncoderEndPoint() : VideoSourceStandIn(new VideoFormat(VideoCodecsEnum.VP8, 96, 90000))
{
    readonly Vp8Encoder _videoEncoder = new();

    protected override byte[] Encode(int width, int height, byte[] bgra) => _videoEncoder.Encode(width, height, bgra);
}

sealed class Vp8Encoder
{
    /// <summary>Rate asked for; WebP's lossy encoder takes a quality, not a rate, so it is only kept.</summary>
    public uint TargetKbps { get; set; }

    public byte[] Encode(int width, int height, byte[] bgra)
    {
        var webp = WebpEncoder.EncodeLossy(bgra, width, height, PixelFormat.Bgra32);
        // After "RIFF", size and "WEBP" come the chunks: fourcc, little-endian size, data padded to even.
        for (int i = 12; i + 8 <= webp.Length; )
        {
            int size = BinaryPrimitives.ReadInt32LittleEndian(webp.AsSpan(i + 4));
            if (webp.AsSpan(i, 4).SequenceEqual("VP8 "u8)) return webp.AsSpan(i + 8, size).ToArray();
            i += 8 + size + (size & 1);
        }
        throw new InvalidDataException("the WebP encoder wrote no VP8 chunk");
    }
}
