/*
 * Measures the RMS level of an audio file, or of one time segment of it, with FFmpeg through
 * FFmpeg.AutoGen, and can feed the same decoded samples into a filter graph for spectral metrics.
 * Each entry point opens the file with OpenAudio, runs DecodeSegment once and frees the contexts
 * with CloseAudio in a finally block. DecodeSegment seeks, decodes and trims each frame to the
 * segment. It adds the samples to the sum of squares and pushes the trimmed frames to the buffer
 * source when one is given. The batch methods reopen the file for every offset and print
 * tab-separated lines.
 */
using System;
using FFmpeg.AutoGen.Abstractions;
using static FFmpeg.AutoGen.Abstractions.ffmpeg;

internal partial class Program
{
    // ── RMS dell'intero file ─────────────────────────────────────────────────

    internal static double CalculateRms(string path) => SegmentRms(path, 0, double.PositiveInfinity);

    /// <summary>
    /// Each call opens and closes the file on its own. CalculateRms passes an infinite length, so
    /// every frame from the start of the stream is counted.
    /// </summary>
    static unsafe double SegmentRms(string path, double offsetSeconds, double segLenSeconds)
    {
        AVFormatContext* fmtCtx = OpenAudio(path, out AVCodecContext* codecCtx, out int streamIndex);
        try { return DecodeSegment(fmtCtx, codecCtx, streamIndex, offsetSeconds, segLenSeconds, null); }
        finally { CloseAudio(fmtCtx, codecCtx); }
    }

    // ── Analisi spettrale + RMS dello stesso segmento ────────────────────────

    internal static unsafe (SpectralMetrics metrics, double rms) AnalyzeSpectrumAndRms(
        string path, double offsetSeconds, double segLenSeconds,
        string? panFilter, string? debugBmpPath)
    {
        AVFormatContext* fmtCtx = OpenAudio(path, out AVCodecContext* codecCtx, out int streamIndex);
        // Starts as null so that the finally block can always pass it to avfilter_graph_free.
        AVFilterGraph* graph = null;
        try
        {
            // Argomenti di abuffer presi dal decoder
            AVRational tb = fmtCtx->streams[streamIndex]->time_base;
            // The layout description is written NUL-terminated into a 64-byte stack buffer, and
            // new string reads it up to that NUL.
            byte* layout = stackalloc byte[64];
            av_channel_layout_describe(&codecCtx->ch_layout, layout, 64);
            // For example, a mono 16-bit WAV at 44.1 kHz typically gives
            // "time_base=1/44100:sample_rate=44100:sample_fmt=s16:channel_layout=mono".
            string srcArgs =
                $"time_base={tb.num}/{tb.den}:sample_rate={codecCtx->sample_rate}:" +
                $"sample_fmt={av_get_sample_fmt_name(codecCtx->sample_fmt)}:channel_layout={new string((sbyte*)layout)}";

            InitSpectralGraph(srcArgs, panFilter, out graph, out AVFilterContext* srcCtx, out AVFilterContext* sinkCtx);
            // The graph must exist before decoding because DecodeSegment pushes frames into
            // srcCtx. The spectrum is pulled only afterwards, so it covers exactly the samples
            // whose RMS is returned.
            double rms = DecodeSegment(fmtCtx, codecCtx, streamIndex, offsetSeconds, segLenSeconds, srcCtx);
            double[] brightness = PullSpectralFrame(srcCtx, sinkCtx, out int height, debugBmpPath);
            return (ComputeMetrics(brightness, height, codecCtx->sample_rate), rms);
        }
        finally
        {
            avfilter_graph_free(&graph);
            CloseAudio(fmtCtx, codecCtx);
        }
    }

    // ── Modalità batch: una riga per offset, numeri in InvariantCulture ──────

    internal static void PrintRmsBatch(string file, double segLenSec, double[] offsets)
    {
        // Example output line for offset 2: "2\t0.282843".
        foreach (double offset in offsets)
            Console.WriteLine(FormattableString.Invariant($"{offset}\t{SegmentRms(file, offset, segLenSec):F6}"));
    }

    internal static void PrintSpectralBatch(string file, double segLenSec, double[] offsets)
    {
        foreach (double offset in offsets)
        {
            // No pan filter and no bitmap in batch mode.
            var (m, rms) = AnalyzeSpectrumAndRms(file, offset, segLenSec, null, null);
            Console.WriteLine(FormattableString.Invariant(
                $"{offset}\t{m.CutoffHz}\t{m.WallFound}\t{m.Ratio}\t{m.PeakRef}\t{m.Slope}\t{m.NrFlag}\t{m.NrRatio}\t{rms:F6}"));
        }
    }

    // ── Apertura file e decoder del flusso audio ─────────────────────────────

    static unsafe AVFormatContext* OpenAudio(string path, out AVCodecContext* codecCtx, out int streamIndex)
    {
        AVFormatContext* fmtCtx = null;
        if (avformat_open_input(&fmtCtx, path, null, null) < 0)
            throw new ApplicationException($"Impossibile aprire il file: {path}");

        AVCodec* codec = null;
        codecCtx = null;
        // If stream info can't be read, the file is treated as having no audio stream.
        // av_find_best_stream also sets codec.
        streamIndex = avformat_find_stream_info(fmtCtx, null) < 0
            ? -1
            : av_find_best_stream(fmtCtx, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &codec, 0);
        if (streamIndex < 0)
        {
            // The codec context isn't allocated yet, so only the format context is closed.
            CloseAudio(fmtCtx, null);
            throw new ApplicationException($"Nessuno stream audio nel file: {path}");
        }

        codecCtx = avcodec_alloc_context3(codec);
        // Setting this lets the decoder report timestamps in the stream's time base, which
        // DecodeSegment converts with av_q2d.
        codecCtx->pkt_timebase = fmtCtx->streams[streamIndex]->time_base;
        if (avcodec_parameters_to_context(codecCtx, fmtCtx->streams[streamIndex]->codecpar) < 0
            || avcodec_open2(codecCtx, codec, null) < 0)
        {
            CloseAudio(fmtCtx, codecCtx);
            throw new ApplicationException($"Impossibile aprire il decoder audio del file: {path}");
        }
        return fmtCtx;
    }

