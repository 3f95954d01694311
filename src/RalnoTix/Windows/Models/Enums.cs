/*
 * Declares closed sets of named values with no explicit numbers, so each member's value is its
 * position, counting from zero.
 */
namespace RalnoTix.Windows.Models;

// Plain choices named by the settings, hooks and pins.
public enum AgentKind { ClaudeCode, Codex, CopilotCLI, Cursor, GeminiCLI, KimiCode, OpenCode, Qoder, Windsurf, Custom }
public enum AgentHookPhase { Idle, Working, NeedsAttention, Completed, Failed }
public enum PinDisplayMode { Floating, Clothesline, Background }
/// <summary>
/// Holds only two of PinDisplayMode's three modes, with no counterpart for Background.
/// </summary>
public enum NewPinTarget { Clothesline, Floating }
public enum AppLanguage { System, En, ZhHans, ZhHant, Ja, Ko, De, Fr, Es, PtBR, Ru }
public enum AppAppearanceMode { System, Light, Dark }
public enum ThemePalettePreset { Default }
public enum WatchPacePreset { Balanced, Realtime, PowerSaver }
/// <summary>
/// Disabled comes first and so is zero, which means an unset value of this type selects no
/// provider.
/// </summary>
public enum WebhookProviderKind { Disabled, GenericJson, Ntfy, Bark, Telegram, Feishu, WeCom }
public enum BotSidebarGroupMode { ByApp, ByProject }
public enum ExternalPushLinkMode { Disabled, AppScheme, WebRemote }
