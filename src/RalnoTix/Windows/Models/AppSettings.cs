/*
 * Holds the user's preferences as plain settable properties, and their initializers are the
 * defaults of a new instance; the AgentHooks and Ai sections are built up front, so they can be
 * read without a null check unless someone assigns null.
 */
namespace RalnoTix.Windows.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Enum properties with no initializer, like this one and WebhookProvider, start at their zero
    /// member.
    /// </summary>
    public AppAppearanceMode AppearanceMode { get; set; }

    public ThemePalettePreset ThemePreset { get; set; }

    public string LanguageCode { get; set; } = "system";

    public string UpdateChannel { get; set; } = "stable";

    public bool LaunchAtLogin { get; set; }

    public bool HideInScreenShare { get; set; }

    public bool KeepAwake { get; set; }

    public WatchPacePreset WatchPace { get; set; } = WatchPacePreset.Balanced;

    public bool AllowRemoteControl { get; set; } = true;

    public bool AllowRalnoTixNetwork { get; set; } = true;

    public bool AllowTailscale { get; set; } = true;

    public string WebhookUrl { get; set; } = string.Empty;

    public string WebhookTelegramChatId { get; set; } = string.Empty;

    public WebhookProviderKind WebhookProvider { get; set; }

    public bool ClotheslineAlwaysVisible { get; set; } = true;

    public NewPinTarget DefaultNewPinTarget { get; set; } = NewPinTarget.Clothesline;

    public bool HideNotificationDetails { get; set; }

    public bool PrivacyLockOnExit { get; set; }

    public bool WatchAlertsPaused { get; set; }

    public AgentHookConfig AgentHooks { get; set; } = new();

    public bool MigratedDefaultClotheslineTarget { get; set; }

    public bool AutoStartRemoteHost { get; set; }

    public string SavedAccessPin { get; set; } = string.Empty;

    public AiProviderConfig Ai { get; set; } = new();

    public string ListenModel { get; set; } = "qwen3";

    public string ListenHotwords { get; set; } = string.Empty;

    /// <summary>
    /// Patrol pace and track mode are Services types, written with their full names because this
    /// file imports no namespace for them.
    /// </summary>
    public RalnoTix.Windows.Services.CapsuleWormPatrolPace CapsuleWormPatrolPace { get; set; } =
        RalnoTix.Windows.Services.CapsuleWormPatrolPace.Calm;

    public bool CapsuleWormEatApps { get; set; } = true;

    public bool CapsuleWormAlertDash { get; set; } = true;

    public RalnoTix.Windows.Services.CapsuleWormTrackMode CapsuleWormTrackMode { get; set; }

    /// <summary>
    /// Both counters start at zero, and nothing here caps or resets them.
    /// </summary>
    public int CapsuleWormHighScore { get; set; }

    public int CapsuleWormLifetimeEaten { get; set; }

    public BotSidebarGroupMode BotSidebarGroupMode { get; set; }
}

/// <summary>
/// Default connection details for an OpenAI-compatible endpoint; this class stores only the channel
/// name, the base URL and the model name.
/// </summary>
public sealed class AiProviderConfig
{
    public string ChannelName { get; set; } = "OpenAI-Compatible";

    public string BaseUrl { get; set; } = "https://api.openai.com/v1";

    public string ModelName { get; set; } = "gpt-4o-mini";
}