    /// <summary>
    /// Both calls take the address of their pointer, so passing a null codec context is allowed.
    /// The caller's own pointers are left unchanged.
    /// </summary>
    static unsafe void CloseAudio(AVFormatContext* fmtCtx, AVCodecContext* codecCtx)
    {
        avcodec_free_context(&codecCtx);
        avformat_close_input(&fmtCtx);
    }

    // ── Unico ciclo di decodifica: segmento [offset, offset+segLen) ─────────
    // Somma i campioni per l'RMS e, se srcCtx non è null, passa gli stessi frame al grafo spettrale.

    static unsafe double DecodeSegment(
        AVFormatContext* fmtCtx, AVCodecContext* codecCtx, int streamIndex,
        double offsetSeconds, double segLenSeconds, AVFilterContext* srcCtx)
    {
        // Tempi relativi all'inizio del flusso (es. ritardo dell'encoder MP3), come -ss di ffmpeg.
        AVStream* stream = fmtCtx->streams[streamIndex];
        double timeBase = av_q2d(stream->time_base);
        // Subtracting the start time makes t = 0 the start of the stream.
        long startPts = stream->start_time == AV_NOPTS_VALUE ? 0 : stream->start_time;
        // With stream index -1 the target is in AV_TIME_BASE units. The backward flag lands at or
        // before the offset, and the earlier samples are then cut by first.
        if (offsetSeconds > 0)
            av_seek_frame(fmtCtx, -1, (long)(offsetSeconds * AV_TIME_BASE), AVSEEK_FLAG_BACKWARD);

        double sumSquares = 0;
        long sampleCount = 0;
        AVPacket* packet = av_packet_alloc();
        AVFrame* frame = av_frame_alloc();
        try
        {
            bool end = false;
            while (!end)
            {
                int readRet = av_read_frame(fmtCtx, packet);
                // Packets from other streams are dropped without reaching the decoder.
                if (readRet >= 0 && packet->stream_index != streamIndex) { av_packet_unref(packet); continue; }

                // A fine file un pacchetto null svuota il decoder.
                avcodec_send_packet(codecCtx, readRet >= 0 ? packet : null);
                av_packet_unref(packet);
                // After a failed read the inner loop still runs, so frames flushed by the null
                // packet are counted.
                end = readRet < 0;

                while (avcodec_receive_frame(codecCtx, frame) >= 0)
                {
                    double t = (frame->best_effort_timestamp - startPts) * timeBase;
                    // Frames arrive in time order, so the first frame that starts at or after the
                    // segment end stops all reading.
                    if (t >= offsetSeconds + segLenSeconds) { end = true; av_frame_unref(frame); break; }

                    // Campioni del frame che cadono nel segmento: [first, last)
                    int first = (int)Math.Max(0, Math.Round((offsetSeconds - t) * codecCtx->sample_rate));
                    // Example at 44100 Hz with offset 1 and segment length 2, for a 1152-sample
                    // frame at t = 0.99: first = round(0.01·44100) = 441 and last = min(1152,
                    // 88641) = 1152, so 711 samples are kept.
                    int last  = (int)Math.Min(frame->nb_samples,
                        Math.Round((offsetSeconds + segLenSeconds - t) * codecCtx->sample_rate));
                    if (first < last)
                    {
                        // Taglia il frame: sposta l'inizio dei piani e riduce nb_samples.
                        bool planar  = av_sample_fmt_is_planar(codecCtx->sample_fmt) != 0;
                        int channels = codecCtx->ch_layout.nb_channels;
                        // Packed formats interleave the channels, so only plane 0 moves, by first
                        // × bytes × channels; s16 stereo with first = 441 moves 1764 bytes. Planar
                        // formats move each plane by first × bytes.
                        int shift    = first * av_get_bytes_per_sample(codecCtx->sample_fmt) * (planar ? 1 : channels);
                        for (int ch = 0; ch < (planar ? channels : 1); ch++) frame->extended_data[ch] += shift;
                        frame->nb_samples = last - first;

                        ExtractSamples(frame, codecCtx, ref sumSquares, ref sampleCount);
                        // KEEP_REF makes the buffer source take its own reference, so the frame
                        // can still be unreferenced below. PUSH processes the frame through the
                        // graph at once.
                        const int flags = (int)(AvBuffersrcFlag.AV_BUFFERSRC_FLAG_KEEP_REF | AvBuffersrcFlag.AV_BUFFERSRC_FLAG_PUSH);
                        if (srcCtx != null && av_buffersrc_add_frame_flags(srcCtx, frame, flags) < 0)
                            throw new ApplicationException("Impossibile inviare il frame al filter graph.");
                    }
                    // The frame is released before the next receive reuses it.
                    av_frame_unref(frame);
                }
            }
        }
        finally
        {
            av_frame_free(&frame);
            av_packet_free(&packet);
        }
        // If no frame overlapped the segment, for example when the offset is past the end, both
        // totals are 0 and the result is NaN.
        return Math.Sqrt(sumSquares / sampleCount);
    }
}
