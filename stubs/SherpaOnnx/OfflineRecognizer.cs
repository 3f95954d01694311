/*
 * Stand-in for the offline speech recognizer library, which no package registry here serves.
 * It takes the same model settings and audio, but has no speech model to run, so every decode
 * yields an empty text (the callers treat that as silence).
 */
namespace SherpaOnnx;

public sealed class OfflineRecognizerConfig
{
    public OfflineModelConfig ModelConfig { get; } = new();
}

public sealed class OfflineModelConfig
{
    public int NumThreads { get; set; } = 1;
    public string Tokens { get; set; } = "";
    public OfflineQwen3AsrModelConfig Qwen3Asr { get; } = new();
    public OfflineSenseVoiceModelConfig SenseVoice { get; } = new();
}

public sealed class OfflineQwen3AsrModelConfig
{
    public string ConvFrontend { get; set; } = "";
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Tokenizer { get; set; } = "";
    public int MaxNewTokens { get; set; }
    public string Hotwords { get; set; } = "";
}

public sealed class OfflineSenseVoiceModelConfig
{
    public string Model { get; set; } = "";
    public string Language { get; set; } = "";
    public int UseInverseTextNormalization { get; set; }
}

public sealed class OfflineRecognizer(OfflineRecognizerConfig config) : IDisposable
{
    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream) => stream.Result = new OfflineRecognizerResult("");

    public void Dispose() { }
}

public sealed class OfflineStream : IDisposable
{
    public OfflineRecognizerResult Result { get; internal set; } = new("");

    public void AcceptWaveform(int sampleRate, float[] samples) { }

    public void Dispose() { }
}

public sealed record OfflineRecognizerResult(string Text);
