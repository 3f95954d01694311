/*
 * Describes two downloadable recognizer packages, each with an expected byte size, SHA-256 and
 * required files. InstallAsync streams the archive, from the network or a local file, into a
 * staging folder while hashing it and capping its size. It then extracts the archive with the
 * system tar, checks the files and moves them into Folder. Open builds an OfflineRecognizer
 * configured for the chosen model, and Decode runs one segment and filters its output.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SherpaOnnx;

namespace RalnoTix.Windows.Services;

internal sealed record LocalSpeechModel(string Id, string Package, long Size, string Sha256, string[] Files)
{
    public static readonly LocalSpeechModel Qwen = new("qwen3", "sherpa-onnx-qwen3-asr-0.6B-int8-2026-03-25", 878_702_423,
        "393f8a14e2f5fb96746aaab342997a40641001fbd5bf9592a080a8329178ee96",
        ["conv_frontend.onnx", "encoder.int8.onnx", "decoder.int8.onnx", "tokenizer/vocab.json", "tokenizer/merges.txt", "tokenizer/tokenizer_config.json"]);
    public static readonly LocalSpeechModel SenseVoice = new("sensevoice", "sherpa-onnx-sense-voice-zh-en-ja-ko-yue-int8-2024-07-17", 163_002_883,
        "7d1efa2138a65b0b488df37f8b89e3d91a60676e416f515b952358d83dfd347e",
        ["model.int8.onnx", "tokens.txt"]);

    /// <summary>
    /// Installed models and the GUID staging folders all sit under this directory, and init lets a
    /// caller place them elsewhere.
    /// </summary>
    internal string Root { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoTix", "LocalONNX");
    public string Folder => Path.Combine(Root, Package);
    public string DownloadUrl => "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/" + Package + ".tar.bz2";
    public bool Installed => IsComplete(Folder);

    /// <summary>
    /// Installed means every listed file exists with non-zero length.
    /// </summary>
    bool IsComplete(string path) => Files.All(f => new FileInfo(Path.Combine(path, f)) is { Exists: true, Length: > 0 });

    public async Task InstallAsync(string? archive, IProgress<string> progress, CancellationToken token)
    {
        // Each install works in its own GUID-named folder, which the finally block deletes
        // whatever the outcome.
        var staging = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            using var source = archive == null ? await client.GetStreamAsync(DownloadUrl, token) : File.OpenRead(archive);
            var file = Path.Combine(staging, "model.tar.bz2");
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = File.Create(file))
            {
                var buffer = new byte[1 << 17];
                long percent = -1;
                int count;
                while ((count = await source.ReadAsync(buffer, token)) > 0)
                {
                    // Writing stops once the byte count would pass Size. A short stream gets past
                    // this check but fails the SHA-256 comparison below.
                    if (output.Position + count > Size) throw new InvalidDataException("模型包大小不符。");
                    hash.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), token);
                    // Integer percent, reported only when it changes; e.g. 1,630,029 of
                    // 163,002,883 bytes gives 1.
                    var value = output.Position * 100 / Size;
                    if (percent != value) progress.Report($"正在校验并安装模型 {value}%");
                    percent = value;
                }
            }
            if (!hash.GetHashAndReset().SequenceEqual(Convert.FromHexString(Sha256))) throw new InvalidDataException("模型包校验失败，请使用 " + Package + ".tar.bz2。");
            progress.Report("正在解压模型…");
            var tar = OperatingSystem.IsWindows() ? Path.Combine(Environment.SystemDirectory, "tar.exe") : "/usr/bin/tar";
            var startInfo = new ProcessStartInfo(tar)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = staging,
            };
            startInfo.ArgumentList.Add("-xf");
            startInfo.ArgumentList.Add(file);
            using var process = Process.Start(startInfo) ?? throw new IOException("无法启动 tar 解压模型。");
            // Cancellation kills tar. WaitForExitAsync takes no token, so the token is checked
            // after tar exits.
            using var cancel = token.Register(() =>
            {
                try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            });
            await process.WaitForExitAsync();
            token.ThrowIfCancellationRequested();
            var root = Path.Combine(staging, Package);
            if (process.ExitCode != 0 || !IsComplete(root))
                throw new InvalidDataException("模型解压失败，请检查磁盘剩余空间。");
            // If a complete copy already exists, it is kept and finally discards this one.
            // Otherwise any incomplete folder is moved into staging so finally deletes it too.
            if (Installed) return;
            if (Directory.Exists(Folder)) Directory.Move(Folder, Path.Combine(staging, "incomplete"));
            Directory.Move(root, Folder);
        }
        finally { Directory.Delete(staging, recursive: true); }
    }

    /// <summary>
    /// Splits on ASCII or fullwidth commas, the enumeration comma and control chars, and keeps the
    /// first 80 pieces. It skips empty pieces, pieces holding &lt;| or |&gt;, and case-insensitive
    /// repeats. A word is appended only if the list stays within 96 UTF-8 bytes, so an oversized
    /// word is skipped but later shorter ones can still join; e.g. "API, api，模型" gives "API,模型" (10
    /// bytes).
    /// </summary>
    internal static string Hotwords(string input)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var value = "";
        foreach (var raw in Regex.Split(input, @"[,，、\p{Cc}]").Take(80))
        {
            var word = raw.Trim();
            if (word.Length == 0 || word.Contains("<|") || word.Contains("|>") || !seen.Add(word)) continue;
            var next = value.Length == 0 ? word : value + "," + word;
            if (Encoding.UTF8.GetByteCount(next) <= 96) value = next;
        }
        return value;
    }

    public OfflineRecognizer Open(string terms)
    {
        if (!Installed) throw new FileNotFoundException("请先安装所选语音模型。");
        var config = new OfflineRecognizerConfig();
        // Half the logical processors, clamped to 1–4: 16 cores give 4, and 1 core gives 0, raised
        // to 1.
        config.ModelConfig.NumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
        // Any model whose Id isn't Qwen's is configured as SenseVoice, and terms reach only the
        // Qwen hotwords.
        if (Id == Qwen.Id)
        {
            config.ModelConfig.Qwen3Asr.ConvFrontend = Path.Combine(Folder, Files[0]);
            config.ModelConfig.Qwen3Asr.Encoder = Path.Combine(Folder, Files[1]);
            config.ModelConfig.Qwen3Asr.Decoder = Path.Combine(Folder, Files[2]);
            config.ModelConfig.Qwen3Asr.Tokenizer = Path.Combine(Folder, "tokenizer");
            config.ModelConfig.Qwen3Asr.MaxNewTokens = 224;
            config.ModelConfig.Qwen3Asr.Hotwords = Hotwords(terms);
        }
        else
        {
            config.ModelConfig.SenseVoice.Model = Path.Combine(Folder, Files[0]);
            config.ModelConfig.SenseVoice.Language = "auto";
            config.ModelConfig.SenseVoice.UseInverseTextNormalization = 1;
            config.ModelConfig.Tokens = Path.Combine(Folder, Files[1]);
        }
        return new OfflineRecognizer(config);
    }

    public static string Decode(OfflineRecognizer recognizer, float[] samples)
    {
        using var stream = recognizer.CreateStream();
        stream.AcceptWaveform(SpeechSegmenter.Rate, samples);
        recognizer.Decode(stream);
        // Strips <|...|> tags. The result becomes empty when no letter or digit remains, or when
        // four or more punctuation-separated pieces are identical, e.g. 好的，好的，好的，好的.
        var text = Regex.Replace(stream.Result.Text, @"<\|[^|]*\|>", "").Trim();
        var parts = text.Split("，,。.！!？?、 ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        return !text.Any(char.IsLetterOrDigit) || parts.Length >= 4 && parts.All(p => p == parts[0]) ? "" : text;
    }
}
