/*
 * Maps provider settings to a Pi provider id ("anthropic", "ollama", otherwise "openai") with a
 * trimmed base URL and model name, where a non-blank model argument overrides the configured name.
 */
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Services;

internal sealed record PiModel(string Provider, string BaseUrl, string Name)
{
    internal static PiModel From(AiProviderConfig settings, string? model = null) =>
        new(settings.ChannelName is "Anthropic" ? "anthropic" : settings.ChannelName == "Ollama" ? "ollama" : "openai",
            settings.BaseUrl.Trim(), string.IsNullOrWhiteSpace(model) ? settings.ModelName.Trim() : model.Trim());
}
