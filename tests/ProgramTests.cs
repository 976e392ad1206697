/*
 * End-to-end tests that start the built program as a child process in a temporary directory. They
 * write synthetic WAV inputs there and check the exit code, standard output, standard error and
 * the saved bitmap. Wav and Noise16k produce deterministic signals, and each test passes its
 * arguments to Run. The tests cover the usage text, whole-file RMS, a missing file, segment
 * spectral analysis and both batch modes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory and its own
    /// in.wav.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("afd").FullName;

    // Avvia il programma compilato, come lo avvia l'utente, nella cartella di lavoro del test.
    (int Code, string Out, string Err) Run(params string[] args)
    {
        // When tests run under the dotnet CLI, DOTNET_HOST_PATH points to the running host;
        // otherwise "dotnet" is looked up on PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AudioFakeDetectorRms.dll"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard error is read asynchronously while standard output is read synchronously, so a
        // full pipe can't block the child.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    // WAV mono 16 bit a 44,1 kHz, campioni dati dal segnale in funzione del tempo.
    string Wav(double seconds, Func<double, double> signal)
    {
        const int rate = 44100;
        int n = (int)(seconds * rate);
        string path = Path.Combine(dir, "in.wav");
        using var w = new BinaryWriter(File.Create(path));
        // Canonical 44-byte header: the RIFF size is 36 plus the data bytes, the fmt chunk is 16
        // bytes with PCM format 1 and one channel, the byte rate is 2·rate, the block align is 2
        // and there are 16 bits per sample.
        w.Write("RIFF"u8); w.Write(36 + 2 * n); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(2 * rate); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(2 * n);
        // The signal is clamped to [-1, 1] before scaling, so out-of-range values saturate instead
        // of wrapping.
        for (int i = 0; i < n; i++) w.Write((short)Math.Round(Math.Clamp(signal((double)i / rate), -1, 1) * 32767));
        return path;
    }

    // Rumore limitato a 16 kHz: somma di sinusoidi ogni 50 Hz con fasi casuali.
    string Noise16k(double seconds)
    {
        var rnd = new Random(1);
        // 320 components at 50 Hz steps span 50 to 16000 Hz, and the seed 1 makes the phases the
        // same on every run.
        double[] phases = Enumerable.Range(0, 320).Select(_ => rnd.NextDouble() * 2 * Math.PI).ToArray();
        return Wav(seconds, t =>
        {
            double s = 0;
            for (int k = 0; k < phases.Length; k++) s += Math.Sin(2 * Math.PI * 50 * (k + 1) * t + phases[k]);
            return 0.015 * s;
        });
    }

    [Fact]
    public void NoArgumentsPrintsUsage()
    {
        var (code, output, _) = Run();
        Assert.Equal(1, code);
        Assert.Equal(3, output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.StartsWith("Uso: AudioFakeDetectorRms.exe <percorso_file_audio>", output);
    }

    [Fact]
    public void WholeFileRmsOfSine()
    {
        string wav = Wav(1, t => 0.5 * Math.Sin(2 * Math.PI * 1000 * t));
        var (code, output, _) = Run(wav);
        Assert.Equal(0, code);
        // The RMS of a sine with amplitude 0.5 is 0.5/√2 ≈ 0.353553. The pattern accepts either
        // decimal separator because this line isn't forced to the invariant culture.
        Assert.Matches(@"^RMS complessivo: 0[.,]3535\d\d", output);
    }

    [Fact]
    public void MissingFileNamesIt()
    {
        string missing = Path.Combine(dir, "manca.flac");
        var (code, _, err) = Run(missing);
        Assert.NotEqual(0, code);
        Assert.Contains($"ApplicationException: Impossibile aprire il file: {missing}", err);
    }

    [Fact]
    public void SegmentAnalysisFindsCutoffAndSavesBmp()
    {
        // The noise stops at 16 kHz, so a cutoff near 16000 Hz with a wall is expected. The bitmap
        // is saved in the working directory.
        var (code, output, _) = Run(Noise16k(4), "1", "3");
        Assert.Equal(0, code);
        var m = System.Text.RegularExpressions.Regex.Match(output, @"cutoff=(\d+) Hz \| wall=True \| ratio=");
        Assert.True(m.Success, output);
        Assert.InRange(int.Parse(m.Groups[1].Value), 15800, 16200);

        byte[] bmp = File.ReadAllBytes(Path.Combine(dir, "spettrogramma.bmp"));
        Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bmp, 0, 2));
        // These are the BMP info-header fields for width (offset 18), height (22) and bits per
        // pixel (28): 200 × 1024 at 24 bits.
        Assert.Equal(200, BitConverter.ToInt32(bmp, 18));
        Assert.Equal(1024, BitConverter.ToInt32(bmp, 22));
        Assert.Equal(24, BitConverter.ToInt16(bmp, 28));
    }

    [Fact]
    public void RmsBatchFollowsLoudnessPerSegment()
    {
        string wav = Wav(6, t => (t < 2 ? 0.1 : t < 4 ? 0.4 : 0.8) * Math.Sin(2 * Math.PI * 441 * t));
        // The segment length is 2 and the offsets are 0, x, 2 and 4. Each 2 s segment holds a
        // whole number of 441 Hz cycles, so its RMS is amplitude/√2: 0.0707, 0.2828 and 0.5657.
        var (code, output, err) = Run("--rms-batch", wav, "2", "0", "x", "2", "4");
        Assert.Equal(0, code);
        Assert.Contains("Offset non valido, ignorato: x", err);
        string[][] rows = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToArray();
        Assert.Equal(new[] { "0", "2", "4" }, rows.Select(r => r[0]));
        double[] expected = { 0.1, 0.4, 0.8 };
        for (int i = 0; i < 3; i++)
            Assert.Equal(expected[i] / Math.Sqrt(2), double.Parse(rows[i][1], CultureInfo.InvariantCulture), 3);
    }

    [Fact]
    public void BatchRejectsInvalidSegmentLength()
    {
        // The length is checked before the file, so the nonexistent file.wav is never opened.
        var (code, _, err) = Run("--rms-batch", "file.wav", "abc", "0");
        Assert.Equal(1, code);
        Assert.Contains("segLenSec non valido: abc", err);
    }

    [Fact]
    public void SpectralBatchPrintsEveryField()
    {
        var (code, output, _) = Run("--spectral-batch", Noise16k(5), "2", "0", "3");
        Assert.Equal(0, code);
        string[][] rows = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToArray();
        Assert.Equal(new[] { "0", "3" }, rows.Select(r => r[0]));
        // Nine fields, in the order PrintSpectralBatch writes them.
        Assert.All(rows, r => Assert.Equal(9, r.Length));
        Assert.All(rows, r => Assert.InRange(int.Parse(r[1]), 15800, 16200));
        Assert.All(rows, r => Assert.Equal("True", r[2]));
    }
}
