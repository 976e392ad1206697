/*
 * Runs in one of three modes chosen by the first argument: RMS batch, spectral batch, or one file
 * with total RMS and an optional spectral analysis that also writes a debug bitmap. The spectral
 * path works in three steps. InitSpectralGraph builds an FFmpeg filter chain that turns audio into
 * one spectrum picture. PullSpectralFrame flushes that chain and reduces each picture row to a
 * mean brightness. ComputeMetrics turns that brightness profile into a SpectralMetrics record.
 * ExtractSamples and GetSampleValue scale decoded samples of any supported format to floating
 * point and add to caller-owned sum-of-squares and sample-count totals. The native bindings must
 * be initialised before any FFmpeg call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen.Abstractions;
using static FFmpeg.AutoGen.Abstractions.ffmpeg;
using FFmpeg.AutoGen.Bindings.DynamicallyLoaded;

/// <summary>
/// Holds the results of ComputeMetrics as public mutable fields. Rows run from Nyquist at the top
/// to 0 Hz at the bottom.
/// </summary>
internal record SpectralMetrics
{
    /// <summary>
    /// The frequency of the first row from the top whose smoothed brightness exceeds 15% of
    /// PeakRef, searched no lower than the 10 kHz row. It is 10 kHz when no row qualifies.
    /// </summary>
    public int CutoffHz;
    /// <summary>
    /// True when CutoffHz is at most 18500.
    /// </summary>
    public bool WallFound;
    /// <summary>
    /// The mean brightness in about 500 Hz above the cutoff divided by the mean in about 500 Hz
    /// below it, rounded to three decimals. It is 0 when the lower mean is at most 0.001.
    /// </summary>
    public double Ratio;
    /// <summary>
    /// The highest smoothed brightness between the 10 kHz and 1 kHz rows, never below 1.0, rounded
    /// to one decimal.
    /// </summary>
    public double PeakRef;
    /// <summary>
    /// The relative brightness drop across the cutoff over about ±2000 Hz, clamped to 0–1.
    /// </summary>
    public double Slope;
    /// <summary>
    /// Set only when NrRatio is below 0.35 and CutoffHz lies between 16000 and 20000.
    /// </summary>
    public bool NrFlag;
    /// <summary>
    /// The mean of the 16–18 kHz band divided by the mean of the 14–16 kHz band. It stays 0 when
    /// the bands do not fit the image or the lower band is nearly dark.
    /// </summary>
    public double NrRatio;
}

internal partial class Program
{
    /// <summary>
    /// Punto di ingresso: calcolo RMS e analisi spettrale usando FFmpeg.AutoGen
    /// Uso: AudioFakeDetectorRms.exe percorso_file_audio
    /// </summary>
    static int Main(string[] args)
    {
        // With no arguments the usage text is printed and the exit code is 1.
        if (args.Length < 1)
        {
            Console.WriteLine("Uso: AudioFakeDetectorRms.exe <percorso_file_audio> [offsetSec] [segLenSec]");
            Console.WriteLine("     AudioFakeDetectorRms.exe --rms-batch <file> <segLenSec> <off1> [off2] [off3] ...");
            Console.WriteLine("     AudioFakeDetectorRms.exe --spectral-batch <file> <segLenSec> <off1> [off2] [off3] ...");
            return 1;
        }

        // The native FFmpeg libraries are loaded from the executable's folder. This must happen
        // before any mode runs, because every path below calls into FFmpeg.
        DynamicallyLoadedBindings.LibrariesPath = AppContext.BaseDirectory;
        DynamicallyLoadedBindings.Initialize();

        // ── Modalità batch RMS ──────────────────────────────────────────────────
        // Uso: --rms-batch <file> <segLenSec> <off1> [off2] ...
        if (args[0] == "--rms-batch")
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Uso: --rms-batch <file> <segLenSec> <off1> [off2] [off3] ...");
                return 1;
            }
            string batchFile = args[1];
            // The invariant culture makes "0.5" parse the same way in every locale.
            if (!double.TryParse(args[2], System.Globalization.NumberStyles.Float,
                     System.Globalization.CultureInfo.InvariantCulture, out double batchSegLen))
            {
                Console.Error.WriteLine($"segLenSec non valido: {args[2]}");
                return 1;
            }
            var offsets = new System.Collections.Generic.List<double>();
            // An offset that fails to parse is reported and skipped. The batch fails only when no
            // valid offset is left.
            for (int i = 3; i < args.Length; i++)
                if (double.TryParse(args[i], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double v))
                    offsets.Add(v);
                else
                    Console.Error.WriteLine($"Offset non valido, ignorato: {args[i]}");

            if (offsets.Count == 0) { Console.Error.WriteLine("Nessun offset valido fornito."); return 1; }

            PrintRmsBatch(batchFile, batchSegLen, offsets.ToArray());
            return 0;
        }

        // ── Modalità batch spettrale ─────────────────────────────────────────────
        // Uso: --spectral-batch <file> <segLenSec> <off1> [off2] ...
        if (args[0] == "--spectral-batch")
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Uso: --spectral-batch <file> <segLenSec> <off1> [off2] [off3] ...");
                return 1;
            }
            string specFile = args[1];
            // Parsed the same way as the RMS batch: invariant culture, with only the segment
            // length being fatal on error.
            if (!double.TryParse(args[2], System.Globalization.NumberStyles.Float,
                     System.Globalization.CultureInfo.InvariantCulture, out double specSegLen))
            {
                Console.Error.WriteLine($"segLenSec non valido: {args[2]}");
                return 1;
            }
            var specOffsets = new System.Collections.Generic.List<double>();
            for (int i = 3; i < args.Length; i++)
                if (double.TryParse(args[i], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double v))
                    specOffsets.Add(v);
                else
                    Console.Error.WriteLine($"Offset non valido, ignorato: {args[i]}");

            if (specOffsets.Count == 0) { Console.Error.WriteLine("Nessun offset valido fornito."); return 1; }

            PrintSpectralBatch(specFile, specSegLen, specOffsets.ToArray());
            return 0;
        }

        // In single-file mode the total RMS is always printed first, and the spectral step is
        // optional.
        string audioFilePath = args[0];
        double rmsResult = CalculateRms(audioFilePath);
        Console.WriteLine($"RMS complessivo: {rmsResult:F6}");

        // Se vengono forniti argomenti aggiuntivi, li interpreta come:
        //   argv[1] = offsetSec, argv[2] = segLenSec
        if (args.Length >= 3
            && double.TryParse(args[1], out double offsetSec)
            && double.TryParse(args[2], out double segLenSec))
        {
            // This is reached only when both extra arguments parse. They use the current culture,
            // unlike the batch modes, and a failed parse skips the spectral step without any
            // message. The relative bitmap path resolves against the working directory.
            string bmpPath = "spettrogramma.bmp";
            var metrics = AnalyzeSpectrum(audioFilePath, offsetSec, segLenSec, debugBmpPath: bmpPath);
            Console.WriteLine($"BMP di debug salvato in: {Path.GetFullPath(bmpPath)}");
            // NrFlag and NrRatio are computed but not printed here.
            Console.WriteLine($"cutoff={metrics.CutoffHz} Hz | wall={metrics.WallFound} | ratio={metrics.Ratio} | slope={metrics.Slope} | peak={metrics.PeakRef}");
        }

        return 0;
    }

    // ── Inizializza grafo di filtri ───────────────────────────────────────────

    internal static unsafe void InitSpectralGraph(
        string    srcArgs, string? panFilter,
        out AVFilterGraph* outGraph,
        out AVFilterContext* outSrcCtx,
        out AVFilterContext* outSinkCtx)
    {
        // From here on, the graph owns every filter context created in it. Freeing the graph
        // releases them all.
        AVFilterGraph* graph = avfilter_graph_alloc();
        if (graph == null) throw new ApplicationException("Impossibile allocare il filter graph.");

        try
        {
            // All six filters are looked up even when no pan is requested, so a build that lacks
            // any one of them fails here.
            var abufferFilter = avfilter_get_by_name("abuffer");
            var panFilt       = avfilter_get_by_name("pan");
            var spectrumFilt  = avfilter_get_by_name("showspectrumpic");
            var scaleFilt     = avfilter_get_by_name("scale");
            var formatFilt    = avfilter_get_by_name("format");
            var sink          = avfilter_get_by_name("buffersink");

            if (abufferFilter == null || panFilt == null || spectrumFilt == null
                || scaleFilt == null || formatFilt == null || sink == null)
            {
                throw new ApplicationException(
                    "Uno o piu filtri richiesti non sono disponibili in questa build di FFmpeg.");
            }

            // Sorgente abuffer
            AVFilterContext* srcCtx = null;
            // The srcArgs string is passed as-is as the abuffer option string. It must describe
            // the frames the caller will push.
            if (avfilter_graph_create_filter(&srcCtx, abufferFilter, "src", srcArgs, null, graph) < 0)
                throw new ApplicationException("Impossibile creare il filtro abuffer.");

            // Filtro pan opzionale
            AVFilterContext* panCtx = null;
            // An empty or null pan string skips this filter, and the source then links straight to
            // the spectrum filter.
            if (!string.IsNullOrEmpty(panFilter))
            {
                if (avfilter_graph_create_filter(&panCtx, panFilt, "pan", panFilter, null, graph) < 0)
                    throw new ApplicationException("Impossibile creare il filtro pan.");
            }

            // Filtro showspectrumpic: immagine 200x1024, scala logaritmica, senza legenda.
            string specOptions =
                "size=200x1024:" +
                "scale=log:" +
                "color=intensity:" +
                "legend=0";

            // The picture's height is the frequency axis that PullSpectralFrame turns into a
            // per-row profile. With legend=0 there are no axis margins, so ComputeMetrics can map
            // row 0 to Nyquist and the last row to 0 Hz.
            AVFilterContext* spectrumCtx = null;
            if (avfilter_graph_create_filter(&spectrumCtx, spectrumFilt, "spectrum", specOptions, null, graph) < 0)
                throw new ApplicationException("Impossibile creare il filtro showspectrumpic.");

            AVFilterContext* scaleCtx = null;
            // Sets the colour range explicitly to full on both sides of this scale step.
            if (avfilter_graph_create_filter(&scaleCtx, scaleFilt, "rangefix", "in_range=full:out_range=full", null, graph) < 0)
                throw new ApplicationException("Impossibile creare il filtro scale.");

            AVFilterContext* formatCtx = null;
            // Forcing rgb24 means PullSpectralFrame sees three bytes per pixel, which is also what
            // SaveBmp expects.
            if (avfilter_graph_create_filter(&formatCtx, formatFilt, "fmt", "pix_fmts=rgb24", null, graph) < 0)
                throw new ApplicationException("Impossibile creare il filtro format.");

            AVFilterContext* sinkCtx = null;
            // The sink has no options, so its format is the one the format filter fixes.
            if (avfilter_graph_create_filter(&sinkCtx, sink, "sink", null, null, graph) < 0)
                throw new ApplicationException("Impossibile creare il buffersink.");

            // Collegamenti
            int ok;
            // The chain is src → [pan] → spectrum → scale → format → sink. Each link uses pad 0,
            // and the optional pan changes only the first hop.
            if (panCtx != null)
            {
                ok = avfilter_link(srcCtx, 0, panCtx, 0);
                if (ok >= 0) ok = avfilter_link(panCtx, 0, spectrumCtx, 0);
            }
            else ok = avfilter_link(srcCtx, 0, spectrumCtx, 0);

            if (ok < 0
                || avfilter_link(spectrumCtx, 0, scaleCtx, 0) < 0
                || avfilter_link(scaleCtx, 0, formatCtx, 0) < 0
                || avfilter_link(formatCtx, 0, sinkCtx, 0) < 0)
            {
                throw new ApplicationException("Impossibile collegare i filtri nel graph.");
            }

            // Configuration negotiates formats across all links, so it must come after every
            // avfilter_link call.
            if (avfilter_graph_config(graph, null) < 0)
                throw new ApplicationException("Impossibile configurare il filter graph.");

            // The outputs are assigned only on success. The caller then owns the graph and must
            // free it. The two contexts live inside it and need no separate freeing.
            outGraph   = graph;
            outSrcCtx  = srcCtx;
            outSinkCtx = sinkCtx;
        }
        catch
        {
            // On any failure the partly built graph and its contexts are freed and the exception
            // is rethrown, so the caller never receives a half-built graph.
            avfilter_graph_free(&graph);
            throw;
        }
    }

    // ── Estrae frame dal buffersink → double[] luminosità media per riga ──────

    internal static unsafe double[] PullSpectralFrame(
        AVFilterContext* srcCtx, AVFilterContext* sinkCtx, out int height, string? debugBmpPath = null)
    {
        // A null frame marks end of stream. showspectrumpic emits its single picture only then, so
        // all audio for the segment must be pushed before this call. The return value is not
        // checked.
        av_buffersrc_add_frame_flags(srcCtx, null, 0);

        AVFrame* specFrame = av_frame_alloc();
        // Only one frame is read, because the spectrum filter yields one picture per stream.
        int ret = av_buffersink_get_frame(sinkCtx, specFrame);
        if (ret < 0)
        {
            av_frame_free(&specFrame);
            throw new ApplicationException(
                "showspectrumpic non ha prodotto alcun frame " +
                "(segmento troppo corto o silenzioso?).");
        }

        // Conta i bytes per pixel dal formato effettivamente emesso.
        // gray8 = 1 byte/px; rgb24 = 3 bytes/px; rgba = 4 bytes/px.
        // specFrame->format è un int: lo convertiamo in AVPixelFormat.
        var fmt = (AVPixelFormat)specFrame->format;
        // The pixel stride is chosen from the format the frame actually has. Any other format
        // throws before pixels are read.
        int pixelStride;
        if (fmt == AVPixelFormat.AV_PIX_FMT_RGB24)
            pixelStride = 3;
        else if (fmt == AVPixelFormat.AV_PIX_FMT_GRAY8)
            pixelStride = 1;
        else if (fmt == AVPixelFormat.AV_PIX_FMT_RGBA)
            pixelStride = 4;
        else
            throw new NotSupportedException(
                $"Formato pixel non gestito per showspectrumpic: {fmt}. " +
                "Verifica av_get_pix_fmt_name(specFrame->format) e aggiungi il caso.");
        height = specFrame->height;
        int width  = specFrame->width;
        var brightness = new double[height];

        for (int row = 0; row < height; row++)
        {
            // Rows are addressed through linesize rather than width × stride, because FFmpeg may
            // pad each row.
            byte* rowPtr  = specFrame->data[0] + row * specFrame->linesize[0];
            double sum    = 0.0;
            for (int col = 0; col < width; col++)
            {
                int idx = col * pixelStride;
                // In colour formats, R, G and B are averaged and alpha is ignored. For example, a
                // pixel (30, 60, 90) contributes 60.
                sum += pixelStride == 1
                    ? rowPtr[idx]
                    : (rowPtr[idx] + rowPtr[idx + 1] + rowPtr[idx + 2]) / 3.0;
            }
            // Each value ranges from 0 to 255. Index 0 is the top row, which is the highest
            // frequency.
            brightness[row] = sum / width;
        }

        // The bitmap is written before the frame is freed, because SaveBmp reads directly from the
        // frame's pixel buffer.
        if (debugBmpPath != null) SaveBmp(debugBmpPath, specFrame->data[0], specFrame->linesize[0], width, height);
        av_frame_free(&specFrame);
        return brightness;
    }

    // ── Converte un frame in formato arbitrario in campioni float ────────────

    internal static unsafe void ExtractSamples(
        AVFrame* frame, AVCodecContext* codecContext,
        ref double sumSquares, ref long sampleCount)
    {
        // The format and channel count come from the codec context, not the frame, so the
        // decoder's output must match them.
        AVSampleFormat fmt      = codecContext->sample_fmt;
        int            channels = codecContext->ch_layout.nb_channels;

        // In planar formats each channel has its own plane extended_data[ch], holding nb_samples
        // values.
        if (av_sample_fmt_is_planar(fmt) != 0)
        {
            for (int ch = 0; ch < channels; ch++)
            {
                byte* channelBuffer = frame->extended_data[ch];
                for (int i = 0; i < frame->nb_samples; i++)
                {
                    double sample = GetSampleValue(fmt, channelBuffer, i);
                    sumSquares += sample * sample;
                    sampleCount++;
                }
            }
        }
        else
        {
            // In packed formats the channels are interleaved in plane 0. For stereo with 1024
            // samples that means 2048 values. Either way, sampleCount grows by channels ×
            // nb_samples.
            byte* buffer  = frame->extended_data[0];
            int   total   = frame->nb_samples * channels;
            for (int i = 0; i < total; i++)
            {
                double sample = GetSampleValue(fmt, buffer, i);
                sumSquares += sample * sample;
                sampleCount++;
            }
        }
    }

    /// <summary>
    /// The index counts samples, not bytes, because the buffer is cast to the element type first.
    /// Integer formats are divided by 2^(bits−1), so S16 −32768 becomes −1.0 and 32767 becomes
    /// about 0.99997. U8 is first centred on 128. Float and double samples pass through unscaled.
    /// </summary>
    internal static unsafe double GetSampleValue(AVSampleFormat fmt, byte* buffer, int index)
        => fmt switch
        {
            AVSampleFormat.AV_SAMPLE_FMT_U8  or AVSampleFormat.AV_SAMPLE_FMT_U8P  => (buffer[index] - 128.0) / 128.0,
            AVSampleFormat.AV_SAMPLE_FMT_S16 or AVSampleFormat.AV_SAMPLE_FMT_S16P => ((short*)buffer)[index]  / 32768.0,
            AVSampleFormat.AV_SAMPLE_FMT_S32 or AVSampleFormat.AV_SAMPLE_FMT_S32P => ((int*)buffer)[index]    / 2147483648.0,
            AVSampleFormat.AV_SAMPLE_FMT_S64 or AVSampleFormat.AV_SAMPLE_FMT_S64P => ((long*)buffer)[index]   / 9223372036854775808.0,
            AVSampleFormat.AV_SAMPLE_FMT_FLT or AVSampleFormat.AV_SAMPLE_FMT_FLTP => ((float*)buffer)[index],
            AVSampleFormat.AV_SAMPLE_FMT_DBL or AVSampleFormat.AV_SAMPLE_FMT_DBLP => ((double*)buffer)[index],
            _ => throw new NotSupportedException($"Sample format non gestito: {fmt}")
        };

    // ── API pubblica: analisi spettrale ──────────────────────────────────────

    internal static SpectralMetrics AnalyzeSpectrum(
        string path, double offsetSeconds, double segLenSeconds,
        string? debugBmpPath = null)
    {
        // Passes null as the fourth argument and discards the second tuple element, keeping only
        // the spectral metrics.
        var (metrics, _) = AnalyzeSpectrumAndRms(path, offsetSeconds, segLenSeconds, null, debugBmpPath);
        return metrics;
    }

    // ── Salva BMP a 24-bit (bottom-up, BGR) ──────────────────────────────────
    internal static unsafe void SaveBmp(
        string path, byte* rgbData, int srcStride, int width, int height)
    {
        // BMP rows are padded to a multiple of 4 bytes. A width of 200 gives 600 bytes, which
        // needs no padding, while a width of 201 gives 603 bytes, padded to 604.
        int rowBytes = ((width * 3 + 3) / 4) * 4;
        int dataSize = rowBytes * height;
        // The 54-byte header is the 14-byte file header plus the 40-byte BITMAPINFOHEADER.
        int fileSize = 54 + dataSize;

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var bw = new BinaryWriter(fs);

        bw.Write((byte)'B'); bw.Write((byte)'M');
        bw.Write(fileSize);
        // Two reserved 16-bit fields, written together as one zero int.
        bw.Write(0);
        // The offset to the pixel data, directly after the 54 header bytes.
        bw.Write(54);
        bw.Write(40);
        bw.Write(width);
        // A positive height marks a bottom-up bitmap, so the first row stored is the bottom of the
        // image.
        bw.Write(height);
        bw.Write((short)1);
        bw.Write((short)24);
        // Compression 0 means uncompressed BI_RGB.
        bw.Write(0);
        bw.Write(dataSize);
        // 2835 pixels per metre is about 72 DPI, used for both axes.
        bw.Write(2835);
        bw.Write(2835);
        // Zero palette colours and zero important colours, since 24-bit images have no palette.
        bw.Write(0);
        bw.Write(0);

        // bottom-up: riga 0 di data[] = alto immagine, partiamo da height-1
        byte[] rowBuf = new byte[rowBytes];
        // Source rows are written last to first to match the bottom-up layout.
        for (int y = height - 1; y >= 0; y--)
        {
            // The buffer is cleared each row so the padding bytes are zero.
            Array.Clear(rowBuf, 0, rowBuf.Length);
            byte* srcRow = rgbData + y * srcStride;
            for (int x = 0; x < width; x++)
            {
                byte r = srcRow[x * 3 + 0];
                byte g = srcRow[x * 3 + 1];
                byte b = srcRow[x * 3 + 2];
                // BMP stores pixels as B, G, R, so the red and blue bytes are swapped.
                rowBuf[x * 3 + 0] = b;
                rowBuf[x * 3 + 1] = g;
                rowBuf[x * 3 + 2] = r;
            }
            bw.Write(rowBuf);
        }
    }

    // ── Metriche spettrali dal profilo di luminosità ─────────────────────────

    internal static SpectralMetrics ComputeMetrics(double[] brightness, int height, int sampleRate)
    {
        // The picture's vertical axis is assumed to span 0 Hz to sampleRate/2.
        double nyquist = sampleRate / 2.0;

        // ── Smoothing sliding window ±3 righe ────────────────────────────────
        var smoothed = new double[height];
        // Each row is replaced by the mean of up to 7 rows, ±3 around it. Near the edges fewer
        // rows count: row 0 averages rows 0–3.
        for (int y = 0; y < height; y++)
        {
            double sum = 0; int count = 0;
            for (int dy = -3; dy <= 3; dy++)
            {
                int yy = y + dy;
                if (yy < 0 || yy >= height) continue;
                sum += brightness[yy]; count++;
            }
            smoothed[y] = sum / count;
        }

        // ── Indici riga per cutoff/analisi ───────────────────────────────────
        // riga 0 (alto) = Nyquist, riga height-1 (basso) = 0 Hz
        // formula: y = (1 - freq/nyquist) * (height-1)
        int yCentral   = (int)Math.Round((1.0 - 1000.0 / nyquist) * (height - 1)); // 1kHz
        // At 44100 Hz with height 1024 the Nyquist frequency is 22050, which puts the 1 kHz row at
        // round(0.9546 × 1023) = 977 and the 10 kHz row at round(0.5465 × 1023) = 559.
        int yRefFreq   = (int)Math.Round((1.0 - 10000.0 / nyquist) * (height - 1)); // 10kHz

        // ── Trova peak effettivo nella zona 1kHz-10kHz ───────────────────────
        double peakVal = 1.0;
        // Starting the peak at 1.0 keeps the threshold above zero on a near-black band.
        for (int y = yRefFreq; y <= yCentral; y++)
            if (smoothed[y] > peakVal) peakVal = smoothed[y];

        // ── Cutoff: prima riga (dall'alto fino a 10kHz) con valore > 15% del peak ──
        double threshold = peakVal * 0.15;
        // The search runs from the top (Nyquist) down to the 10 kHz row. If nothing passes, the
        // cutoff stays at 10 kHz.
        int yCutoff = yRefFreq;
        for (int y = 0; y <= yRefFreq; y++)
        {
            if (smoothed[y] > threshold) { yCutoff = y; break; }
        }
        // Maps the row back to a frequency. For example, row 100 at 44100 Hz gives 22050 × (1 −
        // 100/1023), which rounds to 19895 Hz.
        int cutoffHz = (int)Math.Round(nyquist * (1.0 - yCutoff / (double)(height - 1)));

        // ── wallFound: distingue wall reale da fade naturale per brickwall encoding ──
        bool wallFound = cutoffHz <= 18500;

        // ── Peak ratio: rapporto medie luminosità sopra/sotto cutoff (±500 Hz) ──
        int rollOff    = (int)Math.Round(500.0   / nyquist * (height - 1));
        // 500 Hz spans round(500/22050 × 1023) = 23 rows at 44100 Hz. The window is clipped to the
        // image.
        int yStart = Math.Max(0, yCutoff - rollOff);
        int yEnd   = Math.Min(height - 1, yCutoff + rollOff);

        // "Above" means the higher-frequency rows with smaller y, up to but not including the
        // cutoff row. "Below" starts just after it.
        double sumAbove = 0; int cntAbove = 0;
        for (int y = yStart; y < yCutoff; y++) { sumAbove += smoothed[y]; cntAbove++; }
        double sumBelow = 0; int cntBelow = 0;
        for (int y = yCutoff + 1; y <= yEnd; y++) { sumBelow += smoothed[y]; cntBelow++; }

        // An empty upper side gives 0. An empty lower side gives 1, so the ratio then becomes 0.
        double avgAbove = cntAbove > 0 ? sumAbove / cntAbove : 0;
        double avgBelow = cntBelow > 0 ? sumBelow / cntBelow : 1;
        double ratio    = avgBelow > 0.001 ? Math.Round(avgAbove / avgBelow, 3) : 0;

        // ── Spectral slope: confronta le medie sopra/sotto cutoff su ±2000 Hz ──
        int rollOffWide = (int)Math.Round(2000.0 / nyquist * (height - 1));
        // 2000 Hz spans about 93 rows at 44100 Hz.
        int yStartWide  = Math.Max(0, yCutoff - rollOffWide);
        int yEndWide    = Math.Min(height - 1, yCutoff + rollOffWide);

        double sumAboveWide = 0; int cntAboveWide = 0;
        for (int y = yStartWide; y < yCutoff; y++) { sumAboveWide += smoothed[y]; cntAboveWide++; }
        double sumBelowWide = 0; int cntBelowWide = 0;
        for (int y = yCutoff + 1; y <= yEndWide; y++) { sumBelowWide += smoothed[y]; cntBelowWide++; }
        double avgAboveWide = cntAboveWide > 0 ? sumAboveWide / cntAboveWide : 0;
        double avgBelowWide = cntBelowWide > 0 ? sumBelowWide / cntBelowWide : 1;

        // For example, a lower mean of 80 and an upper mean of 20 give a slope of 0.75. Brighter
        // above than below clamps to 0.
        double slope = avgBelowWide > 0.001
            ? Math.Round(Math.Max(0, Math.Min(1, (avgBelowWide - avgAboveWide) / avgBelowWide)), 3)
            : 0; // 0 = nessun wall definito

        // ── nr_flag: sintomo spectral noise reduction deliberata post-encoding ──
        // Confronta l'energia nella banda 16–18 kHz con quella nella banda 14–16 kHz.
        //   y(f)=(1-f/Nyquist)*(height-1)
        bool nrFlag = false;
        double nrRatio = 0;
        // At 44100 Hz with height 1024, 14, 16 and 18 kHz fall on rows 373, 281 and 188.
        int ySoftNr = (int)Math.Round((1.0 - 14000.0 / nyquist) * (height - 1));
        int yMidNr  = (int)Math.Round((1.0 - 16000.0 / nyquist) * (height - 1));
        int yHardNr = (int)Math.Round((1.0 - 18000.0 / nyquist) * (height - 1));
        // Both bands must lie inside the image and keep their order. At 32000 Hz the 18 kHz row is
        // negative, so the check is skipped and nrFlag stays false.
        if (yHardNr >= 0 && ySoftNr < height && yHardNr < yMidNr && yMidNr < ySoftNr)
        {
            double sS = 0; int cS = 0;
            // The lower band is 14–16 kHz, rows yMidNr up to ySoftNr−1. The upper band is 16–18
            // kHz, rows yHardNr up to yMidNr−1.
            for (int y = yMidNr; y < ySoftNr; y++) { sS += smoothed[y]; cS++; }
            double sH = 0; int cH = 0;
            for (int y = yHardNr; y < yMidNr; y++) { sH += smoothed[y]; cH++; }
            double avgSoftNr = cS > 0 ? sS / cS : 0;
            double avgHardNr = cH > 0 ? sH / cH : 0;
            // A nearly dark 14–16 kHz band is not used as a divisor, and nrRatio then stays 0.
            if (avgSoftNr > 0.01)
            {
                nrRatio = Math.Round(avgHardNr / avgSoftNr, 3);
                // Richiede un cutoff caratteristico tra 16 e 20 kHz.
                if (nrRatio < 0.35 && cutoffHz >= 16000 && cutoffHz <= 20000) nrFlag = true;
            }
        }

        // Only PeakRef is rounded here. Ratio, Slope and NrRatio were already rounded to three
        // decimals.
        return new SpectralMetrics
        {
            CutoffHz  = cutoffHz,
            WallFound = wallFound,
            Ratio     = ratio,
            PeakRef   = Math.Round(peakVal, 1),
            Slope     = slope,
            NrFlag    = nrFlag,
            NrRatio   = nrRatio
        };
    }
}
