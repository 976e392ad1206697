using System;
using System.Linq;
using Xunit;

public class ComputeMetricsTests
{
    // Luminosità per riga di un'immagine alta 1024 a 44,1 kHz: riga 0 = Nyquist, ultima riga = 0 Hz.
    static SpectralMetrics Metrics(Func<double, double> level) =>
        Program.ComputeMetrics(
            Enumerable.Range(0, 1024).Select(y => level(22050.0 * (1 - y / 1023.0))).ToArray(), 1024, 44100);

    /// <summary>
    /// A wall is expected only for the 16 kHz band, not for the 20 kHz one.
    /// </summary>
    [Theory]
    [InlineData(16000, true)]
    [InlineData(20000, false)]
    public void CutoffIsTopOfBandAboveThresholdAndWallUpTo18500(int bandHz, bool wall)
    {
        // Sopra la banda resta un fondo al 10% del picco: sotto la soglia del 15%.
        var m = Metrics(f => f <= bandHz ? 100 : 10);
        Assert.InRange(m.CutoffHz, bandHz - 100, bandHz + 100);
        Assert.Equal(wall, m.WallFound);
    }

    [Theory]
    [InlineData(20, true)]
    [InlineData(50, false)]
    public void NrFlagComparesBand16To18kWith14To16k(double hardLevel, bool nrFlag)
    {
        // With 100 below 16 kHz, the 16–18 kHz level gives NrRatio of about 0.2 or 0.5. Only 0.2
        // sets NrFlag.
        var m = Metrics(f => f <= 16000 ? 100 : f <= 18000 ? hardLevel : 0);
        Assert.InRange(m.CutoffHz, 17900, 18100);
        Assert.InRange(m.NrRatio, hardLevel / 100 - 0.05, hardLevel / 100 + 0.05);
        Assert.Equal(nrFlag, m.NrFlag);
    }
}
