// Plain stand-in for the irrKlang sound library, built as irrKlang.NET4 so that the program's
// sound code runs where the library and a sound device cannot be had. It holds only the members
// the program calls. In place of a sound device it reads the WAV data it is given, applies the
// volume and writes what would be heard (sound name, volume, length, peak level, time) as one line
// to irrklang-played.log in the folder this assembly is loaded from (the program's data folder).
using System;
using System.IO;
using System.Text;

namespace irrKlang
{
    /// <summary>
    /// A sound read into memory: 16-bit or 8-bit PCM WAV.
    /// </summary>
    public class ISoundSource
    {
        internal readonly string Name;
        internal readonly int SampleRate;
        internal readonly int Channels;
        internal readonly int BitsPerSample;
        internal readonly byte[] Samples;

        internal ISoundSource(string name, int sampleRate, int channels, int bitsPerSample, byte[] samples)
        {
            Name = name;
            SampleRate = sampleRate;
            Channels = channels;
            BitsPerSample = bitsPerSample;
            Samples = samples;
        }

        internal int LengthMs
        {
            get { return (int)(Samples.Length * 1000L / Math.Max(1, SampleRate * Channels * (BitsPerSample / 8))); }
        }

        /// <summary>
        /// The loudest sample, 0..1 of full scale.
        /// </summary>
        internal double Peak
        {
            get
            {
                int peak = 0;
                if (BitsPerSample == 16)
                {
                    for (int i = 0; i + 1 < Samples.Length; i += 2)
                        peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(Samples, i)));
                    return peak / 32768d;
                }
                foreach (byte sample in Samples)
                    peak = Math.Max(peak, Math.Abs(sample - 128));
                return peak / 128d;
            }
        }
    }

    /// <summary>
    /// One playback of a sound. A sound started paused is heard when Paused is set to false.
    /// </summary>
    public class ISound
    {
        private readonly ISoundEngine engine;
        private readonly ISoundSource source;
        private bool paused;
        private bool heard;

        internal ISound(ISoundEngine engine, ISoundSource source, bool paused)
        {
            this.engine = engine;
            this.source = source;
            this.paused = paused;
            if (!paused)
                Hear();
        }

        /// <summary>
        /// 0 (silent) .. 1 (full).
        /// </summary>
        public float Volume { get; set; } = 1f;

        public bool Paused
        {
            get { return paused; }
            set
            {
                paused = value;
                if (!paused)
                    Hear();
            }
        }

        private void Hear()
        {
            if (heard)
                return;
            heard = true;
            engine.Write(source, Math.Max(0f, Math.Min(1f, Volume)));
        }
    }

    public class ISoundEngine
    {
        private static readonly object fileLock = new object();

        private readonly string logPath = Path.Combine(
            Path.GetDirectoryName(typeof(ISoundEngine).Assembly.Location) ?? ".", "irrklang-played.log");

        /// <summary>
        /// Reads a WAV file held in memory; null when the data is no PCM WAV.
        /// </summary>
        public ISoundSource AddSoundSourceFromMemory(byte[] data, string name)
        {
            if (data == null || data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                return null;

            int sampleRate = 0, channels = 0, bits = 0;
            for (int offset = 12; offset + 8 <= data.Length;)
            {
                string chunk = Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4);
                int body = offset + 8;
                if (size < 0 || body + size > data.Length)
                    return null;
                if (chunk == "fmt " && size >= 16)
                {
                    if (BitConverter.ToInt16(data, body) != 1)
                        return null;
                    channels = BitConverter.ToInt16(data, body + 2);
                    sampleRate = BitConverter.ToInt32(data, body + 4);
                    bits = BitConverter.ToInt16(data, body + 14);
                }
                else if (chunk == "data" && sampleRate > 0 && (bits == 8 || bits == 16))
                {
                    var samples = new byte[size];
                    Array.Copy(data, body, samples, 0, size);
                    return new ISoundSource(name, sampleRate, channels, bits, samples);
                }
                offset = body + size + (size & 1);
            }
            return null;
        }

        public ISound Play2D(ISoundSource source, bool playLooped, bool startPaused, bool enableSoundEffects)
        {
            return source == null ? null : new ISound(this, source, startPaused);
        }

        internal void Write(ISoundSource source, float volume)
        {
            string line = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ss.fff} sound={1} volume={2:0.00} length={3}ms peak={4:0.000}",
                DateTime.Now, source.Name, volume, source.LengthMs, source.Peak * volume);
            lock (fileLock)
            {
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
        }
    }
}
