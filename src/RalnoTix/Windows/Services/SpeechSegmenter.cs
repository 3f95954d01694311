/*
 * Cuts a stream of 16-bit PCM packets into utterances by frame energy. Feed appends samples to a
 * 14 s buffer and scores each 320-sample frame. Before any voice, the silent lead-in is trimmed to
 * the pre-roll. Emit sends a gain-adjusted copy of the buffer to the enqueue callback. CheckGap
 * closes a segment when packets stop arriving.
 */
namespace RalnoTix.Windows.Services;

/// <summary>One captured speech segment, ready to transcribe.</summary>
internal sealed record SpeechSegment(
    string Speaker, string Id, double Start, float[] Samples, bool IsFinal, bool Overlaps);

/// <summary>
/// RMS voice activity detection turning a continuous 16 kHz stream into utterance
/// segments for an offline recognizer. A 0.36 s pre-roll is kept before speech;
/// optional partials are emitted while speaking, and a final segment after 0.76 s
/// of silence. Clock-agnostic: the caller supplies timestamps.
/// </summary>
internal sealed class SpeechSegmenter
{
    public const int Rate = 16_000;
    private const int Frame = 320; // 20 ms
    private const int PreRoll = 5760;

    private string _speaker;
    private bool _previews;
    private Action<SpeechSegment> _enqueue;
    private readonly float[] _buffer;
    private int _length;
    private int _silence;
    private int _voiced;
    private int _firstVoice;
    private int _lastVoice;
    private float _energy;
    private float _peak;
    private double _start;
    private double _lastPacket;
    private string _id = "";
    private bool _overlaps;

    public SpeechSegmenter(string speaker, bool previews, Action<SpeechSegment> enqueue)
    {
        _speaker = speaker;
        _previews = previews;
        _enqueue = enqueue;
        _buffer = new float[Rate * 14];
    }

    /// <summary>Timestamp of the latest voiced frame.</summary>
    public double LastVoiceTime { get; private set; }

    /// <summary>Feeds one packet of decoded PCM, emitting segments on pauses.</summary>
    public void Feed(ReadOnlySpan<short> pcm, double now)
    {
        if (pcm.IsEmpty) return;
        // Passes the time this packet began, so the gap is measured from the end of the previous
        // packet.
        CheckGap(now - pcm.Length / (double)Rate);
        _lastPacket = now;
        for (var i = 0; i < pcm.Length; i++)
        {
            _buffer[_length++] = pcm[i] / 32768f;
            if (_length % Frame != 0) continue;
            // The frame's end time is counted back from now, which stands for the packet's last
            // sample.
            var end = now - (pcm.Length - i - 1) / (double)Rate;
            var energy = 0f;
            var peak = 0f;
            for (var j = _length - Frame; j < _length; j++)
            {
                var sample = _buffer[j];
                energy += sample * sample;
                peak = Math.Max(peak, Math.Abs(sample));
            }
            if (energy >= 0.00968f)
            {
                if (_voiced++ == 0)
                {
                    _firstVoice = _length;
                    // The start time covers the whole buffer, including the kept pre-roll. With
                    // 6080 samples buffered and an end of 10.0, start is 9.62.
                    _start = Math.Max(0, end - _length / (double)Rate);
                    _id = Guid.NewGuid().ToString();
                }
                LastVoiceTime = end;
                _lastVoice = _length;
                _silence = 0;
                _energy += energy;
                _peak = Math.Max(peak, _peak);
            }
            else
            {
                // Until voice is heard, only the last PreRoll samples are kept, so silence never
                // fills the buffer.
                if (_voiced == 0) { if (_length > PreRoll) KeepTail(); continue; }
                _silence++;
            }
            // After 10 s are buffered, a shorter pause ends the segment. A full buffer is cut with
            // overlap. Previews go out only at exactly 4 s and 9 s.
            if (_silence >= 38 || (_length >= Rate * 10 && _silence >= 16)) Flush();
            else if (_length == _buffer.Length) Flush(keepOverlap: true);
            else if (_previews && _length is Rate * 4 or Rate * 9) Emit(false);
        }
    }

    /// <summary>Closes a session whose packets have stopped arriving.</summary>
    public void CheckGap(double now)
    {
        if (_length > 0 && now - _lastPacket >= 0.76) Flush();
    }

    private void KeepTail()
    {
        Array.Copy(_buffer, _length - PreRoll, _buffer, 0, PreRoll);
        _length = PreRoll;
    }

    /// <summary>Emits a pending segment and clears the buffer; keepOverlap keeps the pre-roll.</summary>
    public void Flush(bool keepOverlap = false)
    {
        if (_voiced > 0) Emit(final: true);
        // With keepOverlap, the last PreRoll samples carry into the next segment, and that segment
        // is marked as overlapping.
        if (keepOverlap) KeepTail(); else _length = 0;
        _silence = _voiced = 0;
        _energy = _peak = 0;
        _overlaps = keepOverlap;
    }

    private void Emit(bool final)
    {
        // Counts the frames from the first voiced frame to the last. Voiced frames must make up at
        // least 14% of that span.
        var duration = 1 + (_lastVoice - _firstVoice) / Frame;
        var recognizable = _voiced >= 6 && _peak >= 0.015f && _voiced >= 0.14 * duration;
        if (!recognizable && !final) return;
        // A final segment that fails the test is still sent, with no samples. Taking the range
        // copies the buffer, so the gain below leaves _buffer unchanged.
        var samples = recognizable ? _buffer[.._length] : [];
        // The mean square per voiced sample sets the gain toward an RMS of 0.075, so a voiced RMS
        // of 0.05 gives 1.5.
        if (recognizable)
        {
            // Speech gain from the voiced RMS within a bounded range, plus a tanh
            // limiter knee near full scale.
            var gain = Math.Clamp(0.075f / MathF.Sqrt(_energy / (_voiced * Frame)), 0.85f, 2.5f);
            for (var i = 0; i < samples.Length; i++)
            {
                var value = samples[i] * gain;
                // Magnitudes above 0.92 are squeezed into 0.92..1.0, so they stay below full
                // scale.
                if (Math.Abs(value) > 0.92f)
                    value = MathF.CopySign(0.92f + 0.08f *
                        MathF.Tanh((Math.Abs(value) - 0.92f) / 0.08f), value);
                samples[i] = value;
            }
        }
        _enqueue(new SpeechSegment(_speaker, _id, _start, samples, final, _overlaps));
    }
}
