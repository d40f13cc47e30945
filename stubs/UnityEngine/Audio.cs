/* Stand-in for UnityEngine written for this project: AudioClip keeps its samples (interleaved
   frames); AudioSource plays nothing aloud, but its playhead timeSamples moves with Time.time. */
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class AudioClip : Object
{
    private float[] data;

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new()
    {
        name = name, samples = lengthSamples, channels = channels, frequency = frequency,
        data = new float[lengthSamples * channels],
    };

    // Writes whole frames from offsetSamples on, wrapping to the start at the clip's end.
    public bool SetData(Il2CppStructArray<float> values, int offsetSamples)
    {
        int start = offsetSamples * channels;
        for (int i = 0; i < values.Length; i++) data[(start + i) % data.Length] = values[i];
        return true;
    }

    public bool GetData(float[] values, int offsetSamples)
    {
        int start = offsetSamples * channels;
        for (int i = 0; i < values.Length; i++) values[i] = data[(start + i) % data.Length];
        return true;
    }
}

public class AudioSource : Behaviour
{
    private float startTime;

    public AudioClip clip { get; set; }
    public bool loop { get; set; }
    public float volume { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public bool isPlaying { get; private set; }

    public void Play()
    {
        startTime = Time.time;
        isPlaying = true;
    }

    public int timeSamples =>
        !isPlaying || clip == null || clip.samples == 0 ? 0 : (int)((Time.time - startTime) * clip.frequency) % clip.samples;
}
