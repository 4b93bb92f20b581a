using System.IO;

namespace TagWatch;

/// <summary>
/// Synthesizes a short scanner-confirmation beep in-process — no WAV asset ships with the app.
/// The bytes are generated on first need, kept in memory only, and never written anywhere.
///
/// A 2600Hz square wave lasting 90ms at 30% of full scale, with a ~5ms fade in and out
/// to soften the onset/offset clicks.
/// </summary>
internal static class ScanBeep
{
    /// <summary>
    /// Lazy builds the player once, on first Play, and is thread-safe by default.
    /// </summary>
    private static readonly Lazy<System.Media.SoundPlayer> Player = new(Create);

    internal static void Play()
    {
        try
        {
            System.Media.SoundPlayer player = Player.Value;
            if (player.Stream is not null) player.Stream.Position = 0;   // rewind for replay
            player.Play();
        }
        catch { /* a failed confirmation beep never surfaces as an error */ }
    }

    private static System.Media.SoundPlayer Create()
    {
        var player = new System.Media.SoundPlayer(new MemoryStream(BuildWav(2600, 90)));
        // Load reads the whole stream up front, so the first Play does not wait on loading.
        player.Load();
        return player;
    }

    private static byte[] BuildWav(int frequencyHz, int durationMs)
    {
        const int sampleRate = 44100;
        // 44100 × 90 / 1000 = 3969 samples.
        int sampleCount = sampleRate * durationMs / 1000;
        // 220 / 44100 is about 5 ms.
        int fadeSamples = 220;   // ~5ms in/out — softens the square wave's sharp onset/offset clicks

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // 16-bit mono is 2 bytes per sample: 3969 × 2 = 7938.
        int dataSize = sampleCount * 2;
        w.Write("RIFF"u8);
        // RIFF size excludes the first 8 bytes: 36 header bytes plus the data.
        w.Write(36 + dataSize);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1);      // PCM
        w.Write((short)1);      // mono
        w.Write(sampleRate);
        // Byte rate: 44100 samples × 2 bytes.
        w.Write(sampleRate * 2);
        w.Write((short)2);      // block align
        w.Write((short)16);     // bits per sample
        w.Write("data"u8);
        w.Write(dataSize);

        // Integer division: 44100 / 5200 = 8, so the wave flips every 8 samples, about 2756 Hz.
        int halfPeriod = sampleRate / (frequencyHz * 2);
        for (int i = 0; i < sampleCount; i++)
        {
            double env = 0.30;
            if (i < fadeSamples)                        env *= (double)i / fadeSamples;
            // Mirrors the fade-in over the last 220 samples.
            if (i > sampleCount - fadeSamples)         env *= (double)(sampleCount - i) / fadeSamples;
            short sample = (short)(((i / halfPeriod % 2 == 0) ? 1 : -1) * env * short.MaxValue);
            w.Write(sample);
        }
        return ms.ToArray();
    }
}
