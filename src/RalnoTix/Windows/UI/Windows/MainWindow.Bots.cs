/*
 * Runs the helper editor inside the main window: it builds the template buttons, turns @-mentions
 * and free-text goals into a helper profile, opens that profile in the editor, tracks which pinned
 * windows and apps the draft may watch, and reads the controls back into a profile. `_botDraft` is
 * non-null only while the editor is open, and `BotValues` depends on that. `EditBot` fills
 * `_botDraft`, `_botApps` and `_botTargets` before calling `RefreshBotTargets`, which rebuilds the
 * window and grant lists from those sets. Observation-only pins made while editing go into
 * `_draftSources`, and `CloseBotEditor` releases them. The `_syncingBotMode` and `_botModeManual`
 * flags keep mode changes made by code apart from changes the user makes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Wires the editor's events and builds the recommended and library template buttons. Each
    /// `Single` lookup throws if the catalog does not hold exactly one template with that id.
    /// </summary>
    private void InitializeBots()
    {
        InitializeShortcuts();
        // When the window closes, this cancels any question still in progress and closes the cue
        // and running-apps windows.
        Closed += (_, _) =>
        {
            _asking?.Cancel();
            _cue?.Close();
            _runningApps?.Close();
        };
        // A mode change made while `_syncingBotMode` is false came from the user. It is marked
        // manual, and from then on the goal handler stops switching the mode itself.
        BotMode.SelectionChanged += (_, _) =>
        {
            if (!_syncingBotMode)
            {
                _botModeManual = true;
            }
        };
        BotGoal.TextChanged += (_, _) =>
        {
            // Switches to AI mode on its own only if the editor is open, the user has not picked a
            // mode, the mode is still local (index 0), an AI model is set up, and the typed goal
            // compiles to an intent that wants semantic AI.
            if (_botDraft is not null && !_botModeManual && !_syncingBotMode && BotMode.SelectedIndex == 0 &&
                _watchEngine.HasConfiguredAiModel &&
                RalnoTix.Windows.Models.WatchIntentSpec.Compile(BotGoal.Text.Trim(), _botDraft.TemplateId,
                        _botDraft.Template.Purpose).WantsSemanticAI)
            {
                // The sync flag keeps this change of `SelectedIndex` from being counted as a
                // manual choice.
                _syncingBotMode = true;
                BotMode.SelectedIndex = 1;
                BotConsent.IsChecked = true;
                _syncingBotMode = false;
            }
        };
        // A new blank helper starts from the "region" template with an empty name.
        BotSavedNew.Click += (_, _) =>
            EditBot(NewProfile(BotTemplate.Catalog.Single(t => t.Id == "region")) with { Name = "" });
        foreach (var id in new[] { "coding", "meeting", "interview", "messages" })
        {
            var template = BotTemplate.Catalog.Single(t => t.Id == id);
            var button = BotButton(template.Name, () => EditBot(NewProfile(template)));
            button.ToolTip = template.Purpose;
            BotRecommended.Children.Add(button);
        }

        // Group headings are picked by `t.Group`, so every group key must be 0, 1 or 2. Any other
        // key throws an index error.
        var names = new[] { "帮我看着", "有事叫我", "重要的帮我记下来" };
        foreach (var group in BotTemplate.Catalog.GroupBy(t => t.Group))
        {
            BotLibrary.Children.Add(BotText(names[group.Key], 16));
            var wrap = new WrapPanel();
            foreach (var template in group)
            {
                var button = BotButton(template.Name, () => EditBot(NewProfile(template)));
                button.ToolTip = template.Apps + " · " + template.Purpose;
                wrap.Children.Add(button);
            }

            BotLibrary.Children.Add(wrap);
        }
    }

    /// <summary>
    /// Saved profiles whose template is still in the catalog and compatible come first. A fresh
    /// profile follows for each compatible template, so one template can show up both as a saved
    /// helper and as a new one.
    /// </summary>
    private IEnumerable<BotProfile> MentionOptions() => _watchEngine.BotSnapshot().Profiles
        .Where(p => BotTemplate.Catalog.Any(t => t.Id == p.TemplateId && t.Compatible))
        .Concat(BotTemplate.Catalog.Where(t => t.Compatible).Select(NewProfile));

    private void OpenBotMentions(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var profile in MentionOptions())
        {
            var item = new System.Windows.Controls.MenuItem { Header = profile.Name, ToolTip = profile.Purpose };
            item.Click += (_, _) =>
            {
                // If the button's `Tag` holds a `TextBox`, the mention is put in front of that
                // box's text and the caret moves to the end. Otherwise the profile becomes the
                // preset for the editor's goal box.
                if (button.Tag is TextBox input)
                {
                    input.Text = "@" + profile.Name + " " + input.Text;
                    input.Focus();
                    input.CaretIndex = input.Text.Length;
                    return;
                }

                _preset = profile;
                MentionBot.Content = "@" + profile.Name;
                // The goal is filled only when it is empty once leading ASCII or full-width @
                // signs are removed. A lone "@" is therefore replaced by the profile's default
                // focus, or by its purpose if that is empty.
                if (string.IsNullOrWhiteSpace(BotGoal.Text.TrimStart('@', '＠')))
                {
                    BotGoal.Text = profile.DefaultFocus.Length > 0 ? profile.DefaultFocus : profile.Purpose;
                }

                BotGoal.Focus();
                BotGoal.CaretIndex = BotGoal.Text.Length;
            };
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    private BotProfile? ReadMention(ref string goal)
    {
        if (!goal.StartsWith('@') && !goal.StartsWith('＠'))
        {
            return null;
        }

        foreach (var profile in MentionOptions().OrderByDescending(p => p.Name.Length))
        {
            var names = new System.Collections.Generic.List<string> { profile.Name };
            // Aliases are added only while the profile still carries its template's name. A
            // renamed helper has to be mentioned by its full name.
            if (profile.Name == profile.Template.Name)
            {
                if (profile.Name.EndsWith("助手"))
                {
                    // A name ending in the two-character suffix is also matched without that
                    // suffix.
                    names.Add(profile.Name[..^2]);
                }

                // The coding template also answers to two fixed aliases.
                if (profile.TemplateId == "coding")
                {
                    names.AddRange(["Codex", "编程进度"]);
                }
            }

            foreach (var name in names.Where(n => n.Length > 0))
            {
                // Skips the single @ character, whether ASCII or full-width.
                var rest = goal[1..];
                if (!rest.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var left = rest[name.Length..];
                // The name must be followed by the end of the text, whitespace, or an ASCII or
                // full-width comma or colon. So "@Notesabc" does not match "Notes".
                if (left.Length > 0 && !char.IsWhiteSpace(left[0]) && !"，,:：".Contains(left[0]))
                {
                    continue;
                }

                // With "@Notes, fix bug", the goal becomes "fix bug". An empty remainder falls
                // back to the default focus, then to the purpose.
                goal = left.TrimStart(' ', '\t', '\n', '\r', '，', ',', ':', '：');
                if (goal.Length == 0)
                {
                    goal = profile.DefaultFocus.Length > 0 ? profile.DefaultFocus : profile.Purpose;
                }

                return profile;
            }
        }

        return null;
    }

    /// <summary>
    /// Asks for confirmation before removing the project named in `BotProject`. On success it
    /// clears that box and `_recordKey` and refreshes. Any exception is shown through `BotProblem`,
    /// and the fields are left unchanged.
    /// </summary>
    private void RemoveProject(object sender, RoutedEventArgs e)
    {
        var project = BotProject.Text.Trim();
        if (project.Length == 0)
        {
            return;
        }

        if (System.Windows.MessageBox.Show(this, $"删除项目「{project}」？保留所有对话，正在进行的关注会继续。", "Tally",
                System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try { _watchEngine.RemoveBotProject(project); BotProject.Text = ""; _recordKey = ""; RefreshBots(); }
        catch (Exception ex) { BotProblem(ex.Message); }
    }

    private async void RecommendBot(object sender, RoutedEventArgs e)
    {
        var goal = BotGoal.Text.Trim();
        // A lone @ sign opens the mention menu anchored on `MentionBot` and does nothing else.
        if (goal is "@" or "＠")
        {
            OpenBotMentions(MentionBot, e);
            return;
        }

        // A parsed mention becomes the preset, and the goal box is rewritten without the mention.
        if (ReadMention(ref goal) is { } mentioned)
        {
            _preset = mentioned;
            MentionBot.Content = "@" + mentioned.Name;
            BotGoal.Text = goal;
        }

        // Question-only mode applies only when no editor is open. The goal then goes to `AskOnly`,
        // and no profile is built.
        if (BotQuestionOnly.IsChecked == true && _botDraft is null)
        {
            await AskOnly(goal.Trim());
            return;
        }

        // A preset, whether just parsed or picked earlier from the menu, wins over any matching by
        // keyword.
        if (_preset is not null)
        {
            EditBot(_preset with { DefaultFocus = goal });
            return;
        }

        // Picks the first template where one of its '、'-separated app names, its first two name
        // characters or one of its terms appears in the goal. `t.Name[..2]` throws for a name
        // shorter than two characters.
        var template = BotTemplate.Catalog.FirstOrDefault(t =>
            t.Apps.Split('、').Any(app => goal.Contains(app, StringComparison.OrdinalIgnoreCase)) ||
            goal.Contains(t.Name[..2]) || t.Terms.Any(term => goal.Contains(term, StringComparison.OrdinalIgnoreCase)));
        // Fixed keywords are checked in this order and override that match. With none of them, the
        // matched template is used, or "region" if nothing matched.
        var id = goal.Contains("面试") ? "interview" : goal.Contains("纪要") ? "meeting" :
            goal.Contains("消息") ? "messages" :
            goal.Contains("会话") ? "coding" :
            template?.Id ?? "region";
        EditBot(NewProfile(BotTemplate.Catalog.Single(t => t.Id == id)));
    }

    private void EditBot(BotProfile p)
    {
        // Profiles whose template is missing or not compatible are refused with a message, and the
        // editor stays as it was.
        if (!BotTemplate.Catalog.Any(t => t.Id == p.TemplateId && t.Compatible))
        {
            BotProblem("当前版本不支持这个 Bot，请升级后再试。");
            return;
        }

        _selectedConversation = null;
        BotArchive.Visibility = Visibility.Collapsed;
        BotWelcome.Visibility = Visibility.Visible;
        if (_chat is not null || _asking is not null)
        {
            ResetQuestion();
        }

        BotQuestionOnly.IsChecked = false;
        BotQuestionOnly.IsEnabled = false;
        // Only the first element of each task-card tuple, the row, is used here, to hide every
        // card while editing.
        foreach (var (row, _, _, _, _, _, _) in _taskCards.Values)
        {
            row.Visibility = Visibility.Collapsed;
        }

        // Remember and consent always start unchecked. Only the semantic case below ticks consent
        // again.
        BotRemember.IsChecked = BotConsent.IsChecked = false;
        BotConsentText.Text = "允许所选模型处理本次画面、原话及资料 · " + PiModel.From(_settings.Current.Ai, p.Model).Name;
        // The advanced section opens by itself only for templates that support a threshold or a
        // spoken name.
        BotAdvanced.IsExpanded = p.Template.Supports("threshold") || p.Template.Supports("spokenName");
        if (p.DefaultFocus.Length > 0)
        {
            BotGoal.Text = p.DefaultFocus;
        }

        // Mentions stay disabled while the editor is open. `CloseBotEditor` turns them back on.
        MentionBot.IsEnabled = false;
        _botDraft = p;
        _botArea = p.Area;
        _botApps.Clear();
        _botApps.UnionWith(p.Apps);
        _botTargets.Clear();
        // The current target window is preselected if it is eligible and either the profile has no
        // app grants or its app is already granted. Its app is then added to the grants.
        if (_target is { } source && WatchEngine.BotEligible(source) &&
            (_botApps.Count == 0 || _botApps.Contains(source.BundleId)))
        {
            _botTargets.Add(source.Id);
            _botApps.Add(source.BundleId);
        }

        BotDescription.Text = p.Template.Name + "  ·  " + p.Template.Apps + "\n" + p.Template.Output;
        BotName.Text = p.Name;
        BotPurpose.Text = p.Purpose;
        BotKeyword.Text = p.Keyword;
        BotMetric.Visibility = p.Template.Supports("threshold") ? Visibility.Visible : Visibility.Collapsed;
        BotLimit.Text = p.Threshold?.ToString() ?? "";
        // A null or true `Below` selects index 1, and only false selects index 0.
        BotDirection.SelectedIndex = p.Below != false ? 1 : 0;
        BotScreen.IsChecked = p.Screen;
        BotAudio.IsChecked = p.Audio;
        BotPictures.IsChecked = p.Pictures;

        BotMic.IsChecked = p.Mic;
        BotNotify.IsChecked = p.Notify;
        BotShare.IsChecked = p.Share;
        // The intent is compiled from the profile's focus when it has one, otherwise from the goal
        // text now in the box.
        var intent = RalnoTix.Windows.Models.WatchIntentSpec.Compile(
            p.DefaultFocus.Length > 0 ? p.DefaultFocus : BotGoal.Text.Trim(), p.TemplateId, p.Template.Purpose);
        var semantic = p.Local && intent.WantsSemanticAI && _watchEngine.HasConfiguredAiModel;
        _botModeManual = false;
        _syncingBotMode = true;
        // A local profile that is not semantic gets index 0; semantic or "adaptive" gets 1;
        // anything else gets 2. A local profile whose goal wants semantic AI while a model is set
        // up gets index 1 with consent ticked.
        BotMode.SelectedIndex = p.Local && !semantic ? 0 : semantic || p.Mode == "adaptive" ? 1 : 2;
        if (semantic)
        {
            BotConsent.IsChecked = true;
        }

        _syncingBotMode = false;
        BotModel.Text = p.Model;
        BotSkill.Text = p.Skill;
        SetBotDocuments(p.Documents);
        BotEditor.Visibility = Visibility.Visible;
        // Runs after `_botDraft`, `_botApps` and `_botTargets` are set, because it builds its
        // lists from them.
        RefreshBotTargets();
        BotEditor.BringIntoView();
    }

    private async void PickBotWindow(object sender, RoutedEventArgs e)
    {
        if (!CanUseApp || sender is not Button source)
        {
            return;
        }

        // Windows are listed on a thread-pool task. After the await, nothing is done if the button
        // is no longer visible.
        var windows = await System.Threading.Tasks.Task.Run(() => WatchEngine.EnumerateCandidateWindows(Array.Empty<ulong>()));
        if (!source.IsVisible)
        {
            return;
        }

        var menu = new ContextMenu { PlacementTarget = source, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var info in windows.OrderBy(w => w.AppName).ThenBy(w => w.Title))
        {
            // A temporary session is built only to test eligibility. Ineligible windows get no
            // menu item.
            var candidate = new PinSession
            {
                WindowHandle = info.WindowId, BundleId = info.BundleId, AppName = info.AppName,
                Title = info.Title
            };
            if (!WatchEngine.BotEligible(candidate))
            {
                continue;
            }

            var item = new System.Windows.Controls.MenuItem
                { Header = info.AppName + " · " + info.Title, MaxWidth = 580 };
            item.Click += (_, _) =>
            {
                // Pins the window in background mode. Observation-only pins are tracked so
                // `CloseBotEditor` can release them.
                var pin = _watchEngine.PinWindow(info.WindowId, info.AppName, info.Title, info.BundleId,
                    PinDisplayMode.Background, true);
                if (pin.ObservationOnly)
                {
                    _draftSources.Add(pin);
                }

                var key = CurrentWindow(pin.BundleId, pin.WindowHandle);
                if (key is not null)
                {
                    _draftWindows[pin.Id] = key;
                }

                RefreshPinsView();
                _target = pin;
                // With no editor open, picking a window goes to the helpers view for that pin
                // instead of changing a draft.
                if (_botDraft is null)
                {
                    NavigateToBots(pin.Id);
                    return;
                }

                // Targets stay within one app: picking a window of another app clears the earlier
                // targets, while the earlier app grants stay.
                if (_activePins.Any(p => _botTargets.Contains(p.Id) && p.BundleId != pin.BundleId))
                {
                    _botTargets.Clear();
                }

                _botTargets.Add(pin.Id);
                _botApps.Add(pin.BundleId);
                RefreshBotTargets();
            };
            menu.Items.Add(item);
        }

        // An empty menu means no eligible window was found, so a message is shown instead.
        if (menu.Items.Count == 0)
        {
            BotProblem("未找到可用应用窗口，请打开应用后重试。");
            return;
        }

        menu.IsOpen = true;
    }

    private void RefreshBotTargets()
    {
        // Targets are first cut down to eligible pins that are still active, so closed or
        // ineligible pins drop out.
        var available = _activePins.Where(WatchEngine.BotEligible).ToArray();
        _botTargets.IntersectWith(available.Select(p => p.Id));
        BotWindows.Children.Clear();
        BotGrants.Children.Clear();
        // Offers windows that have a bundle id, are not the dock's own app and are not pinned yet.
        // Clicking one pins it and adds it as a target.
        foreach (var live in _offeredWindows.Where(o => o.Window.BundleId.Length > 0 && o.Window.BundleId != _dockBundleId &&
                     !available.Any(p => p.BundleId == o.Window.BundleId && p.WindowHandle == o.Window.WindowId)).ToArray())
        {
            BotWindows.Children.Add(BotButton("＋ " + live.Window.Title, () =>
            {
                var pin = _watchEngine.PinWindow(live.Window.WindowId, live.Window.AppName,
                    live.Window.Title, live.Window.BundleId);
                if (pin.ObservationOnly)
                {
                    _draftSources.Add(pin);
                }

                if (CurrentWindow(pin.BundleId, pin.WindowHandle) is { } key)
                {
                    _draftWindows[pin.Id] = key;
                }

                RefreshPinsView();
                _botTargets.Add(pin.Id);
                _botApps.Add(pin.BundleId);
                RefreshBotTargets();
            }));
        }

        // The hint appears only when there are no pinned windows and no offered windows.
        if (available.Length == 0 && _offeredWindows.Length == 0)
        {
            BotWindows.Children.Add(BotText("请先添加应用窗口。不支持整屏，浏览器标题变化时会中断。", 14));
        }
        foreach (var p in available)
        {
            var box = new System.Windows.Controls.CheckBox
            {
                Content = p.AppName + " · " + p.Title, IsChecked = _botTargets.Contains(p.Id),
                Margin = new System.Windows.Thickness(0, 4, 0, 4)
            };
            // Checking a box adds both the target and its app grant. Unchecking removes only the
            // target, and the grant stays until its own remove button is used.
            box.Click += (_, _) =>
            {
                if (box.IsChecked == true)
                {
                    _botTargets.Add(p.Id); _botApps.Add(p.BundleId);
                }
                else
                {
                    _botTargets.Remove(p.Id);
                }

                RefreshBotTargets();
            };
            BotWindows.Children.Add(box);
        }

        // One remove button per granted app. Removing a grant does not drop targets of that app.
        foreach (var app in _botApps)
        {
            BotGrants.Children.Add(BotButton("移除授权 · " + app, () => { _botApps.Remove(app); RefreshBotTargets(); }));
        }

        ShowBotPreview();
    }

    /// <summary>
    /// Needs an open editor (`_botDraft` not null). The record is copied with the current goal as
    /// its focus, and then each field is taken from the controls.
    /// </summary>
    private BotProfile BotValues()
    {
        var p = _botDraft! with { DefaultFocus = BotGoal.Text.Trim() };
        p.Name = BotName.Text.Trim();
        p.Purpose = BotPurpose.Text;
        p.Keyword = BotKeyword.Text.Trim();
        p.Model = BotModel.Text.Trim();
        p.Skill = BotSkill.Text;
        p.Screen = BotScreen.IsChecked == true;
        p.Audio = BotAudio.IsChecked == true;
        // Pictures count only with screen capture on, and the microphone only with audio on,
        // whatever their own boxes show.
        p.Pictures = BotScreen.IsChecked == true && BotPictures.IsChecked == true;
        p.Mic = BotAudio.IsChecked == true && BotMic.IsChecked == true;
        p.Notify = BotNotify.IsChecked == true;
        p.Share = BotShare.IsChecked == true;
        p.Below = BotDirection.SelectedIndex == 1;
        // Text that does not parse as a number clears the threshold.
        p.Threshold = double.TryParse(BotLimit.Text, out var value) ? value : null;
        p.Apps = _botApps.ToArray();
        // The mode index maps in order to local, adaptive and realtime. An index outside 0–2
        // throws.
        p.Mode = new[] { "local", "adaptive", "realtime" }[BotMode.SelectedIndex];
        p.Documents = _botDocuments;
        p.Area = _botArea;
        return p;
    }

    /// <summary>
    /// The null checks cover this handler running before those controls exist. Every mode change
    /// unchecks consent, and local mode hides both the AI section and consent.
    /// </summary>
    private void BotModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BotAI is not null)
        {
            BotAI.Visibility = BotMode.SelectedIndex == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        if (BotConsent is not null)
        {
            BotConsent.IsChecked = false;
            BotConsent.Visibility = BotMode.SelectedIndex == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Returns the window to its non-editing state and releases the observation-only pins gathered
    /// during this session before forgetting them.
    /// </summary>
    private void CloseBotEditor(object sender, RoutedEventArgs e)
    {
        BotQuestionOnly.IsEnabled = true;
        MentionBot.IsEnabled = true;
        _draftWindows.Clear();
        _offeredWindows = [];
        _botDraft = null;
        BotEditor.Visibility = Visibility.Collapsed;
        BotImage.Source = null;
        _watchEngine.ReleaseBotSources(_draftSources);
        _draftSources.Clear();
        BotGoal.Clear();
    }

    /// <summary>
    /// Opens a new draft from the current editor values, made reusable, with a copy suffix added to
    /// the name.
    /// </summary>
    private void DuplicateBot(object sender, RoutedEventArgs e)
        => EditBot(BotValues().ReusableCopy() with { Name = BotName.Text + " · 副本" });

    /// <summary>
    /// Saving and deleting both go through `StoreBot`, and the flag says whether to delete.
    /// </summary>
    private void SaveBot(object sender, RoutedEventArgs e) => StoreBot(false);

    private void DeleteBot(object sender, RoutedEventArgs e) => StoreBot(true);
}
