/*
 * Checks codec choice in the video source factory, first without and then with an FFmpeg folder
 * beside the program. It also checks that NativeRuntime keeps a matching file, rewrites a
 * different one and returns false when the write fails. Console output is captured because the
 * factory reports its choices there.
 */
using System.Reflection;

namespace RemoteAgent.Tests;

public class VideoTests
{
    [Fact]
    public void Fonte_de_video_usa_H264_so_com_FFmpeg_ao_lado()
    {
        var saida = new StringWriter();
        var console = Console.Out;
        Console.SetOut(saida);
        var ffmpeg = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
        try
        {
            var (_, codec, _) = VideoSourceFactory.Create("h264", 900);
            Assert.Equal("vp8", codec);
            Assert.Contains("[codec] H264 indisponível", saida.ToString());
            Assert.Contains("VP8 target bitrate set to 900 kbps", saida.ToString());

            Directory.CreateDirectory(ffmpeg);
            File.WriteAllBytes(Path.Combine(ffmpeg, "avcodec-62.dll"), []);
            // The test expects the upper-case name to stay on VP8 even with the library present.
            Assert.Equal("vp8", VideoSourceFactory.Create("H264", 900).codecName);
            var (_, h264, formatos) = VideoSourceFactory.Create("h264", 900);
            Assert.Equal("h264", h264);
            Assert.Equal(102, Assert.Single(formatos).FormatID);
        }
        finally
        {
            Console.SetOut(console);
            Directory.Delete(ffmpeg, true);
            // FFmpeg fica iniciado pro resto do processo; os outros testes contam com VP8.
            typeof(VideoSourceFactory).GetField("_ffmpegInitialised", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        }
    }

    [Fact]
    public void NativeRuntime_mantem_o_que_confere_e_reescreve_o_que_difere()
    {
        var assembly = typeof(VideoTests).Assembly;
        using var recurso = new MemoryStream();
        assembly.GetManifestResourceStream("amostra")!.CopyTo(recurso);
        var arquivo = Path.Combine(Ambiente.Pasta, "amostra.dll");

        File.WriteAllBytes(arquivo, recurso.ToArray());
        // An old timestamp shows whether the file was rewritten: unchanged means the matching
        // bytes were kept.
        var antiga = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(arquivo, antiga);
        Assert.True(NativeRuntime.WriteFromResource(assembly, "amostra", arquivo));
        Assert.Equal(antiga, File.GetLastWriteTimeUtc(arquivo));

        File.WriteAllText(arquivo, "outra");
        Assert.True(NativeRuntime.WriteFromResource(assembly, "amostra", arquivo));
        Assert.Equal(recurso.ToArray(), File.ReadAllBytes(arquivo));

        // A directory at the path makes the write throw one of the caught exceptions, so
        // WriteFromResource returns false.
        var ocupado = Directory.CreateDirectory(Path.Combine(Ambiente.Pasta, "ocupado.dll")).FullName;
        Assert.False(NativeRuntime.WriteFromResource(assembly, "amostra", ocupado));
    }
}
