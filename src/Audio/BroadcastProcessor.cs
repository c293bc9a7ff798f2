using NAudio.Wave;
using System;

namespace BroadcasterPro.Audio
{
    /// <summary>
    /// Studio-processing chain applied between a source and the output.
    ///
    /// - EQ: a 3-band crossover split (low / mid / high, each with its own
    ///   gain), followed by two peaking stages for sub-bass and air.
    ///
    /// - Optional rumble high-pass, noise gate and compressor with makeup gain,
    ///   then an output limiter.
    ///
    /// Cost is a handful of multiply-adds per sample.
    /// </summary>
    public sealed class BroadcastProcessor : ISampleProvider
    {
        /// <summary>
        /// Every coefficient assumes 44.1 kHz, whatever the source's WaveFormat reports.
        /// </summary>
        private const float SampleRate = 44100f;
        private readonly ISampleProvider _source;
        /// <summary>
        /// Filter state is kept per channel, two channels only: buffers must be interleaved stereo
        /// with left at offset.
        /// </summary>
        private readonly float[] _low = new float[2], _mid = new float[2];
        private readonly float[] _envelope = new float[2], _compressGain = { 1f, 1f }, _gateGain = { 1f, 1f };
        private readonly float[] _hpInput = new float[2], _hpOutput = new float[2];
        private readonly PeakFilter _subFilter = new(70f, 0.8f, SampleRate), _airFilter = new(11000f, 0.8f, SampleRate);
        private float _lowCrossoverHz = 180f, _highCrossoverHz = 3200f;
        private float _lowAlpha = Alpha(180f), _midAlpha = Alpha(3200f);
        private float _highPassHz = 80f, _highPassAlpha = MathF.Exp(-MathF.Tau * 80f / SampleRate);

        public float LowGain { get; set; } = 1f;
        public float MidGain { get; set; } = 1f;
        public float HighGain { get; set; } = 1f;
        /// <summary>Extra peaking boost/cut around 70 Hz: weight/depth without
        /// boosting the whole bass band.</summary>
        public float SubGainDb
        {
            get => _subFilter.GainDb;
            set => _subFilter.GainDb = Math.Clamp(value, -12f, 12f);
        }

        /// <summary>Extra peaking boost/cut around 11 kHz: openness/sheen.</summary>
        public float AirGainDb
        {
            get => _airFilter.GainDb;
            set => _airFilter.GainDb = Math.Clamp(value, -12f, 12f);
        }

        /// <summary>Low/mid crossover. The default 180 Hz keeps kick drum out of
        /// the mid band.</summary>
        public float LowCrossoverHz
        {
            get => _lowCrossoverHz;
            set
            {
                _lowCrossoverHz = Math.Clamp(value, 80f, 500f);
                _lowAlpha = Alpha(_lowCrossoverHz);
            }
        }

        /// <summary>Mid/high crossover. The default 3200 Hz keeps snare/vocal
        /// body separate from brightness and air.</summary>
        public float HighCrossoverHz
        {
            get => _highCrossoverHz;
            set
            {
                _highCrossoverHz = Math.Clamp(value, 1200f, 9000f);
                _midAlpha = Alpha(_highCrossoverHz);
            }
        }

        /// <summary>Rumble high-pass, applied before the EQ. Off by default.</summary>
        public bool HighPassEnabled { get; set; } = false;
        public float HighPassHz
        {
            get => _highPassHz;
            set
            {
                _highPassHz = Math.Clamp(value, 25f, 250f);
                _highPassAlpha = MathF.Exp(-MathF.Tau * _highPassHz / SampleRate);
            }
        }

        /// <summary>Attenuates the signal during silence. Disabled by default.</summary>
        public bool NoiseGateEnabled { get; set; } = false;
        /// <summary>Gentle signal compression. It is disabled by
        /// default so music and speech keep their natural dynamics.</summary>
        public bool CompressorEnabled { get; set; } = false;
        /// <summary>Manual makeup gain only applies when the compressor is
        /// enabled.</summary>
        public float MakeupGainDb { get; set; } = 0f;
        /// <summary>Audio below this level is attenuated while the gate is enabled.</summary>
        public float GateThresholdDb { get; set; } = -48f;

        /// <summary>Compression threshold.</summary>
        public float CompressorThresholdDb { get; set; } = -12f;

        public float CompressorRatio { get; set; } = 4f;

        /// <summary>Output protection: keeps the output clipping-safe. On by default.</summary>
        public bool LimiterEnabled { get; set; } = true;

        public BroadcastProcessor(ISampleProvider source) => _source = source;

        public WaveFormat WaveFormat => _source.WaveFormat;

        /// <summary>
        /// One-pole smoothing coefficient. At 180 Hz, 1 - e^(-2π·180/44100) ≈ 0.0253; at 3200 Hz it
        /// is about 0.366.
        /// </summary>
        private static float Alpha(float cutoff) =>
            1f - MathF.Exp(-MathF.Tau * cutoff / SampleRate);

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);

