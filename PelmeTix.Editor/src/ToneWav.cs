namespace PelmeTix.Editor;

/// <summary>
/// A sikeres számítás hangjelzése — egy tiszta, lágyan lecsengő hangjegy.
/// A <see cref="Ding"/> WAV-bájtokat ad; tiszta adatgyártás, platformfüggetlen.
/// </summary>
public static class ToneWav
{
    /// <summary>
    /// The byte rate and block align written in ToWav assume this rate with 16-bit mono samples.
    /// </summary>
    private const int SampleRate = 44100;

    /// <summary>Egy tiszta, lágyan lecsengő hangjegy (≈280 ms; alaphang és egy gyorsan lecsengő oktáv).</summary>
    public static byte[] Ding()
    {
        const double top = 1568.0;
        // 44100 × 0.280 = 12348 samples.
        int count = (int)(SampleRate * 0.280);
        var samples = new short[count];
        for (int i = 0; i < count; i++)
        {
            double t = (double)i / SampleRate;
            // The octave partial fades with a 35 ms time constant, so after roughly the first 100
            // ms only the fundamental is heard.
            double tone = Math.Sin(2 * Math.PI * top * t) * 0.8
                        + Math.Sin(2 * Math.PI * (top * 2) * t) * 0.2 * Math.Exp(-t / 0.035);     // oktáv
            // The gain ramps linearly to 1 over the first 2 ms, which avoids a click at the start,
            // and then decays with a 70 ms time constant.
            double attack = Math.Min(1.0, t / 0.002) * Math.Exp(-t / 0.07);
            // The peak is at most (0.8 + 0.2) × 0.16 of full scale, so the cast to short never
            // overflows.
            samples[i] = (short)(tone * attack * 0.16 * short.MaxValue);
        }
        return ToWav(samples);
    }

    private static byte[] ToWav(short[] samples)
    {
        // The capacity is the 44-byte header plus 2 bytes per 16-bit sample.
        using var ms = new MemoryStream(44 + samples.Length * 2);
        using var bw = new BinaryWriter(ms);
        bw.Write("RIFF"u8);
        // The RIFF chunk size is the file length minus 8: the remaining 36 header bytes plus the
        // data.
        bw.Write(36 + samples.Length * 2);
        bw.Write("WAVE"u8);
        bw.Write("fmt "u8);
        bw.Write(16);
        bw.Write((short)1);  // PCM
        bw.Write((short)1);  // mono
        bw.Write(SampleRate);
        // Byte rate = 44100 samples/s × 2 bytes for mono 16-bit = 88200.
        bw.Write(SampleRate * 2);
        bw.Write((short)2);  // blockalign
        bw.Write((short)16);
        bw.Write("data"u8);
        // BinaryWriter writes little-endian, which matches the byte order WAV requires.
        bw.Write(samples.Length * 2);
        foreach (short s in samples) bw.Write(s);
        bw.Flush();
        return ms.ToArray();
    }
}
