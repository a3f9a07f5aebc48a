/*
 * Wav decodes an uncompressed RIFF/WAVE byte array into a non-streamed AudioClip by walking its
 * chunks and scaling each sample to a float. RepoContentProvider adds a RepoContentEvent each time
 * it is asked for content while its monster exists, has a definition and is not hidden. The event
 * carries the monster's index, its NetId and its current position, and failures are logged instead
 * of thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace CWRepoMonsters;

/// <summary>
/// RIFF/WAVE reader → AudioClip. Handles 8/16/24/32-bit PCM and 32-bit float.
/// </summary>
internal static class Wav
{
    public static AudioClip Read(byte[] b, string name)
    {
        var channels = 0; var sampleRate = 0; var bits = 0; var dataStart = -1; var dataLen = 0;
        var format = 1;
        // Begins past the 12-byte RIFF/WAVE header, which is not checked.
        var p = 12;
        while (p + 8 <= b.Length)
        {
            var id = Encoding.ASCII.GetString(b, p, 4);
            var size = BitConverter.ToInt32(b, p + 4);
            // Format, channels, rate and bit depth sit at fixed offsets in the fmt chunk. The loop
            // stops at the data chunk, whose length is clamped to the bytes left, so "fmt " must
            // come before it or channels stays 0 and the method throws.
            if (id == "fmt ") { format = BitConverter.ToInt16(b, p + 8); channels = BitConverter.ToInt16(b, p + 10); sampleRate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
            else if (id == "data") { dataStart = p + 8; dataLen = Math.Min(size, b.Length - dataStart); break; }
            // Chunks are padded to an even size. For example, a 5-byte chunk advances p by 14.
            p += 8 + size + (size & 1);
        }
        if (dataStart < 0 || channels == 0) throw new Exception("not a wav");
        var bytesPerSample = bits / 8;
        // For example, 1000 bytes of 16-bit stereo give 250 frames and 500 samples. A trailing
        // partial frame is dropped.
        var frames = dataLen / (bytesPerSample * channels);
        var samples = new float[frames * channels];
        // Samples stay interleaved. 8-bit data is unsigned and centred on 128. 24-bit data is
        // placed in the top three bytes, so the arithmetic shift sign-extends it.
        for (var i = 0; i < samples.Length; i++)
        {
            var o = dataStart + i * bytesPerSample;
            if (format == 3 && bits == 32) samples[i] = BitConverter.ToSingle(b, o);
            else if (bits == 16) samples[i] = BitConverter.ToInt16(b, o) / 32768f;
            else if (bits == 8) samples[i] = (b[o] - 128) / 128f;
            else if (bits == 24) samples[i] = ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f;
            else if (bits == 32) samples[i] = BitConverter.ToInt32(b, o) / 2147483648f;
        }
        var clip = AudioClip.Create(name, frames, channels, sampleRate, stream: false);
        clip.SetData(samples, 0);
        return clip;
    }
}

/// <summary>Records a content event for a monster while it is in view.</summary>
public class RepoContentProvider : ContentProvider
{
    public Monster Monster;

    public override void GetContent(List<ContentEventFrame> contentEvents, float seenAmount, Camera camera, float time)
    {
        if (Monster == null || Monster.Def == null || Monster.Hidden) return;
        try
        {
            // NetId feeds the event's unique id, so each monster counts separately.
            var evt = new RepoContentEvent { MonsterIndex = Monster.Def.Index, NetId = Monster.NetId,
                WorldPosition = Monster.transform.position };
            contentEvents.Add(new ContentEventFrame(evt, seenAmount, time));
        }
        catch (Exception e) { Log.Warn("monster content: " + e.Message); }
    }
}