            for (int n = 0; n < read; n++)
            {
                int ch = n & 1; // interleaved stereo: alternate L/R

                float s = buffer[offset + n];

                // Optional rumble high-pass before EQ and dynamics.
                if (HighPassEnabled)
                {
                    // One-pole high-pass: y = a·(y_prev + x - x_prev). At 80 Hz, a ≈ 0.989.
                    float filtered = _highPassAlpha * (_hpOutput[ch] + s - _hpInput[ch]);
                    _hpInput[ch] = s; _hpOutput[ch] = filtered; s = filtered;
                }

                // Band split: two crossovers give low / mid / high
                _low[ch] += _lowAlpha * (s - _low[ch]);
                _mid[ch] += _midAlpha * (s - _mid[ch]);

                // The three bands add back to s exactly, so unity gains leave the signal unchanged
                // before the sub and air stages.
                float low = _low[ch];
                float mid = _mid[ch] - _low[ch];
                float high = s - _mid[ch];

                // Recombine the bands at their gains, then the sub and air stages.
                float output = low * LowGain + mid * MidGain + high * HighGain;
                output = _airFilter.Process(ch, _subFilter.Process(ch, output));

                // Level tracking for gate & compressor
                float level = Math.Abs(output);
                // One envelope per channel, measured after EQ, drives both gate and compressor. It
                // rises about 30 times faster than it falls.
                float followCoeff = level > _envelope[ch] ? 0.02f : 0.0006f; // attack / release
                _envelope[ch] += followCoeff * (level - _envelope[ch]);

                // Noise gate: close the level to near-silence when level drops
                // below threshold, so line hiss doesn't ride between phrases
                if (NoiseGateEnabled)
                {
                    // The threshold is clamped to -80…-20 dB here, since the property itself
                    // accepts any value.
                    float gateThreshold = DbToLinear(Math.Clamp(GateThresholdDb, -80f, -20f));
                    // A closed gate still passes 0.06 (about -24 dB) rather than muting
                    // completely.
                    float target = _envelope[ch] < gateThreshold ? 0.06f : 1f;
                    float coeff = target > _gateGain[ch] ? 0.025f : 0.0012f; // quick open / slow close
                    _gateGain[ch] += coeff * (target - _gateGain[ch]);
                    output *= _gateGain[ch];
                }

                // Compressor: above threshold, reduce gain by ratio
                if (CompressorEnabled)
                {
                    float threshold = DbToLinear(Math.Clamp(CompressorThresholdDb, -36f, -3f));
                    float ratio = Math.Clamp(CompressorRatio, 1f, 12f);

                    // Example: threshold -12 dB (0.251), ratio 4, envelope 1.0: gain = 0.251^0.75
                    // ≈ 0.355, about -9 dB. The signal then sits 3 dB over the threshold instead
                    // of 12.
                    float target = _envelope[ch] > threshold
                        ? MathF.Pow(threshold / _envelope[ch], 1f - 1f / ratio)
                        : 1f;

                    // Gain reduction arrives quickly and recovers slowly.
                    float coeff = target < _compressGain[ch] ? 0.02f : 0.0008f;
                    _compressGain[ch] += coeff * (target - _compressGain[ch]);

                    // Makeup gain is clamped to 0–12 dB and only applies inside this branch.
                    output *= _compressGain[ch] * DbToLinear(Math.Clamp(MakeupGainDb, 0f, 12f));
                }

                // Output limiter: hard clamp just below full scale.
                buffer[offset + n] = LimiterEnabled ? Math.Clamp(output, -0.98f, 0.98f) : output;
            }

            return read;
        }

        private static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);

        private sealed class PeakFilter
        {
            private readonly float _frequency, _q, _sampleRate;
            private float _gainDb;
            private float _b0 = 1f, _b1, _b2, _a1, _a2;
            private readonly float[] _x1 = new float[2], _x2 = new float[2], _y1 = new float[2], _y2 = new float[2];
            /// <summary>
            /// Frequency and Q are fixed at construction; only the gain can change.
            /// </summary>
            public PeakFilter(float frequency, float q, float sampleRate) { _frequency = frequency; _q = q; _sampleRate = sampleRate; }
            public float GainDb
            {
                get => _gainDb;
                set
                {
                    _gainDb = value;
                    // Near 0 dB the coefficients become pass-through, so output equals input
                    // exactly.
                    if (Math.Abs(value) < 0.001f)
                    {
                        _b0 = 1f; _b1 = _b2 = _a1 = _a2 = 0f; return;
                    }
                    // Peaking-EQ coefficients, normalised by a0. a is 10^(gain/40), so +6 dB gives
                    // a ≈ 1.995.
                    double a = Math.Pow(10, value / 40.0), w = 2 * Math.PI * _frequency / _sampleRate,
                        alpha = Math.Sin(w) / (2 * _q), a0 = 1 + alpha / a;
                    _b0 = (float)((1 + alpha * a) / a0); _b1 = (float)(-2 * Math.Cos(w) / a0);
                    _b2 = (float)((1 - alpha * a) / a0); _a1 = (float)(-2 * Math.Cos(w) / a0);
                    _a2 = (float)((1 - alpha / a) / a0);
                }
            }
            public float Process(int ch, float x)
            {
                // Direct-form biquad with separate input and output history per channel.
                float y = _b0 * x + _b1 * _x1[ch] + _b2 * _x2[ch] - _a1 * _y1[ch] - _a2 * _y2[ch];
                _x2[ch] = _x1[ch]; _x1[ch] = x; _y2[ch] = _y1[ch]; _y1[ch] = y; return y;
            }
        }

    }
}
