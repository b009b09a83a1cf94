/*
 * Separates a stereo audio file into an instrumental track, and optionally a vocal stem, by
 * running an ONNX model on short-time Fourier transforms of overlapping chunks. The constructor
 * loads the session and sizes the FFT, hop and chunk length from the model's first input shape, so
 * those fields are fixed before SeparateAsync runs. SeparateAsync reads the file into interleaved
 * floats and passes them through ProcessAudioChunks (STFT, model or time-shifted ensemble, inverse
 * STFT, windowed overlap-add). It then derives vocals as mix minus instrumental, optionally mixes
 * vocals back, low-passes, watermarks and writes WAV or MP3. A log file opened by the constructor
 * is shared by every step, and progress goes out through two events.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Lame;

namespace VocalRemoverApp
{
    /// <summary>
    /// Per-run settings read by SeparateAsync and the steps it calls. A null options argument is
    /// replaced by an instance with these defaults. WatermarkPath is only used when IsFreeVersion
    /// is true.
    /// </summary>
    public class SeparationOptions
    {
        // Se non è nullo e il file esiste, verrà usato come watermark demo
        public string WatermarkPath { get; set; } = null;

        // Denoise PRO
        public bool EnableDenoise { get; set; } = false;

        // TTA / ensemble
        public bool EnableTTA { get; set; } = false;

        // Frazione di sovrapposizione tra chunk consecutivi
        public float Overlap { get; set; } = 0.25f;

        // Numero di shift temporali (solo se EnableTTA = true)
        public int Shifts { get; set; } = 2;

        // Formato uscita
        public bool Output32BitFloat { get; set; } = true;

        // MP3 bitrate in kbit/s (es. 192 di default)
        public int Mp3BitrateKbps { get; set; } = 192;

        // Mix voce nella traccia karaoke
        // 0.00 → karaoke puro, 1.00 → mix pieno del vocal strumentale
        public float VocalLevel { get; set; } = 0.0f;

        // Versione Free = true (watermark), Pro = false
        public bool IsFreeVersion { get; set; } = true;
    }

    public class ONNXVocalRemover : IDisposable
    {
        /// <summary>
        /// Created in the constructor. If loading fails, the constructor throws and no instance
        /// exists, so a live object normally has a session; GetModelInfo still checks for null.
        /// </summary>
        private InferenceSession session;
        private string modelPath;
        /// <summary>
        /// Opened with append set to false, so each new instance overwrites the previous log. Every
        /// write is flushed at once.
        /// </summary>
        private StreamWriter logWriter;

        /// <summary>
        /// Receives every LogAndNotify message plus short status texts. During chunk processing it
        /// is raised from a thread-pool thread, not the caller's thread.
        /// </summary>
        public event EventHandler<string> OnProgress;
        /// <summary>
        /// Values seen in a successful run: 10, 20, then 30 to 80 across the chunks, then 80 and
        /// 100. Raised from a thread-pool thread while chunks are processed.
        /// </summary>
        public event EventHandler<float> OnProgressPercent;

        private bool disposed = false;

        // Parametri STFT/FFT (default per 4_HP-Vocal_UVR.onnx)
        private int nFft = 2048;
        /// <summary>
        /// hopLength, freqBins and modelFrames keep these defaults only when the model's first
        /// input is not 4D or its dimensions are not positive.
        /// </summary>
        private int hopLength = 512;
        private int freqBins = 1025;      // nFft/2 + 1
        private int modelFrames = 256;    // Frame temporali supportati

        /// <summary>
        /// Used as is only when InitModelParamsFromMetadata finds no 4D input. Otherwise it is
        /// recomputed from the model's frame count.
        /// </summary>
        private int chunkSizeSamples = 261632;  // Default
        private int overlapSamples = 32768;

        /// <summary>
        /// Throws FileNotFoundException before any log file is created. Any error from loading or
        /// reading metadata is wrapped in a plain Exception.
        /// </summary>
        public ONNXVocalRemover(string modelFilePath)
        {
            if (!File.Exists(modelFilePath))
                throw new FileNotFoundException("Modello ONNX non trovato: " + modelFilePath);

            modelPath = modelFilePath;

            // Create log file in AppData
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MivinixVocalRemover");
            Directory.CreateDirectory(appDataPath);
            string logPath = Path.Combine(appDataPath, "onnx_debug.log");
            // The log lives in a fixed folder under the user's ApplicationData directory, which is
            // created if it is missing.
            logWriter = new StreamWriter(logPath, false);

            LogAndNotify("=== ONNX Vocal Remover Debug Log ===");
            LogAndNotify($"Timestamp: {DateTime.Now}");
            LogAndNotify($"Caricamento modello AI...");

            try
            {
                // ORT_ENABLE_ALL lets ONNX Runtime apply every graph optimization level when it
                // builds the session.
                var options = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
                session = new InferenceSession(modelPath, options);
                LogAndNotify($"Modello caricato: {Path.GetFileName(modelPath)}");
                LogAndNotify($"Log salvato in: {logPath}");

                // Prova a leggere gli shape dal metadata
                InitModelParamsFromMetadata();
            }
            catch (Exception ex)
            {
                LogAndNotify($"ERRORE: {ex.Message}");
                // Wraps any load or metadata error. No object is returned, so the log closes here.
                logWriter.Dispose();
                throw new Exception("Errore caricamento modello ONNX: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes a timestamped line, flushes it, then raises OnProgress. Messages sent from the
        /// constructor reach only the log, because no handler can be attached before the
        /// constructor returns.
        /// </summary>
        private void LogAndNotify(string message)
        {
            logWriter?.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
            logWriter?.Flush();
            OnProgress?.Invoke(this, message);
        }

        /// <summary>
        /// Log-only counterpart of LogAndNotify: never raises OnProgress, and is silent once there
        /// is no writer.
        /// </summary>
        private void LogDebug(string message)
        {
            if (logWriter == null) return;
            logWriter.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] DEBUG: {message}");
            logWriter.Flush();
        }

        /// <summary>
        /// Only the first input is inspected; outputs are just logged. ONNX Runtime reports dynamic
        /// dimensions as negative values, and the checks below keep the defaults for those.
        /// </summary>
        private void InitModelParamsFromMetadata()
        {
            var firstInput = session.InputMetadata.First();
            var inputDims = firstInput.Value.Dimensions.ToArray();

            LogDebug($"InitModelParamsFromMetadata() - InputName={firstInput.Key}, Dims=[{string.Join(", ", inputDims)}]");

            foreach (var kvp in session.OutputMetadata)
            {
                var outDims = kvp.Value.Dimensions.ToArray();
                LogDebug($"OutputName={kvp.Key}, Dims=[{string.Join(", ", outDims)}]");
            }

            // Per 4_HP-Vocal_UVR-origine: [batch=1, channels=4, freq=1025, frames=256]
            if (inputDims.Length == 4)
            {
                // Dimension 2 is read as frequency bins and dimension 3 as frames, matching the
                // tensor built by PrepareTensorFromSTFT.
                if (inputDims[2] > 0) freqBins = inputDims[2];
                if (inputDims[3] > 0) modelFrames = inputDims[3];

                // nFft is derived from the bin count, bins = nFft/2 + 1. With 1025 bins that gives
                // nFft = 2048 and hop = 2048/4 = 512.
                nFft = (freqBins - 1) * 2;  // se dim2=1025 -> nFft=2048
                hopLength = nFft / 4;

                // The sample count that yields exactly modelFrames frames: (256-1)*512 + 2048 =
                // 132608. Overlap then becomes 4*512 = 2048.
                int chunkSamples = (modelFrames - 1) * hopLength + nFft;
                // Guards against a non-positive result when the frame count or bin count is
                // degenerate. Otherwise the default chunk size stays.
                if (chunkSamples > 0)
                {
                    chunkSizeSamples = chunkSamples;
                    overlapSamples = hopLength * 4;
                }

                LogAndNotify($"[MODEL PARAMS] nFft={nFft}, hop={hopLength}, freqBins={freqBins}, frames={modelFrames}");
                LogAndNotify($"[MODEL PARAMS] chunkSamples={chunkSizeSamples}, overlapSamples={overlapSamples}");
            }
            else
            {
                LogAndNotify("Input non 4D: userò parametri STFT di default.");
            }
        }

        /// <summary>
        /// Missing input and an output folder that cannot be created throw before the try block.
        /// Every later failure, including non-stereo input and MP3 errors, is returned as Success =
        /// false with the message. Any outputFormat other than "wav" (case-insensitive) produces
        /// MP3.
        /// </summary>
        public async Task<SeparationResult> SeparateAsync(string inputFile, string outputDir, bool generateVocals = false, SeparationOptions options = null, string outputFormat = "mp3")
        {
            if (options == null)
                options = new SeparationOptions();

            if (!File.Exists(inputFile))
                throw new FileNotFoundException("File input non trovato: " + inputFile);

            Directory.CreateDirectory(outputDir);

            try
            {
                OnProgress?.Invoke(this, "Caricamento audio...");
                OnProgressPercent?.Invoke(this, 10);

                // Carica audio con NAudio
                float[] audioSamples;
                int sampleRate;
                // AudioFileReader yields interleaved 32-bit float samples, left then right,
                // whatever the source encoding.
                using (var reader = new AudioFileReader(inputFile))
                {
                    sampleRate = reader.WaveFormat.SampleRate;
                    int channels = reader.WaveFormat.Channels;

                    // Thrown inside the try block, so a mono or multichannel file ends as a failed
                    // SeparationResult rather than an exception.
                    if (channels != 2)
                        throw new NotSupportedException("Solo file stereo (2 canali) supportati.");

                    var samples = new List<float>();
                    // One second of interleaved samples per read; at 44100 Hz stereo that is 88200
                    // floats. The List grows until the whole file is in memory.
                    float[] buffer = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];
                    int samplesRead;
                    while ((samplesRead = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int i = 0; i < samplesRead; i++)
                            samples.Add(buffer[i]);
                    }
                    audioSamples = samples.ToArray();
                }

                // Interleaved length divided by 2 gives frames, and by the sample rate gives
                // seconds; 882000 floats at 44100 Hz log as 10.0 sec.
                LogAndNotify($"Audio caricato: {audioSamples.Length / 2 / (float)sampleRate:F1} sec");
                LogAndNotify($"Opzioni: Denoise={options.EnableDenoise}, TTA={options.EnableTTA}, " +
                             $"Overlap={options.Overlap:F2}, Shifts={options.Shifts}, " +
                             $"Mp3={options.Mp3BitrateKbps} kbps, VocalLevel={options.VocalLevel:F2}, " +
                             $"IsFreeVersion={options.IsFreeVersion}");
                OnProgressPercent?.Invoke(this, 20);

                OnProgress?.Invoke(this, "Separazione AI in corso...");

                // Processa a chunk (core AI con supporto TTA/overlap)
                float[] instrumentalSamples = await ProcessAudioChunks(audioSamples, sampleRate, options);

                // Vocals = mix - instrumental (serve per VocalLevel e per stem vocals)
                float[] vocalsSamples = null;
                // ProcessAudioChunks returns an array of the same length as audioSamples, so the
                // index loop stays in range. Vocals are taken before any post-processing, so the
                // stem never carries denoise or watermark.
                if (options.VocalLevel > 0.0f || generateVocals)
                {
                    vocalsSamples = new float[audioSamples.Length];
                    for (int i = 0; i < audioSamples.Length; i++)
                        vocalsSamples[i] = audioSamples[i] - instrumentalSamples[i];

                    LogDebug("Stem vocals calcolata da (mix - instrumental).");
                }

                // Applica VocalLevel (se richiesto e abbiamo vocals)
                if (options.VocalLevel > 0.0f && vocalsSamples != null)
                {
                    // Runs before denoise and watermark, so both act on the mixed karaoke track.
                    // With VocalLevel 1 the mix restores the original input, clamped to ±1.
                    ApplyVocalLevelMix(instrumentalSamples, vocalsSamples, options.VocalLevel);
                }

                // Post-processing denoise "PRO"
                PostProcessInstrumental(instrumentalSamples, sampleRate, options);

                // Watermark solo per versione Free
                if (options.IsFreeVersion)
                {
                    // ApplyWatermark repeats the IsFreeVersion check and also returns early with
                    // no path, a missing file, an empty file or audio shorter than 30 seconds.
                    ApplyWatermark(instrumentalSamples, sampleRate, options);
                }

                OnProgressPercent?.Invoke(this, 80);
                OnProgress?.Invoke(this, "Salvataggio file...");

                // Determina estensione e salva
                string ext = (outputFormat != null && outputFormat.ToLower() == "wav") ? ".wav" : ".mp3";

                string baseName = Path.GetFileNameWithoutExtension(inputFile);
                string instrumentalPath = Path.Combine(outputDir, baseName + "_vocalremoved" + ext);

                // SaveAsMp3 applies the same 192 fallback, so a zero or negative bitrate never
                // reaches the encoder.
                int bitrate = options.Mp3BitrateKbps > 0 ? options.Mp3BitrateKbps : 192;

                if (ext == ".wav")
                {
                    SaveWavFile(instrumentalSamples, sampleRate, 2, instrumentalPath, options.Output32BitFloat);
                }
                else
                {
                    // SaveAsMp3 salva DIRETTAMENTE nel path che gli passiamo
                    SaveAsMp3(instrumentalSamples, sampleRate, 2, instrumentalPath, bitrate);
                }

                string vocalsPath = null;
                // vocalsSamples is always set when generateVocals is true, so this null check only
                // matters if that block changes.
                if (generateVocals && vocalsSamples != null)
                {
                    vocalsPath = Path.Combine(outputDir, baseName + "_vocals" + ext);
                    if (ext == ".wav")
                        SaveWavFile(vocalsSamples, sampleRate, 2, vocalsPath, options.Output32BitFloat);
                    else
                        SaveAsMp3(vocalsSamples, sampleRate, 2, vocalsPath, bitrate);
                }

                OnProgressPercent?.Invoke(this, 100);
                OnProgress?.Invoke(this, "Completato!");

                return new SeparationResult
                {
                    Success = true,
                    InstrumentalFile = instrumentalPath,
                    VocalsFile = vocalsPath
                };
            }
            catch (Exception ex)
            {
                OnProgress?.Invoke(this, "Errore: " + ex.Message);
                LogDebug($"ERROR: {ex}");
                return new SeparationResult { Success = false, Error = ex.Message };
            }
        }

        // Mix del vocal strumentale nella karaoke: instrumental + (vocals * vocalLevel)
        private void ApplyVocalLevelMix(float[] instrumental, float[] vocals, float vocalLevel)
        {
            if (instrumental == null || vocals == null)
                return;

            if (vocalLevel <= 0.0f)
                return;

            int count = Math.Min(instrumental.Length, vocals.Length);
            for (int i = 0; i < count; i++)
            {
                float mixed = instrumental[i] + vocals[i] * vocalLevel;
                if (mixed > 1.0f) mixed = 1.0f;
                if (mixed < -1.0f) mixed = -1.0f;
                instrumental[i] = mixed;
            }

            LogDebug($"ApplyVocalLevelMix: VocalLevel={vocalLevel:0.00}");
        }

        /// <summary>
        /// Mixes a user-chosen audio file into the instrumental once, from the 30-second mark.
        /// Every error is caught and logged, so separation still succeeds, and the track may be
        /// left partly mixed if the failure happens during the loop.
        /// </summary>
        private void ApplyWatermark(float[] instrumentalSamples, int sampleRate, SeparationOptions options)
        {
            try
            {
                // Versione free: l'utente SCEGLIE IL FILE
                // - se non è stato specificato (WatermarkPath nullo/vuoto) -> nessun watermark
                // - se il file non esiste -> nessun watermark
                // - se è Pro (IsFreeVersion = false) -> nessun watermark

                if (!options.IsFreeVersion)
                {
                    LogDebug("ApplyWatermark: versione PRO, nessun watermark.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(options.WatermarkPath))
                {
                    LogDebug("ApplyWatermark: WatermarkPath non impostato.");
                    return;
                }

                if (!File.Exists(options.WatermarkPath))
                {
                    LogDebug("ApplyWatermark: file watermark non trovato: " + options.WatermarkPath);
                    return;
                }

                OnProgress?.Invoke(this, "Applying demo watermark (free version)...");
                LogDebug("ApplyWatermark: uso file " + options.WatermarkPath);

                // 1) Leggi watermark dall'audio scelto dall'utente (in float)
                float[] wm;
                int wmRate, wmChannels;
                using (var reader = new AudioFileReader(options.WatermarkPath))
                {
                    wmRate = reader.WaveFormat.SampleRate;
                    wmChannels = reader.WaveFormat.Channels;

                    var samples = new List<float>();
                    // One second of interleaved samples per read, as in SeparateAsync. The whole
                    // watermark file is held in memory.
                    float[] buffer = new float[reader.WaveFormat.SampleRate * wmChannels];
                    int samplesRead;
                    while ((samplesRead = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int i = 0; i < samplesRead; i++)
                            samples.Add(buffer[i]);
                    }
                    wm = samples.ToArray();
                }

                if (wm.Length == 0)
                {
                    LogDebug("ApplyWatermark: file watermark vuoto.");
                    return;
                }

                // 2) Mono -> Stereo se necessario
                float[] wmStereo;
                // Stereo is used as is, mono is duplicated into both channels, and any other
                // channel count skips the watermark.
                if (wmChannels == 2)
                {
                    wmStereo = wm;
                }
                else if (wmChannels == 1)
                {
                    int wmFrames = wm.Length;
                    wmStereo = new float[wmFrames * 2];
                    for (int i = 0; i < wmFrames; i++)
                    {
                        float v = wm[i];
                        wmStereo[i * 2] = v;
                        wmStereo[i * 2 + 1] = v;
                    }
                    wmChannels = 2;
                }
                else
                {
                    LogDebug($"ApplyWatermark: canali watermark non supportati ({wmChannels}).");
                    return;
                }

                // 3) Resample approssimato se sample rate diverso
                float[] wmResampled;
                if (wmRate == sampleRate)
                {
                    wmResampled = wmStereo;
                }
                else
                {
                    LogDebug($"ApplyWatermark: resampling watermark da {wmRate} a {sampleRate} Hz (approssimato).");
                    // Resampling takes the nearest earlier source frame, with no interpolation.
                    // Example: 96000 frames at 48000 Hz last 2 s, giving 88200 frames at 44100 Hz.
                    // Output frame i reads source frame floor(i * 48000 / 44100).
                    int wmFrames = wmStereo.Length / 2;
                    double duration = wmFrames / (double)wmRate;
                    int outFrames = (int)(duration * sampleRate);
                    wmResampled = new float[outFrames * 2];

                    for (int i = 0; i < outFrames; i++)
                    {
                        double tOut = i / (double)sampleRate;
                        double srcIndexDouble = tOut * wmRate;
                        int baseIdx = (int)srcIndexDouble;
                        if (baseIdx >= wmFrames - 1)
                            baseIdx = wmFrames - 1;

                        int srcSample = baseIdx * 2;
                        wmResampled[i * 2] = wmStereo[srcSample];
                        wmResampled[i * 2 + 1] = wmStereo[srcSample + 1];
                    }
                }

                // 4) Mixa watermark dalla posizione 30s
                int startSample = sampleRate * 30 * 2; // inizio dopo 30 s (indice sample)
                if (startSample >= instrumentalSamples.Length)
                {
                    LogDebug("ApplyWatermark: il file è più corto di 30 secondi, watermark non applicato.");
                    return;
                }

                // The watermark plays once and is cut at the end of the track; it does not loop.
                int maxWmSamples = Math.Min(wmResampled.Length, instrumentalSamples.Length - startSample);
                float wmGain = 0.95f;   // watermark più presente
                float instGain = 0.85f; // strumentale leggermente attenuata

                for (int i = 0; i < maxWmSamples; i++)
                {
                    int idx = startSample + i;
                    float orig = instrumentalSamples[idx];
                    float w = wmResampled[i];
                    // Example: instrumental 0.5 and watermark 0.5 give 0.425 + 0.475 = 0.9, then
                    // clamped to [-1, 1].
                    float mixed = orig * instGain + w * wmGain;

                    if (mixed > 1.0f) mixed = 1.0f;
                    if (mixed < -1.0f) mixed = -1.0f;

                    instrumentalSamples[idx] = mixed;
                }

                LogDebug($"ApplyWatermark: watermark applicato da 30s, durata mixata ~{maxWmSamples / (2.0 * sampleRate):F1} sec");
            }
            catch (Exception ex)
            {
                LogDebug("ApplyWatermark ERROR: " + ex.Message);
                OnProgress?.Invoke(this, "Watermark error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on the thread pool. It splits channels, cuts overlapping chunks of chunkSizeSamples
        /// frames, separates each in the STFT domain, and overlap-adds the inverse with fade
        /// weights. It then normalises by the summed weights and returns interleaved output of the
        /// input's length.
        /// </summary>
        private async Task<float[]> ProcessAudioChunks(float[] stereoSamples, int sampleRate, SeparationOptions options)
        {
            return await Task.Run(() =>
            {
                // An odd trailing value in the interleaved input is ignored here and stays 0 in
                // the returned array.
                int totalFrames = stereoSamples.Length / 2; // stereo frames

                // Split channels
                float[] leftChannel = new float[totalFrames];
                float[] rightChannel = new float[totalFrames];

                for (int i = 0; i < totalFrames; i++)
                {
                    leftChannel[i] = stereoSamples[i * 2];
                    rightChannel[i] = stereoSamples[i * 2 + 1];
                }

                // Overlap in frames
                int overlapLen;
                if (options.Overlap <= 0.0f)
                {
                    overlapLen = 0;
                }
                else
                {
                    // With the 4D model defaults (chunk 132608, hop 512) and Overlap 0.25 this is
                    // 33152, giving a step of 99456. Any positive Overlap is raised
                    // to at least four hops (2048).
                    overlapLen = (int)(chunkSizeSamples * options.Overlap);
                    int minOverlap = hopLength * 4;
                    if (overlapLen < minOverlap) overlapLen = minOverlap;
                }

                // An Overlap of 1 or more makes overlapLen reach or exceed the chunk size; the
                // step then falls back to the full chunk, with no overlap.
                int stepLen = overlapLen > 0 ? chunkSizeSamples - overlapLen : chunkSizeSamples;
                if (stepLen <= 0) stepLen = chunkSizeSamples;

                // Ceiling division, so the last chunk covers the tail. A 300000-frame track with
                // step 99456 gives 4 chunks.
                int numChunks = (totalFrames + stepLen - 1) / stepLen;

                LogDebug($"ProcessAudioChunks: chunks={numChunks}, chunkSize={chunkSizeSamples}, overlapSamples={overlapLen}, step={stepLen}");

                float[] outputMono = new float[totalFrames];
                float[] accumWeight = new float[totalFrames];

                for (int chunkIdx = 0; chunkIdx < numChunks; chunkIdx++)
                {
                    int startSample = chunkIdx * stepLen;
                    // The last chunk may be shorter than chunkSizeSamples, which is why
                    // actualChunkSize is tracked separately.
                    int endSample = Math.Min(startSample + chunkSizeSamples, totalFrames);
                    int actualChunkSize = endSample - startSample;
                    if (actualChunkSize <= 0) break;

                    // actualChunkSize never exceeds chunkSizeSamples, so this always equals
                    // chunkSizeSamples. A short tail is zero-padded to give the model the same
                    // frame count each time.
                    int paddedSize = Math.Max(actualChunkSize, chunkSizeSamples);
                    float[] chunkLeft = new float[paddedSize];
                    float[] chunkRight = new float[paddedSize];

                    Array.Copy(leftChannel, startSample, chunkLeft, 0, actualChunkSize);
                    Array.Copy(rightChannel, startSample, chunkRight, 0, actualChunkSize);

                    int numFrames = StftUtils.EstimateNumFrames(paddedSize, nFft, hopLength);
                    Complex[,] stftL = StftUtils.ComputeStft(chunkLeft, nFft, hopLength, numFrames);
                    Complex[,] stftR = StftUtils.ComputeStft(chunkRight, nFft, hopLength, numFrames);

                    LogDebug($"Chunk {chunkIdx + 1}/{numChunks}: samples={actualChunkSize}, frames={numFrames}");

                    Complex[,] outputStft;
                    if (options.EnableTTA && options.Shifts > 1)
                    {
                        outputStft = ProcessChunkWithTTA(stftL, stftR, options);
                    }
                    else
                    {
                        outputStft = ProcessChunkSTFT(stftL, stftR);
                    }

                    // The inverse covers the padded length, but only the first actualChunkSize
                    // samples are accumulated below.
                    float[] outputSamples = StftUtils.InverseStft(outputStft, nFft, hopLength, paddedSize);

                    // The window ramps both ends of every chunk, including the track's first and
                    // last. Dividing by accumWeight later restores the level. Sample 0 gets weight
                    // 0 and stays 0.
                    float[] window = CreateFadeWindow(actualChunkSize, overlapLen);

                    for (int i = 0; i < actualChunkSize; i++)
                    {
                        int globalIdx = startSample + i;
                        if (globalIdx >= totalFrames) break;
                        float w = window[i];
                        outputMono[globalIdx] += outputSamples[i] * w;
                        accumWeight[globalIdx] += w;
                    }

                    // Maps chunk progress onto 30–80%; with 4 chunks the reports are 42.5, 55,
                    // 67.5 and 80.
                    float progress = 30 + ((chunkIdx + 1) / (float)numChunks) * 50f;
                    OnProgressPercent?.Invoke(this, progress);
                }

                for (int i = 0; i < totalFrames; i++)
                {
                    // Samples whose total weight is near zero are left as summed, which avoids
                    // dividing by zero.
                    if (accumWeight[i] > 1e-6f)
                    {
                        outputMono[i] /= accumWeight[i];
                    }

                    outputMono[i] = Math.Max(-1f, Math.Min(1f, outputMono[i]));
                }

                // Both output channels receive the same mono signal, taken from the model output
                // that ExtractSTFTFromTensor reads.
                float[] finalOutput = new float[stereoSamples.Length];
                for (int i = 0; i < totalFrames; i++)
                {
                    finalOutput[i * 2] = outputMono[i];
                    finalOutput[i * 2 + 1] = outputMono[i];
                }

                return finalOutput;
            });
        }

        /// <summary>
        /// Builds a raised-cosine fade-in and fade-out of fadeSize samples, capped at half the
        /// size, with 1.0 between. Example: size 8, fade 4 gives 0, 0.146, 0.5, 0.854, 1, 0.854,
        /// 0.5, 0.146. A fadeSize of 0 or less gives all ones.
        /// </summary>
        private float[] CreateFadeWindow(int size, int fadeSize)
        {
            float[] window = new float[size];

            if (fadeSize <= 0)
            {
                for (int i = 0; i < size; i++) window[i] = 1.0f;
                return window;
            }

            if (fadeSize > size / 2) fadeSize = size / 2;

            for (int i = 0; i < size; i++)
            {
                if (i < fadeSize)
                {
                    float t = (float)i / fadeSize;
                    window[i] = 0.5f * (1 - (float)Math.Cos(Math.PI * t));
                }
                else if (i > size - fadeSize)
                {
                    float t = (float)(size - i) / fadeSize;
                    window[i] = 0.5f * (1 - (float)Math.Cos(Math.PI * t));
                }
                else
                {
                    window[i] = 1.0f;
                }
            }

            return window;
        }

        /// <summary>
        /// Feeds the tensor to the model's first input and reads its first output. The result is
        /// copied into a Complex array before the output collection is disposed.
        /// </summary>
        private Complex[,] ProcessChunkSTFT(Complex[,] stftL, Complex[,] stftR)
        {
            DenseTensor<float> inputTensor = PrepareTensorFromSTFT(stftL, stftR);

            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(session.InputNames[0], inputTensor)
            };

            using (var results = session.Run(inputs))
            {
                Tensor<float> outputTensor = results.First().AsTensor<float>();
                return ExtractSTFTFromTensor(outputTensor);
            }
        }

        /// <summary>
        /// Averages model outputs over time-shifted copies of the spectrogram. Each copy is shifted
        /// forward, separated, shifted back, and added with weight 1/Shifts. Frames pushed past the
        /// end are lost and come back as zeros, so the trailing frames of shifted passes contribute
        /// nothing.
        /// </summary>
        private Complex[,] ProcessChunkWithTTA(Complex[,] stftL, Complex[,] stftR, SeparationOptions options)
        {
            int numFrames = stftL.GetLength(0);
            int numFreqBins = stftL.GetLength(1);

            Complex[,] outputSum = new Complex[numFrames, numFreqBins];

            for (int shift = 0; shift < options.Shifts; shift++)
            {
                // The offset step is numFrames/(Shifts*2). With 256 frames and 2 shifts it is 64,
                // so the offsets are 0 and 64. If Shifts*2 exceeds the frame count, every offset
                // is 0.
                int timeShift = shift * (numFrames / (options.Shifts * 2));

                Complex[,] shiftedL = ShiftSTFT(stftL, timeShift);
                Complex[,] shiftedR = ShiftSTFT(stftR, timeShift);

                Complex[,] output = ProcessChunkSTFT(shiftedL, shiftedR);
                output = ShiftSTFT(output, -timeShift);

                for (int f = 0; f < numFrames; f++)
                {
                    for (int k = 0; k < numFreqBins; k++)
                    {
                        // Dividing each pass by Shifts as it is added yields the mean without a
                        // second loop.
                        outputSum[f, k] += output[f, k] / options.Shifts;
                    }
                }

                LogDebug($"TTA: shift {shift+1}/{options.Shifts} completato");
            }

            return outputSum;
        }

        /// <summary>
        /// Moves the first array index by shiftFrames, either direction, and fills vacated cells
        /// with zero. Content shifted past the edge is lost, so shifting back does not restore it.
        /// A zero shift returns the same array, not a copy.
        /// </summary>
        private Complex[,] ShiftSTFT(Complex[,] stft, int shiftFrames)
        {
            if (shiftFrames == 0) return stft;

            int numFrames = stft.GetLength(0);
            int numFreqBins = stft.GetLength(1);

            Complex[,] shifted = new Complex[numFrames, numFreqBins];
            for (int f = 0; f < numFrames; f++)
            {
                for (int k = 0; k < numFreqBins; k++)
                {
                    // A positive shift moves content later: with shift 64 on 256 frames, frame 64
                    // receives frame 0 and frames 0 to 63 become zero.
                    int srcF = f - shiftFrames;
                    if (srcF >= 0 && srcF < numFrames)
                        shifted[f, k] = stft[srcF, k];
                    else
                        shifted[f, k] = Complex.Zero;
                }
            }
            return shifted;
        }

        // Prepara tensor [1, 4, bin, frame] partendo dagli STFT [frame, bin]
        private DenseTensor<float> PrepareTensorFromSTFT(Complex[,] stftL, Complex[,] stftR)
        {
            int frames = stftL.GetLength(0);
            int freqBins = stftL.GetLength(1);

            var tensor = new DenseTensor<float>(new[] { 1, 4, freqBins, frames });

            for (int t = 0; t < frames; t++)
            {
                for (int f = 0; f < freqBins; f++)
                {
                    // CHANNEL ORDER: [L_Re, L_Im, R_Re, R_Im]
                    tensor[0, 0, f, t] = (float)stftL[t, f].Real;
                    tensor[0, 1, f, t] = (float)stftL[t, f].Imaginary;
                    tensor[0, 2, f, t] = (float)stftR[t, f].Real;
                    tensor[0, 3, f, t] = (float)stftR[t, f].Imaginary;
                }
            }

            return tensor;
        }

        /// <summary>
        /// Reads only channels 0 and 1 of the output as real and imaginary parts, and assumes batch
        /// index 0. Channels 2 and 3, if present, are not read.
        /// </summary>
        private Complex[,] ExtractSTFTFromTensor(Tensor<float> tensor)
        {
            var dims = tensor.Dimensions.ToArray();
            int frames = dims[3];
            int freqBins = dims[2];

            Complex[,] stft = new Complex[frames, freqBins];

            for (int t = 0; t < frames; t++)
            {
                for (int f = 0; f < freqBins; f++)
                {
                    float real = tensor[0, 0, f, t];
                    float imag = tensor[0, 1, f, t];
                    stft[t, f] = new Complex(real, imag);
                }
            }

            return stft;
        }

        /// <summary>
        /// Applies an 18 kHz low-pass and then transient smoothing to the interleaved stereo
        /// instrumental in place, only when EnableDenoise is set.
        /// </summary>
        private void PostProcessInstrumental(float[] instrumentalSamples, int sampleRate, SeparationOptions options)
        {
            if (!options.EnableDenoise)
            {
                LogDebug("Denoise disabilitato.");
                return;
            }

            LogDebug("Applicazione denoise...");
            ApplySimpleLowPass(instrumentalSamples, channels: 2, sampleRate: sampleRate, cutoffHz: 18000f);
            SmoothTransitions(instrumentalSamples, sampleRate);
            LogDebug("Denoise completato.");
        }

        /// <summary>
        /// Scans stereo frames for sharp jumps and, around each one, lowers the level by up to 20%
        /// with a Hann-shaped dip. Example: left values 0.0, 0.2, 0.0 sum to a jump of 0.4 and
        /// trigger. Changes are made in place, so nearby triggers can attenuate the same samples
        /// again.
        /// </summary>
        private void SmoothTransitions(float[] data, int sampleRate)
        {
            int fadeSamples = 512;
            float[] fade = new float[fadeSamples];
            for (int i = 0; i < fadeSamples; i++)
            {
                fade[i] = 0.5f * (1 - (float)Math.Cos(2 * Math.PI * i / (fadeSamples - 1)));
            }

            // Starting at 512 keeps i even, on the left channel, and stopping 512 before the end
            // keeps i + 3 in range.
            for (int i = fadeSamples; i < data.Length - fadeSamples; i += 2)
            {
                float prev = data[i - 2];
                float curr = data[i];
                float next = data[i + 2];

                float prevR = data[i - 1];
                float currR = data[i + 1];
                float nextR = data[i + 3];

                float diffL = Math.Abs(curr - prev) + Math.Abs(next - curr);
                float diffR = Math.Abs(currR - prevR) + Math.Abs(nextR - currR);

                if (diffL > 0.3f || diffR > 0.3f)
                {
                    // The span is 256 interleaved values each side, or 128 frames. fadeIdx runs
                    // over even values 0 to 510, so the deepest cut, about 0.8, falls near the
                    // triggering sample.
                    int start = Math.Max(0, i - 256);
                    int end = Math.Min(data.Length - 2, i + 256);

                    for (int j = start; j < end; j += 2)
                    {
                        int fadeIdx = j - start;
                        if (fadeIdx < fadeSamples)
                        {
                            float fadeFactor = fade[fadeIdx];
                            data[j] *= (1 - fadeFactor * 0.2f);
                            data[j + 1] *= (1 - fadeFactor * 0.2f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One-pole RC low-pass applied per channel in place. At 44100 Hz with an 18000 Hz cutoff,
        /// alpha is about 0.72. Skipped when the cutoff is at or above Nyquist: at 32000 Hz,
        /// Nyquist is 16000, so nothing is filtered.
        /// </summary>
        private void ApplySimpleLowPass(float[] data, int channels, int sampleRate, float cutoffHz)
        {
            if (cutoffHz <= 0f || cutoffHz >= sampleRate / 2f)
                return;

            float dt = 1.0f / sampleRate;
            float rc = 1.0f / (2.0f * (float)Math.PI * cutoffHz);
            float alpha = dt / (rc + dt);

            float prevL = 0.0f;
            float prevR = 0.0f;

            bool initialized = false;
            int totalFrames = data.Length / channels;

            for (int f = 0; f < totalFrames; f++)
            {
                int baseIdx = f * channels;

                float xL = data[baseIdx];
                float xR = channels > 1 ? data[baseIdx + 1] : 0f;

                // The first frame passes through unchanged and seeds the filter state, which
                // avoids a ramp up from zero.
                if (!initialized)
                {
                    prevL = xL;
                    prevR = xR;
                    initialized = true;
                }
                else
                {
                    prevL = prevL + alpha * (xL - prevL);
                    if (channels > 1)
                        prevR = prevR + alpha * (xR - prevR);
                }

                data[baseIdx] = prevL;
                if (channels > 1)
                    data[baseIdx + 1] = prevR;
            }
        }

        /// <summary>
        /// Writes 32-bit float WAV, or 16-bit PCM scaled by 32767, truncated toward zero and stored
        /// low byte first. Example: 0.5 becomes 16383.
        /// </summary>
        private void SaveWavFile(float[] samples, int sampleRate, int channels, string outputPath, bool use32BitFloat = true)
        {
            if (use32BitFloat)
            {
                var waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
                using (var writer = new WaveFileWriter(outputPath, waveFormat))
                {
                    writer.WriteSamples(samples, 0, samples.Length);
                }
            }
            else
            {
                var waveFormat = new WaveFormat(sampleRate, 16, channels);
                using (var writer = new WaveFileWriter(outputPath, waveFormat))
                {
                    byte[] byteBuffer = new byte[samples.Length * 2];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        float clamped = Math.Max(-1.0f, Math.Min(1.0f, samples[i]));
                        short shortSample = (short)(clamped * 32767f);
                        byteBuffer[i * 2] = (byte)(shortSample & 0xFF);
                        byteBuffer[i * 2 + 1] = (byte)((shortSample >> 8) & 0xFF);
                    }
                    writer.Write(byteBuffer, 0, byteBuffer.Length);
                }
            }
            LogDebug("WAV salvato: " + outputPath);
        }

        /// <summary>
        /// Converts to 16-bit PCM as in SaveWavFile and encodes the whole buffer with LAME at the
        /// given bitrate. Errors are logged and rethrown, so SeparateAsync reports failure.
        /// </summary>
        private void SaveAsMp3(float[] samples, int sampleRate, int channels, string outputPath, int bitrateKbps)
        {
            try
            {
                if (bitrateKbps <= 0)
                    bitrateKbps = 192;

                var waveFormat = new WaveFormat(sampleRate, 16, channels);

                // Convert float samples to PCM16 bytes
                byte[] byteBuffer = new byte[samples.Length * 2];
                for (int i = 0; i < samples.Length; i++)
                {
                    float clamped = Math.Max(-1.0f, Math.Min(1.0f, samples[i]));
                    short shortSample = (short)(clamped * 32767f);
                    byteBuffer[i * 2] = (byte)(shortSample & 0xFF);
                    byteBuffer[i * 2 + 1] = (byte)((shortSample >> 8) & 0xFF);
                }

                // Salva DIRETTAMENTE nel path che ci passano (niente .wav/.tmp qui)
                using (var fsOut = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                using (var mp3Writer = new LameMP3FileWriter(fsOut, waveFormat, bitrateKbps))
                {
                    mp3Writer.Write(byteBuffer, 0, byteBuffer.Length);
                }

                LogDebug($"MP3 salvato con successo: {outputPath} (bitrate={bitrateKbps} kbps)");
            }
            catch (Exception ex)
            {
                LogDebug("Errore salvataggio MP3: " + ex.Message);
                OnProgress?.Invoke(this, "Errore salvataggio MP3: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds a text listing of each input and output name and shape; dynamic dimensions appear
        /// as ONNX Runtime reports them.
        /// </summary>
        public string GetModelInfo()
        {
            if (session == null)
                return "Nessun modello caricato";

            string info = "Modello: " + Path.GetFileName(modelPath) + "\n\n";

            info += "INPUT:\n";
            foreach (var input in session.InputMetadata)
            {
                info += $"  Nome: {input.Key}\n";
                info += $"  Shape: [{string.Join(", ", input.Value.Dimensions)}]\n\n";
            }

            info += "OUTPUT:\n";
            foreach (var output in session.OutputMetadata)
            {
                info += $"  Nome: {output.Key}\n";
                info += $"  Shape: [{string.Join(", ", output.Value.Dimensions)}]\n";
            }

            return info;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls do nothing. Only the explicit path, disposing true, releases the session
        /// and log writer; the finalizer path only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    session?.Dispose();
                    logWriter?.Dispose();
                }
                disposed = true;
            }
        }

        ~ONNXVocalRemover()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// Success with file paths on completion. VocalsFile stays null when no vocal stem was
    /// requested. Error is set only on failure.
    /// </summary>
    public class SeparationResult
    {
        public bool Success { get; set; }
        public string InstrumentalFile { get; set; }
        public string VocalsFile { get; set; }
        public string Error { get; set; }
    }
}
