/*
 * Builds the main window's controls in code, creating each one and attaching its event handlers
 * without setting layout or visual properties. The window-level keyboard and closing hooks come
 * first. Controls are then created in the order of their sections: sidebar navigation, the bot
 * workspace and editor, pins, remote access and licence, settings, and the update gate. Many
 * sections route several controls into one shared handler, so a single method such as the
 * agent-hook or update handler serves many inputs. Named controls are stored in fields for other
 * members to use. Buttons that only need a click handler are kept in locals.
 */
#nullable enable

using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using RalnoTix.Windows.UI.Controls;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each field assigned here is created only in this method, so members that read these controls
    /// depend on BuildLayout having run before them. Handlers are attached as each control is
    /// created, before any value is loaded into it.
    /// </summary>
    private void BuildLayout()
    {
        // PreviewKeyDown tunnels from the window down to the focused element, so this handler sees
        // every key before child controls such as BotGoal do. If it marks the event handled, their
        // own KeyDown handlers do not run.
        PreviewKeyDown += OnWindowPreviewKeyDown;
        // Closing carries a CancelEventArgs, so the handler can keep the window open by setting
        // Cancel.
        Closing += OnWindowClosing;

        MainNavigation = new Border();
        SidebarVersionText = new TextBlock();
        SidebarHostStatusText = new TextBlock();
        // NavBotsBtn, NavRemoteBtn and NavSettingsBtn all share OnNavClicked. The sender argument,
        // which is the clicked button, is the only thing that tells the three apart.
        NavBotsBtn = new Button();
        NavBotsBtn.Click += OnNavClicked;
        // The sidebar buttons held in locals cannot be reached by name from any other member.
        // Their click handler is their only connection to the rest of the class.
        var newConversationButton = new Button();
        newConversationButton.Click += NewBotConversation;
        BotConversations = new StackPanel();
        var showLibraryButton = new Button();
        showLibraryButton.Click += ShowBotLibrary;
        var showRecordsButton = new Button();
        showRecordsButton.Click += ShowBotRecords;
        NavRemoteBtn = new Button();
        NavRemoteBtn.Click += OnNavClicked;
        NavSettingsBtn = new Button();
        NavSettingsBtn.Click += OnNavClicked;

        MainContent = new Grid();
        BotsPanel = new Grid();
        BotWorkspace = new ScrollViewer();
        BotInboxButton = new Button();
        BotInboxButton.Click += ToggleBotInbox;
        // PickBotWindow is also attached to the editor's pickWindowButton and the shortcut rail's
        // button, so all three entry points run the same picking logic.
        BotPickButton = new Button();
        BotPickButton.Click += PickBotWindow;
        BotError = new TextBlock();
        BotAttention = new StackPanel();
        BotTasks = new StackPanel();
        BotWelcome = new Border();
        var recommendButton = new Button();
        recommendButton.Click += RecommendBot;
        MentionBot = new Button();
        MentionBot.Click += OpenBotMentions;
        // BotGoal's KeyDown bubbles, so it fires only after the window's PreviewKeyDown has seen
        // the key and left it unhandled.
        BotGoal = new TextBox();
        BotGoal.KeyDown += BotGoalKeyDown;
        BotQuestionOnly = new CheckBox();
        BotProject = new ComboBox();
        var removeProjectButton = new Button();
        removeProjectButton.Click += RemoveProject;
        BotAnswer = new TextBlock();
        BotRecommended = new WrapPanel();
        BotCollection = new Expander();
        BotSavedNew = new Button();
        BotSaved = new WrapPanel();
        BotLibrary = new StackPanel();

        BotEditor = new Border();
        BotDescription = new TextBlock();
        var pickWindowButton = new Button();
        pickWindowButton.Click += PickBotWindow;
        BotWindows = new StackPanel();
        BotScreen = new CheckBox();
        BotPictures = new CheckBox();
        BotAudio = new CheckBox();
        BotMic = new CheckBox();
        // Expanded fires each time the expander opens but not when it collapses, so the preview
        // refreshes only on opening.
        var previewExpander = new Expander();
        previewExpander.Expanded += PreviewBotWindow;
        BotPreview = new Grid();
        // The three mouse handlers on BotPreview form a press, move and release sequence.
        // MouseMove also fires while no button is pressed, so BotDragMove runs on any movement
        // over the grid, not only during a drag.
        BotPreview.MouseLeftButtonDown += BotDragStart;
        BotPreview.MouseLeftButtonUp += BotDragEnd;
        BotPreview.MouseMove += BotDragMove;
        BotImage = new Image();
        BotBox = new Rectangle();
        var resetAreaButton = new Button();
        resetAreaButton.Click += ResetBotArea;
        BotAdvanced = new Expander();
        BotName = new TextBox();
        BotPurpose = new TextBox();
        BotKeyword = new TextBox();
        BotMetric = new WrapPanel();
        BotDirection = new ComboBox();
        BotLimit = new TextBox();
        // Changing SelectedIndex or SelectedItem from code also raises SelectionChanged. Setting
        // BotMode when a bot is loaded therefore runs BotModeChanged as well.
        BotMode = new ComboBox();
        BotMode.SelectionChanged += BotModeChanged;
        BotAI = new StackPanel();
        BotModel = new TextBox();
        BotSkill = new TextBox();
        // Document picking and clearing both go through separate handlers, and BotFiles is the
        // text block created next to them.
        var pickDocumentsButton = new Button();
        pickDocumentsButton.Click += PickBotDocuments;
        var clearDocumentsButton = new Button();
        clearDocumentsButton.Click += ClearBotDocuments;
        BotFiles = new TextBlock();
        BotNotify = new CheckBox();
        BotShare = new CheckBox();
        BotGrants = new WrapPanel();
        BotConsent = new CheckBox();
        BotConsentText = new TextBlock();
        BotRemember = new CheckBox();
        var startButton = new Button();
        startButton.Click += StartBot;
        var saveButton = new Button();
        saveButton.Click += SaveBot;
        var duplicateButton = new Button();
        duplicateButton.Click += DuplicateBot;
        var deleteButton = new Button();
        deleteButton.Click += DeleteBot;
        var closeEditorButton = new Button();
        closeEditorButton.Click += CloseBotEditor;

        BotArchive = new StackPanel();
        // TextChanged fires on every edit and on every assignment to Text. SearchBots therefore
        // runs once per keystroke and whenever code resets the box.
        BotSearch = new TextBox();
        BotSearch.TextChanged += SearchBots;
        BotRecords = new StackPanel();
        BotShortcutRail = new StackPanel();
        var railPickWindowButton = new Button();
        railPickWindowButton.Click += PickBotWindow;
        var reloadShortcutsButton = new Button();
        reloadShortcutsButton.Click += ReloadShortcuts;

        // Pin controls: the two lists are ItemsControls, so their rows come from whatever item
        // source other members assign.
        PinsPanel = new ScrollViewer();
        var showAllPinsButton = new Button();
        showAllPinsButton.Click += OnShowAllPinsClicked;
        var hideAllPinsButton = new Button();
        hideAllPinsButton.Click += OnHideAllPinsClicked;
        var visualPickerButton = new Button();
        visualPickerButton.Click += OnOpenVisualPickerClicked;
        PinsEmptyHint = new TextBlock();
        ActivePinsList = new ItemsControl();
        var refreshWindowsButton = new Button();
        refreshWindowsButton.Click += OnRefreshWindowsClicked;
        CandidateWindowsList = new ItemsControl();

        RemotePanel = new ScrollViewer();
        AccessPausedPanel = new DockPanel();
        var resumeAccessButton = new Button();
        resumeAccessButton.Click += OnResumeRemoteAccess;
        // Checked and Unchecked are both wired, so OnConnectionModesChanged runs on every toggle
        // in either direction. WPF raises these events when IsChecked is set from code too.
        RalnoTixNetworkCheck = new CheckBox();
        RalnoTixNetworkCheck.Checked += OnConnectionModesChanged;
        RalnoTixNetworkCheck.Unchecked += OnConnectionModesChanged;
        TailscaleCheck = new CheckBox();
        TailscaleCheck.Checked += OnConnectionModesChanged;
        TailscaleCheck.Unchecked += OnConnectionModesChanged;
        TailscaleAddressText = new TextBlock();
        LicensePanel = new StackPanel();
        var licenseRefreshButton = new Button();
        licenseRefreshButton.Click += OnLicenseRefresh;
        LicenseStatus = new TextBlock();
        LicenseSummary = new TextBlock();
        LicenseFeedback = new TextBlock();
        // PasswordBox exposes its text only through the Password property, so PasswordChanged is
        // the way changes to the licence code are observed.
        LicenseCode = new PasswordBox();
        LicenseCode.PasswordChanged += OnLicenseCodeChanged;
        LicenseSubmit = new Button();
        LicenseSubmit.Click += OnLicenseSubmit;
        LicenseShop = new Button();
        LicenseShop.Click += OnLicenseShop;
        LicenseUnbind = new Button();
        LicenseUnbind.Click += OnLicenseUnbind;
        // The app and web QR modes get separate handlers, unlike the shared navigation buttons.
        QrModeAppBtn = new Button();
        QrModeAppBtn.Click += OnQrModeAppClicked;
        QrModeWebBtn = new Button();
        QrModeWebBtn.Click += OnQrModeWebClicked;
        PairingQrFrame = new Border();
        PairingQrImage = new Image();
        QrHintLabel = new TextBlock();
        DeviceCodeText = new TextBlock();
        var copyDeviceCodeButton = new Button();
        copyDeviceCodeButton.Click += OnCopyDeviceCodeClicked;
        CopyWebLinkBtn = new Button();
        CopyWebLinkBtn.Click += OnCopyWebLinkClicked;
        AccessPinText = new TextBlock();
        var rotatePinButton = new Button();
        rotatePinButton.Click += OnRotatePinClicked;
        var revokePhonesButton = new Button();
        revokePhonesButton.Click += OnRevokePhones;
        // As with the other paired Checked/Unchecked wirings, loading a saved value into this
        // check from code triggers OnRemoteToggleChanged.
        AllowRemoteControlCheck = new CheckBox();
        AllowRemoteControlCheck.Checked += OnRemoteToggleChanged;
        AllowRemoteControlCheck.Unchecked += OnRemoteToggleChanged;
        KeepAwakeCheck = new CheckBox();
        KeepAwakeCheck.Checked += OnKeepAwakeChanged;
        KeepAwakeCheck.Unchecked += OnKeepAwakeChanged;
        PrivacyCurtainBtn = new Button();
        PrivacyCurtainBtn.Click += OnTogglePrivacyClicked;
        LinkDiagnosticsPanel = new LinkDiagnosticsCard();

        SettingsPanel = new ScrollViewer();
        AppearanceCombo = new ComboBox();
        AppearanceCombo.SelectionChanged += OnAppearanceSelectionChanged;
        LanguageCombo = new ComboBox();
        LanguageCombo.SelectionChanged += OnLanguageSelectionChanged;
        // Each settings check wires both Checked and Unchecked to one handler, so that handler
        // reads the current IsChecked value rather than relying on which event fired.
        LaunchAtLoginCheck = new CheckBox();
        LaunchAtLoginCheck.Checked += OnLaunchLoginChanged;
        LaunchAtLoginCheck.Unchecked += OnLaunchLoginChanged;
        AutoStartRemoteHostCheck = new CheckBox();
        AutoStartRemoteHostCheck.Checked += OnAutoStartRemoteHostChanged;
        AutoStartRemoteHostCheck.Unchecked += OnAutoStartRemoteHostChanged;
        ClotheslineAlwaysVisibleCheck = new CheckBox();
        ClotheslineAlwaysVisibleCheck.Checked += OnClotheslineAlwaysVisibleChanged;
        ClotheslineAlwaysVisibleCheck.Unchecked += OnClotheslineAlwaysVisibleChanged;
        WormPatrolPaceCombo = new ComboBox();
        WormPatrolPaceCombo.SelectionChanged += OnWormPatrolPaceChanged;
        WormTrackModeCombo = new ComboBox();
        WormTrackModeCombo.SelectionChanged += OnWormTrackModeChanged;
        WormEatAppsCheck = new CheckBox();
        WormEatAppsCheck.Checked += OnWormEatAppsChanged;
        WormEatAppsCheck.Unchecked += OnWormEatAppsChanged;
        WormStatsLabel = new TextBlock();
        WormEatNowBtn = new Button();
        WormEatNowBtn.Click += OnWormEatNowClicked;
        WormSnakeGameBtn = new Button();
        WormSnakeGameBtn.Click += OnWormSnakeGameClicked;

        ServiceStatusBadgeText = new TextBlock();
        InstallServiceBtn = new Button();
        InstallServiceBtn.Click += OnInstallServiceClicked;
        RestartServiceBtn = new Button();
        RestartServiceBtn.Click += OnRestartServiceClicked;
        UninstallServiceBtn = new Button();
        UninstallServiceBtn.Click += OnUninstallServiceClicked;
        ServiceLogLabel = new TextBlock();

        // Settings for watching, alerts, hooks and webhooks.
        WatchPaceCombo = new ComboBox();
        WatchPaceCombo.SelectionChanged += OnWatchPaceChanged;
        HideNotificationDetailsCheck = new CheckBox();
        HideNotificationDetailsCheck.Checked += OnWatchPrivacySettingsChanged;
        HideNotificationDetailsCheck.Unchecked += OnWatchPrivacySettingsChanged;
        PauseAllWatchAlertsCheck = new CheckBox();
        PauseAllWatchAlertsCheck.Checked += OnWatchPrivacySettingsChanged;
        PauseAllWatchAlertsCheck.Unchecked += OnWatchPrivacySettingsChanged;
        NotifyOnCompletionCheck = new CheckBox();
        NotifyOnCompletionCheck.Checked += OnAgentHookSettingChanged;
        NotifyOnCompletionCheck.Unchecked += OnAgentHookSettingChanged;
        // OnAgentHookSettingChanged is shared by NotifyOnCompletionCheck, AutoWatchUnpinnedCheck,
        // PresenceAwayCombo, BotExternalPushCheck, AlwaysExternalPushCheck and
        // ExternalLinkModeCombo. A change to any one of them runs the same handler.
        AutoWatchUnpinnedCheck = new CheckBox();
        AutoWatchUnpinnedCheck.Checked += OnAgentHookSettingChanged;
        AutoWatchUnpinnedCheck.Unchecked += OnAgentHookSettingChanged;
        AgentHookRowsPanel = new StackPanel();
        var copyHookCommandButton = new Button();
        copyHookCommandButton.Click += OnCopyCustomHookCommand;
        AgentHookStatusLabel = new TextBlock();
        PresenceAwayCombo = new ComboBox();
        // The same handler is subscribed to SelectionChanged here, with ComboBox-style arguments,
        // where the checks pass routed Checked/Unchecked arguments.
        PresenceAwayCombo.SelectionChanged += OnAgentHookSettingChanged;
        BotExternalPushCheck = new CheckBox();
        BotExternalPushCheck.Checked += OnAgentHookSettingChanged;
        BotExternalPushCheck.Unchecked += OnAgentHookSettingChanged;
        AlwaysExternalPushCheck = new CheckBox();
        AlwaysExternalPushCheck.Checked += OnAgentHookSettingChanged;
        AlwaysExternalPushCheck.Unchecked += OnAgentHookSettingChanged;
        // The provider combo has its own handler. The two text boxes below share
        // OnWebhookTextChanged, which runs on every keystroke in either.
        WebhookProviderCombo = new ComboBox();
        WebhookProviderCombo.SelectionChanged += OnWebhookConfigChanged;
        WebhookUrlBox = new TextBox();
        WebhookUrlBox.TextChanged += OnWebhookTextChanged;
        WebhookChatIdBox = new TextBox();
        WebhookChatIdBox.TextChanged += OnWebhookTextChanged;
        ExternalLinkModeCombo = new ComboBox();
        ExternalLinkModeCombo.SelectionChanged += OnAgentHookSettingChanged;
        var testWebhookButton = new Button();
        testWebhookButton.Click += OnTestWebhookClicked;
        WebhookTestStatusLabel = new TextBlock();

        // Speech model controls.
        ListenModel = new ComboBox();
        ListenModel.SelectionChanged += OnListenModelChanged;
        // ListenDownload and ListenImport share OnInstallListenModel, distinguished only by the
        // sender.
        ListenDownload = new Button();
        ListenDownload.Click += OnInstallListenModel;
        ListenImport = new Button();
        ListenImport.Click += OnInstallListenModel;
        ListenTermsRow = new DockPanel();
        ListenTerms = new TextBox();
        var saveTermsButton = new Button();
        saveTermsButton.Click += SaveBotTerms;
        ListenStatusSummary = new TextBlock();

        // AI provider settings. Only AiProvider and the save button get handlers.
        AiProvider = new ComboBox();
        AiProvider.SelectionChanged += AiProviderChanged;
        AiBaseUrlBox = new TextBox();
        AiModelNameBox = new TextBox();
        // No handler is attached to AiApiKeyBox in this method.
        AiApiKeyBox = new PasswordBox();
        var saveAiButton = new Button();
        saveAiButton.Click += OnSaveAiClicked;

        var versionButton = new Button();
        versionButton.Click += OnVersionClicked;
        CurrentVersionLabel = new TextBlock();
        // Update controls.
        UpdateChannelCombo = new ComboBox();
        UpdateChannelCombo.SelectionChanged += OnUpdateChannelChanged;
        CheckUpdatesBtn = new Button();
        CheckUpdatesBtn.Click += OnCheckUpdatesClicked;
        DownloadInstallBtn = new Button();
        DownloadInstallBtn.Click += OnDownloadInstallUpdateClicked;
        var openReleasesButton = new Button();
        openReleasesButton.Click += OnOpenReleasesClicked;
        UpdateStatusLabel = new TextBlock();

        // Update gate controls, held in fields like the rest.
        UpdateGate = new Grid();
        UpdateGateTitle = new TextBlock();
        UpdateGateMessage = new TextBlock();
        UpdateGateProgress = new ProgressBar();
        UpdateGateActions = new WrapPanel();
        // UpdateGateLater and UpdateGateQuit each have a handler of their own.
        UpdateGateLater = new Button();
        UpdateGateLater.Click += OnUpdateGateLater;
        UpdateGateQuit = new Button();
        UpdateGateQuit.Click += OnUpdateGateQuit;
        // The gate's Retry reuses OnCheckUpdatesClicked from the settings page, so both buttons
        // start the same check.
        UpdateGateRetry = new Button();
        UpdateGateRetry.Click += OnCheckUpdatesClicked;
        // Install reuses OnDownloadInstallUpdateClicked, the same handler as DownloadInstallBtn in
        // settings.
        UpdateGateInstall = new Button();
        UpdateGateInstall.Click += OnDownloadInstallUpdateClicked;

        // LaunchIntro is created last and gets no event wiring here.
        LaunchIntro = new LaunchIntroOverlay();
    }
}
