/*
 * Builds the video source for a session. For "h264" it initializes FFmpeg once, pointing it at
 * native DLLs found beside the executable or extracted from embedded resources into a per-user
 * folder, and offers one fixed H264 format. Any exception on that path falls back to a VP8 encoder
 * endpoint. Bitrate is pushed into each library's encoder by reflection on private members; a
 * failure there is only logged.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using SIPSorceryMedia.FFmpeg;

namespace RemoteAgent;

internal static class VideoSourceFactory
{
    private static bool _ffmpegInitialised;

    public static (IVideoSource source, string codecName, List<VideoFormat> formats) Create(
        string requestedCodec, int kbps)
    {
        // Any other codec string goes straight to VP8.
        if (requestedCodec == "h264")
        {
            try
            {
                EnsureFfmpeg();

                var ffmpeg = new FFmpegVideoEndPoint(null);
                ffmpeg.RestrictFormats(f => f.Codec == VideoCodecsEnum.H264);
                // An empty list after restricting means FFmpeg has no H264 encoder; throwing lands
                // in the catch below, which falls back to VP8.
                if (ffmpeg.GetVideoSourceFormats().Count == 0)
                    throw new InvalidOperationException("nenhum encoder H264 disponível no FFmpeg");

                TrySetFfmpegBitrate(ffmpeg, kbps);
                // The offered format is fixed rather than read from the endpoint: payload type
                // 102, 90 kHz clock, packetization mode 1.
                var formats = new List<VideoFormat>
                {
                    new VideoFormat(VideoCodecsEnum.H264, 102, 90000,
                        "packetization-mode=1;profile-level-id=42e01f"),
                };
                return (ffmpeg, "h264", formats);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[codec] H264 indisponível ({e.Message}); usando VP8.");
            }
        }

        var endpoint = new VideoEncoderEndPoint();
        endpoint.RestrictFormats(f => f.Codec == VideoCodecsEnum.VP8);
        TrySetVp8Bitrate(endpoint, kbps);
        return (endpoint, "vp8", endpoint.GetVideoSourceFormats());
    }

    private static readonly Lock Gate = new();

    private static void EnsureFfmpeg()
    {
        // The flag is checked and set under the lock, so concurrent callers initialize FFmpeg
        // once; if Initialise throws, the flag stays false and the next H264 request tries again.
        lock (Gate)
        {
            if (_ffmpegInitialised) return;

            // Aponta o FFmpeg pra uma pasta em disco com as dlls nativas.
            FFmpegInit.Initialise(FfmpegLogLevelEnum.AV_LOG_FATAL, ResolveFfmpegLibPath());
            _ffmpegInitialised = true;
        }
    }

    /// <summary>
    /// Pasta com as dlls do FFmpeg, extraidas do proprio executavel no primeiro uso.
    /// Preferencia pra uma pasta ao lado do .exe (casos de instalacao/depuracao manual).
    /// </summary>
    private static string ResolveFfmpegLibPath()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
        // The folder beside the exe is used only if it holds at least one avcodec*.dll.
        if (Directory.Exists(beside) && Directory.GetFiles(beside, "avcodec*.dll").Length > 0)
            return beside;

        var assembly = Assembly.GetExecutingAssembly();
        var names = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("ffmpeg/", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (names.Count == 0) return beside;

        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorteRelRemote", "ffmpeg-8.1");
        Directory.CreateDirectory(dir);

        // Extrai as dependencias nativas do FFmpeg na mesma pasta.
        NativeRuntime.ExtractInto(dir);

        foreach (var resName in names)
        {
            // The part after the prefix becomes the file name, e.g. "ffmpeg/avcodec.dll" is
            // written as avcodec.dll in dir.
            var fileName = resName["ffmpeg/".Length..];
            // On the first file that can't be written, the partly filled dir is abandoned and the
            // folder beside the exe is returned instead.
            if (!NativeRuntime.WriteFromResource(assembly, resName, Path.Combine(dir, fileName)))
            {
                Console.WriteLine($"[codec] {fileName} em {dir} não confere com a cópia do executável "
                    + "e não pôde ser reescrito; o H264 foi desligado por segurança (usando VP8).");
                return beside;
            }
        }

        return dir;
    }

    private static void TrySetVp8Bitrate(VideoEncoderEndPoint endpoint, int kbps)
    {
        try
        {
            // The field and property names must match the library's private members; if either is
            // missing, nothing is set and nothing is logged.
            var field = typeof(VideoEncoderEndPoint).GetField("_videoEncoder", BindingFlags.NonPublic | BindingFlags.Instance);
            var encoder = field?.GetValue(endpoint);
            var prop = encoder?.GetType().GetProperty("TargetKbps");
            if (encoder != null && prop != null)
            {
                // Nullable types are unwrapped so Convert.ChangeType gets a concrete type, e.g.
                // uint? becomes uint.
                var propType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                prop.SetValue(encoder, Convert.ChangeType(kbps, propType));
                Console.WriteLine($"[encoder] VP8 target bitrate set to {kbps} kbps");
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"[encoder] VP8 bitrate não aplicado ({e.Message})");
        }
    }

    private static void TrySetFfmpegBitrate(FFmpegVideoEndPoint endpoint, int kbps)
    {
        try
        {
            var field = typeof(FFmpegVideoEndPoint).GetField("_ffmpegEncoder", BindingFlags.NonPublic | BindingFlags.Instance);
            var encoder = field?.GetValue(endpoint);
            var method = encoder?.GetType().GetMethod("SetBitrate");
            if (encoder != null && method != null)
            {
                var ps = method.GetParameters();
                var type = ps[0].ParameterType;
                var underlying = Nullable.GetUnderlyingType(type) ?? type;
                // Example: 2000 kbps becomes 2,000,000 bit/s.
                object value = kbps * 1000;     // bit/s
                // The same value goes in the first and fourth arguments with nulls between; a
                // SetBitrate without four parameters makes Invoke throw, which the catch only
                // logs.
                method.Invoke(encoder, new[] { Convert.ChangeType(value, underlying), null, null, Convert.ChangeType(value, underlying) });
                Console.WriteLine($"[encoder] H264 target bitrate set to {kbps} kbps");
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"[encoder] H264 bitrate não aplicado ({e.Message})");
        }
    }
}
