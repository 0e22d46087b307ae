/*
 * Builds the task cards shown on the home list and in the history list, the per-task settings
 * modal, and the removal of server history records. TaskRow assembles one card from a grid of
 * thumbnail, metadata chips, error text and action buttons, and the history flag switches between
 * two layouts. DeleteHistory asks for confirmation and then hands off to DeleteHistoryRecords.
 * That method holds the deletingHistory flag and a session operation token while the API call
 * runs, and rebuilds the list before and after the call. Configure builds a modal whose closures
 * share one draft of parameters and output settings, and OutputControls hands back a callback so
 * the modal can switch WebP on or off as the scale changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brivizo;

public partial class MainWindow
{
    /// <summary>
    /// History rows reserve a 25 px leading column for the selection checkbox, a 76 px thumbnail
    /// column, a text column, and three trailing action columns; home rows collapse column 0 to
    /// zero width and widen the thumbnail column to 94 px.
    /// </summary>
    Border TaskRow(ImageTask task, bool history, CheckBox selection = null)
    {
        var grid = new Grid();
        foreach (var width in new GridLength[]
        {
            new(history ? 25 : 0),
            new(history ? 76 : 94),
            new(1, GridUnitType.Star)
        })
            grid.ColumnDefinitions.Add(new() { Width = width });
        if (history)
        {
            // SharedSizeGroup lets the delete and primary button columns line up across all
            // history rows when an ancestor enables a shared size scope.
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto, SharedSizeGroup = "HistoryDelete" });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto, SharedSizeGroup = "HistoryPrimary" });
            // Column 5 holds the reveal-folder button and keeps its 38 px even when the row has
            // none, so rows stay aligned.
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(38) });
        }
        // No column is set, so the checkbox lands in column 0.
        if (selection != null)
            grid.Children.Add(selection);
        // The square thumbnail (64 or 80 px) fits inside its 76 or 94 px column.
        int size = history ? 64 : 80;
        var box = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new(9),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        RenderOptions.SetBitmapScalingMode(box, BitmapScalingMode.HighQuality);
        var placeholder = new VectorIcon("photos", 28)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Dynamic resource lets the row repaint with the theme instead
        // of keeping a brush captured at construction.
        placeholder.SetResourceReference(VectorIcon.ForegroundProperty, "MutedText");
        // The thumbnail grid stacks the placeholder, a hidden loader Image and the optional badge;
        // the picture itself is painted by the box's ImageBrush background.
        var thumbnail = new Grid();
        box.Child = thumbnail;
        thumbnail.Children.Add(placeholder);
        var brush = new ImageBrush { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center };
        // The collapsed loader only receives the decoded Source; Show then copies that Source into
        // the brush.
        var loader = new Image { Visibility = Visibility.Collapsed };
        box.Background = brush;
        thumbnail.Children.Add(loader);
        // The loaded image fills the box and takes the placeholder's place.
        void Show()
        {
            brush.ImageSource = loader.Source;
            placeholder.Visibility = Visibility.Collapsed;
        }
        // Only absolute https sources use the remote loader, keyed by ServerId when present
        // (ServerId 42 gives "server:42:preview128:v1", otherwise null); relative paths, file
        // paths and http go to LoadLocalThumbnail.
        if (Uri.TryCreate(task.Source, UriKind.Absolute, out var remote) && remote.Scheme == "https")
            LoadThumbnail(loader, remote, task.ServerId == null ? null : $"server:{task.ServerId}:preview128:v1", Show);
        else
            LoadLocalThumbnail(loader, task, Show);
        // badge stays null in history rows and whenever TaskOverlayText returns null;
        // TaskProgressTrack receives it either way.
        TextBlock badge = null;
        if (!history)
        {
            var overlay = TaskOverlayText(task);
            if (overlay != null)
            {
                badge = new()
                {
                    Text = overlay,
                    Foreground = Brushes.White,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // A black backing at alpha 156 of 255, with the box's corner radius, keeps the
                // white badge text readable over the picture.
                thumbnail.Children.Add(new Border
                {
                    Child = badge,
                    Padding = new(4),
                    CornerRadius = new(9),
                    Background = new SolidColorBrush(Color.FromArgb(156, 0, 0, 0))
                });
            }
        }
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        var content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, history ? 12 : 0, 0)
        };
        if (!history)
        {
            var progress = TaskProgressTrack(task, badge);
            progress.Margin = new(0, 0, 0, 7);
            content.Children.Add(progress);
        }
        // Zero or negative dimensions hide the size chips instead of showing "0×0px".
        bool sizeKnown = task.Width > 0 && task.Height > 0;
        string sourceText = $"{task.Width}×{task.Height}px";
        string settingText = $"{task.Parameters.Scale}× · {ParameterLine(task)}";
        // The products are computed in long so that a large dimension times the scale cannot
        // overflow int; for example, 1920×1080 at scale 4 gives "7680×4320px".
        string targetText = $"{(long)task.Width*task.Parameters.Scale}×{(long)task.Height*task.Parameters.Scale}px";
        if (history)
        {
            content.Children.Add(Caption(task.Name, "TextColor", true));
            var metadata = new DockPanel();
            // Leading chips dock left; the setting chip is added last without a dock, so the
            // DockPanel's last child takes the remaining width, aligned left.
            void AddLeadingChip(Border chip)
            {
                DockPanel.SetDock(chip, Dock.Left);
                metadata.Children.Add(chip);
            }
            if (sizeKnown)
                AddLeadingChip(TaskChip(sourceText, double.PositiveInfinity, sourceText + " → " + targetText));
            if (task.Bytes > 0)
                AddLeadingChip(TaskChip(FileSizeText(task.Bytes), double.PositiveInfinity));
            var setting = TaskChip(settingText, double.PositiveInfinity);
            setting.HorizontalAlignment = HorizontalAlignment.Left;
            metadata.Children.Add(setting);
            content.Children.Add(metadata);
            // The footer joins the local creation time, the translated title and a saved marker
            // when Saved is set, and turns red for failed tasks.
            content.Children.Add(Caption(Localization.FormatDateTime(task.Created.LocalDateTime) + " · " + L.T(task.Title) + (task.Saved != null ? " · " + L.T("已保存") : ""), task.State == TaskState.Failed ? "Danger" : "MutedText", false));
        }
        else
        {
            var metadata = new WrapPanel();
            if (sizeKnown)
                metadata.Children.Add(TaskChip(sourceText, double.PositiveInfinity, $"{sourceText} → {targetText} · {settingText}"));
            if (task.Bytes > 0)
                metadata.Children.Add(TaskChip(FileSizeText(task.Bytes), double.PositiveInfinity));
            metadata.Children.Add(TaskChip(task.Name, 240));
            content.Children.Add(metadata);
        }
        // Errors of local tasks pass through MaskEngineNames before display; errors of online
        // tasks are shown unchanged.
        var errorText = task.Local && task.Error != null
            ? SupportReport.MaskEngineNames(task.Error)
            : task.Error;
        if (errorText != null)
        {
            var message = Caption(errorText, "Danger", false);
            message.TextWrapping = TextWrapping.Wrap;
            // Caps the wrapped error at 37 px so a long message cannot stretch the row.
            message.MaxHeight = 37;
            if (task.ShowsOnlineLimitUpgrade)
                content.Children.Add(LimitUpgrade(message));
            else
                content.Children.Add(message);
        }
        Grid.SetColumn(content, 2);
        grid.Children.Add(content);
        var actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // Home rows gather their actions below the text; history rows give each action its own
        // column. A brush key colours the action.
        void AddAction(Button button, string? brushKey, int column)
        {
            if (brushKey != null)
                button.SetResourceReference(ForegroundProperty, brushKey);
            button.VerticalAlignment = VerticalAlignment.Center;
            if (!history)
            {
                button.Margin = new(0, 0, 8, 0);
                actions.Children.Add(button);
                return;
            }
            button.Margin = new(4, 0, 0, 0);
            Grid.SetColumn(button, column);
            grid.Children.Add(button);
        }
        // Ready opens Configure, Complete saves, and Failed, Interrupted and Cancelled either
        // re-add through Choose (no ServerId and unknown size, so there is nothing to retry) or
        // retry. Uncertain opens the record check, and any other state has no primary action.
        Button primary = task.State switch
        {
            TaskState.Ready => Button("放大", () => Configure(task), false, "home"),
            TaskState.Complete => Button(history ? "下载" : TaskDownloadCaption(task), () => SaveOne(task), false, "download"),
            TaskState.Failed or TaskState.Interrupted or TaskState.Cancelled => task.ServerId == null && (task.Width <= 0 || task.Height <= 0) ? Button("重新添加", Choose) : Button("重试", () => _ = Retry([task]), false, "retry"),
            TaskState.Uncertain => Button("核对记录", () => ChooseRecords([task])),
            _ => null
        };
        // On home rows the primary button is appended first, so the order reads primary, reveal,
        // remove.
        if (!history && primary != null)
            AddAction(primary, task.State == TaskState.Ready || task.State == TaskState.Complete ? "TaskAction" : null, 0);
        // Completed home rows use a compact trash icon; every other row gets a labelled delete
        // button.
        var remove = !history && task.State == TaskState.Complete
            ? IconButton("删除", "trash", () => RemoveHomeTask(task))
            : Button("删除", () => RemoveHomeTask(task), false, "trash");
        // Putting the task name in the automation name tells apart the many delete buttons a
        // screen reader meets in a list.
        AutomationProperties.SetName(remove, L.T("删除 {0}", task.Name));
        // The state is read once at build, so DeleteHistoryRecords calls FillHistory after each
        // flag change to rebuild rows with the button enabled or disabled.
        if (history)
            remove.IsEnabled = !deletingHistory;
        if (history)
            AddAction(remove, "TaskRemove", 3);
        if (history && primary != null)
            AddAction(primary, task.State == TaskState.Complete ? "TaskAction" : null, 4);
        if (task.State == TaskState.Complete && task.Saved != null)
            AddAction(IconButton("显示已保存文件", "folder", () => Reveal(task)), null, 5);
        if (!history)
        {
            // Remove goes last on home rows and takes the danger colour except on completed rows,
            // whose icon button stays uncoloured.
            AddAction(remove, task.State == TaskState.Complete ? null : "TaskRemove", 0);
            content.Children.Add(actions);
        }
        var card = new Border
        {
            Child = grid,
            Padding = new(12),
            Margin = new(0, 0, 0, history ? 8 : 12),
            CornerRadius = new(11),
            BorderThickness = new(1)
        };
        card.SetResourceReference(Border.BorderBrushProperty, "FieldBorder");
        // The selection highlight reflects selected at build time; a change in selection shows
        // only after the row is rebuilt.
        card.SetResourceReference(Border.BackgroundProperty, history && selected.Contains(task.Id) ? "SelectionBackground" : history ? "ControlBackground" : "PageBackground");
        UIInteraction.SetFeedback(card, InteractionFeedback.Row);
        return card;
    }

    /// <summary>
    /// An async void entry point: it ignores the call while a delete is running, shows a toast
    /// while syncing, and otherwise asks before deleting server records, keeping local originals
    /// and saved files.
    /// </summary>
    async void DeleteHistory(List<ImageTask> tasks)
    {
        if (deletingHistory)
            return;
        if (syncing)
        {
            ShowToast("正在同步账户…", NoticeKind.Info, null, "history");
            return;
        }
        if (MessageBox.Show(this, L.T("将从服务器删除所选放大记录，本机原图和已保存文件会保留。"),
            L.T("删除所选记录？"), MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            return;
        await DeleteHistoryRecords(tasks);
    }

    async Task DeleteHistoryRecords(List<ImageTask> tasks)
    {
        // The guards are checked again because state can change while the confirmation dialog is
        // open; a skip here is logged rather than shown.
        if (account == null || deletingHistory || syncing)
        {
            BuildInfo.WriteLog("sync.log", $"delete skipped account={account != null} deleting={deletingHistory} syncing={syncing}");
            return;
        }
        // Only tasks still in OnlineHistory are sent, matched by Id; selecting three rows when one
        // has left OnlineHistory sends two server ids.
        var ids = tasks.Select(task => task.Id).ToHashSet();
        var targets = OnlineHistory.Where(task => ids.Contains(task.Id)).ToList();
        if (targets.Count == 0)
        {
            BuildInfo.WriteLog("sync.log", "delete skipped no visible server records");
            return;
        }
        // A null token means no operation may start now, and nothing has been changed yet; a
        // non-null token is released in the finally block.
        var token = Operation();
        if (token == null)
            return;
        var serverIDs = targets.Select(task => task.ServerId).ToArray();
        // The flag is set and the list rebuilt before the await, so every history delete button is
        // disabled during the request.
        deletingHistory = true;
        FillHistory();
        try
        {
            bool deleted = false;
            try
            {
                BuildInfo.WriteLog("sync.log", $"delete start count={serverIDs.Length}");
                var message = await api.DeleteHistory(serverIDs, account?.Username);
                BuildInfo.WriteLog("sync.log", "delete response=" + message);
                // These steps run only after the API call returns without throwing, so a failure
                // leaves the cache, the selection and the notice as they were.
                remoteHistory.Remove(serverIDs);
                selected.ExceptWith(targets.Select(task => task.Id));
                ClearPageNotice("history", "操作未完成");
                deleted = true;
                // Deleted records that were still waiting locally are cancelled and dropped from
                // home; the library is saved only when at least one changed.
                var queued = targets.Where(task => task.State == TaskState.Waiting).ToList();
                foreach (var task in queued)
                {
                    task.InHome = false;
                    task.State = TaskState.Cancelled;
                    task.Error = null;
                }
                if (queued.Count > 0)
                    library.Save();
            }
            catch (Exception error)
            {
                BuildInfo.WriteLog("sync.log", $"delete failed: {error}");
                // An expired session is handled by HandleExpiredSession; any other error shows on
                // the history page, and deleted stays false.
                if (!HandleExpiredSession(error))
                    ShowPageError("操作未完成：" + error.Message, "history");
            }
            // The flag is cleared before rebuilding so the new rows show delete enabled; a refresh
            // runs after a success or when refreshPending is set.
            deletingHistory = false;
            if (deleted)
                FillHistory();
            if (deleted || refreshPending)
                await RefreshOnlineHistory();
        }
        finally
        {
            // Repeats the cleanup so that an exception from the refresh or rebuild still clears
            // the flag, releases the token and redraws.
            deletingHistory = false;
            sessionGate.EndOperation(token.Value);
            FillHistory();
        }
    }


    void Configure(ImageTask task)
    {
        // Opens only for a Ready task that is still on the home list, and not while the session is
        // changing.
        if (sessionGate.Changing || !library.Home.Contains(task) || task.State != TaskState.Ready)
            return;
        PrepareModal(580);
        // Task settings start from the user's current defaults.
        var defaults = ConfigurationDefaults();
        var draft = defaults.Parameters;
        var output = defaults.Output;
        // below is the library's list of tasks from Below(task.Id), used by the batch button.
        var below = library.Below(task.Id).ToList();
        var header = new DockPanel { Margin = new(0, 0, 0, 16) };
        var close = IconButton("关闭", "close", CloseOverlay);
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(Caption(task.Name, "TextColor", true));
        ModalBody.Children.Add(header);
        ModalBody.Children.Add(Text("图片类型", bold: true));
        ModalBody.Children.Add(Segments(["卡通 / 插画", "照片"], draft.Style == "art" ? 0 : 1, chosen =>
        {
            // Each callback replaces draft with a record copy; the closures share the variable, so
            // Start reads the latest choice when clicked.
            draft = draft with { Style = chosen == 0 ? "art" : "photo" };
            return true;
        }));
        var settingHeader = new DockPanel { Margin = new(0, 14, 0, 0) };
        const int scaleLimit = 8;
        // If 8× is out of reach, an offline account without an active online plan is offered a
        // refresh and everyone else an upgrade.
        if (!CanChooseScale(scaleLimit))
        {
            var upgrade = !Local && account?.Offline() == true && account.OnlinePlanActive == false
                ? Button("刷新账户", () => _ = Sync())
                : Button("升级", () => OpenPricePage(), false, "upgrade");
            upgrade.SetResourceReference(BackgroundProperty, "UpgradeFill");
            upgrade.SetResourceReference(ForegroundProperty, "UpgradeText");
            upgrade.BorderThickness = new(0);
            upgrade.Height = upgrade.MinHeight = 32;
            DockPanel.SetDock(upgrade, Dock.Right);
            settingHeader.Children.Add(upgrade);
        }
        settingHeader.Children.Add(Text("放大倍数", bold: true));
        ModalBody.Children.Add(settingHeader);
        // Placeholder text; UpdateEstimate replaces it before the modal is shown.
        var caption = Caption("消耗 2 积分", "MutedText", false);
        var start = Button("开始放大", () => { MarkAction("放大任务"); CloseOverlay(); Enqueue([task], draft, output); }, true, "home");
        start.IsDefault = true;
        start.Height = start.MinHeight = 40;
        var batch = Button("批量放大下面的照片", () =>
        {
            // Checked again at click time because the scale may have changed since the modal
            // opened.
            if (!CanChooseScale(draft.Scale))
            {
                OpenPricePage();
                return;
            }
            MarkAction("批量放大");
            // Editing a source opens settings first; Start then
            // applies this already-chosen configuration to the rest.
            for (int index = below.IndexOf(task) + 1; index < below.Count; index++)
            {
                below[index].InHome = true;
                below[index].ChildScale = null;
            }
            CloseOverlay();
            Enqueue(below, draft, output);
        });
        batch.Background = Brushes.Transparent;
        batch.BorderThickness = new(0);
        // A no-op until OutputControls registers the real switch, so UpdateEstimate never calls a
        // null delegate.
        Action<bool> applyWebPState = _ => { };
        var values = new[] { 2, 4, 8, 16 };
        // The callback's return value reports whether the new scale is allowed; a draft scale
        // outside the list gives index -1.
        var scale = Segments(values.Select(value => value + "×").ToArray(), Array.IndexOf(values, draft.Scale), index =>
        {
            draft = draft with { Scale = values[index] };
            UpdateEstimate();
            return CanChooseScale(draft.Scale);
        });
        // Disables each scale the account cannot choose; this relies on Segments producing one
        // RadioButton per value, in order.
        for (int index = 0; index < values.Length; index++)
        {
            var option = (RadioButton)scale.Children[index];
            option.IsEnabled = CanChooseScale(values[index]);
        }
        ModalBody.Children.Add(scale);
        ModalBody.Children.Add(caption);
        var noiseLabel = Text("降噪程度", bold: true);
        noiseLabel.Margin = new(0, 18, 0, 6);
        ModalBody.Children.Add(noiseLabel);
        // Noise runs from -1 to 3 and maps to segment index Noise + 1, so "无" (index 0) stores -1.
        ModalBody.Children.Add(Segments(["无", "低", "中", "高", "最高"], draft.Noise + 1, chosen =>
        {
            draft = draft with { Noise = chosen - 1 };
            return true;
        }));
        // OutputControls passes in its WebP switch, which is stored and applied at once; each
        // output change updates the estimate, which checks WebP again for the current scale.
        var result = OutputControls(output, registration =>
        {
            applyWebPState = registration;
            applyWebPState(CanSaveWebP(output));
        }, changed => { output = changed; UpdateEstimate(); });
        ((FrameworkElement)result).Margin = new(0, 18, 0, 0);
        ModalBody.Children.Add(result);
        var actions = new DockPanel { LastChildFill = false, Margin = new(0, 18, 0, 0) };
        DockPanel.SetDock(start, Dock.Right);
        actions.Children.Add(start);
        // The batch button appears only when below holds more than one task.
        if (below.Count > 1)
            actions.Children.Add(batch);
        ModalBody.Children.Add(actions);
        UpdateEstimate();
        Overlay.Visibility = Visibility.Visible;

        // WebP is offered while the enlarged image stays within its size limit.
        bool CanSaveWebP(OutputSettings settings) =>
            !OutputLimits.ExceedsWebP(task.Width, task.Height, draft.Scale, settings with { Format = "webp" });

        // Online runs spend credits by scale; offline runs spend none.
        void UpdateEstimate()
        {
            // The credit cost comes from draft.Credits and is hidden in local mode.
            caption.Text = L.T("消耗 {0} 积分", draft.Credits);
            caption.Visibility = Local ? Visibility.Collapsed : Visibility.Visible;
            applyWebPState(CanSaveWebP(output));
        }
    }

    /// <summary>
    /// Keeps its own copy of the settings and passes the whole record to change after every edit;
    /// registerWebPState receives the function that enables or disables WebP.
    /// </summary>
    UIElement OutputControls(OutputSettings initial, Action<Action<bool>> registerWebPState, Action<OutputSettings> change)
    {
        var draft = initial;
        var panel = new StackPanel();
        panel.Children.Add(Text("输出格式", bold: true));
        string[] formats = ["original", "webp", "jpg", "png"];
        // An unknown initial format gives IndexOf -1, which Math.Max clamps to the "默认" (original)
        // segment.
        var choices = Segments(["默认", "WebP", "JPG", "PNG"], Math.Max(0, Array.IndexOf(formats, initial.Format)), index =>
        {
            draft = draft with { Format = formats[index] };
            change(draft);
            return true;
        });
        panel.Children.Add(choices);
        var exportHint = Text("WebP 最大支持 16383 像素，请选择 PNG 或 JPG");
        exportHint.TextWrapping = TextWrapping.Wrap;
        exportHint.Margin = new(0, 6, 0, 0);
        exportHint.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
        exportHint.Visibility = Visibility.Collapsed;
        panel.Children.Add(exportHint);
        int webpIndex = Array.IndexOf(formats, "webp");
        registerWebPState(allowed =>
        {
            ((RadioButton)choices.Children[webpIndex]).IsEnabled = allowed;
            exportHint.Visibility = allowed ? Visibility.Collapsed : Visibility.Visible;
            // If WebP becomes disallowed while selected, the format falls back to original, that
            // segment is checked, and the change is reported.
            if (!allowed && draft.Format == "webp")
            {
                draft = draft with { Format = "original" };
                ((RadioButton)choices.Children[Array.IndexOf(formats, "original")]).IsChecked = true;
                change(draft);
            }
        });
        var dpi = new CheckBox
        {
            Content = "300 DPI",
            IsChecked = initial.Dpi300,
            Margin = new(0, 12, 0, 0),
            MinHeight = 24
        };
        // Click fires only on user toggles, and the new value is read from IsChecked.
        dpi.Click += (_, _) => { draft = draft with { Dpi300 = dpi.IsChecked == true }; change(draft); };
        panel.Children.Add(dpi);
        return panel;
    }

    /// <summary>
    /// Sets the window's XML language from the current culture's IETF tag and picks the UI font for
    /// the current language, using DefaultUiFont when none is listed.
    /// </summary>
    void ApplyTextLanguage()
    {
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(Localization.Culture.IetfLanguageTag);
        FontFamily = EastAsianUiFonts.GetValueOrDefault(Localization.Current, DefaultUiFont);
    }
}
