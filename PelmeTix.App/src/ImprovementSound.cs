using System;
using System.ComponentModel;
using System.IO;
using System.Media;
using PelmeTix.Editor;

namespace PelmeTix.App;

/// <summary>
/// Plays the "a nesting improvement was adopted" two-note tone (SoundPlayer:
/// embedded WAV, no external files; silently dead when the device is busy).
/// </summary>
internal static class ImprovementSound
{
    private static SoundPlayer? _player;

    public static void Play()
    {
        try
        {
            // The player is built once on first use from the in-memory WAV and reused afterwards.
            _player ??= new SoundPlayer(new MemoryStream(ToneWav.Ding()));
            _player.Play();
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or IOException or Win32Exception)
        {
            // Only device and IO failures are swallowed; any other exception still reaches the
            // caller.
            _player = null; // device lost/busy: drop it; the next adoption retries.
        }
    }
}
