/*
 * Runs a tray-resident WPF client that keeps a wallpaper library, rotates the desktop wallpaper
 * either on an interval or at listed clock times, and drives scheduled shutdown plans through a
 * PowerEngine. Settings load from a JSON store into one shared AppState that handlers change and
 * then persist through Save. A one-second dispatcher timer calls Tick, which detects clock jumps,
 * lets the engine advance plans, shows a reminder while a shutdown is pending, and triggers
 * rotation. A failed Save halts scheduling for the rest of the session. Main builds the window
 * first, then shows it and loads content on Startup.
 */
using System.Windows;

namespace Shijing;

public partial class MainWindow : Window
{
    /// <summary>
    /// The state object is shared by the UI handlers and the engine, which receives it at
    /// construction, so changes made here are what the engine sees on its next call.
    /// </summary>
    readonly string root; readonly StateStore store; readonly AppState state; readonly PowerEngine engine; readonly ContentService content;
    readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// ready stops FilterChanged from re-rendering while LoadSettings fills the controls; exiting
    /// lets the Closing handler allow a real close; rotating keeps a second rotation from starting
    /// while an awaited one is still running across ticks.
    /// </summary>
    readonly System.Windows.Forms.NotifyIcon tray; readonly bool simulation; ReminderWindow? reminder; bool ready, exiting, rotating;
    /// <summary>
    /// One permit only; ApplyWallpaper waits with a zero timeout, so a concurrent apply is dropped
    /// rather than queued.
    /// </summary>
    readonly SemaphoreSlim applyLock = new(1, 1);
    /// <summary>
    /// lastTick, lastWall and lastZone are the previous tick's readings that Tick compares against
    /// to detect sleep, clock changes or a time zone switch.
    /// </summary>
    bool persistenceFault; bool offline; int previewVersion; long lastTick = Environment.TickCount64; DateTimeOffset lastWall = DateTimeOffset.Now; string lastZone = TimeZoneInfo.Local.Id;
    /// <summary>
    /// nextRotation is a TickCount64 deadline in milliseconds for interval mode; rotationSlot
    /// records the minute already used in clock-time mode; displayMinute limits plan re-rendering
    /// to once per minute.
    /// </summary>
    long nextRotation; string rotationSlot = ""; string displayMinute = "";
    public MainWindow(bool simulation)
    {
        this.simulation = simulation;
        // Simulation mode uses its own data folder, so test runs never read or write the normal
        // settings.
        root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), simulation ? "ShijingWallpaper-Simulation" : "ShijingWallpaper");
        Directory.CreateDirectory(root); store = new(Path.Combine(root, "settings.json"));
        // A load failure aborts construction with an IOException; Main catches it, shows the
        // message and exits with code 1 before any plan can run.
        try { state = store.Load(); }
        catch { throw new IOException("配置文件损坏。请备份数据目录，并从 settings.json.bak 恢复；已停止启动以避免误触发计划。"); }
        // Recover runs with the current time before any UI or timer exists.
        content = new(root); engine = new(state); engine.Recover(DateTimeOffset.Now);
        InitializeComponent(); if (simulation) ModeLabel.Text = "模拟模式 · 不换壁纸、不关机";
        tray = new() { Icon = System.Drawing.SystemIcons.Application, Visible = true, Text = "拾景壁纸" };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("打开拾景壁纸", null, (_, _) => Dispatcher.Invoke(ShowMain));
        menu.Items.Add("下一张壁纸", null, async (_, _) => await NextWallpaper());
        // Besides flipping the flag, this syncs the checkbox and restarts the interval countdown
        // from now.
        menu.Items.Add("暂停 / 恢复自动切换", null, (_, _) => { state.RotationEnabled = !state.RotationEnabled; RotateEnabled.IsChecked = state.RotationEnabled; ResetRotation(); Save(); Tell(state.RotationEnabled ? "自动切换已恢复" : "自动切换已暂停"); });
        // Only the master switch is turned off; the plans themselves stay enabled.
        menu.Items.Add("暂停全部关机计划", null, (_, _) => { state.PowerEnabled = false; PowerEnabled.IsChecked = false; engine.Finish("cancelled"); CloseReminder(); Save(); RenderPlans(); });
        menu.Items.Add("退出", null, (_, _) => Dispatcher.Invoke(ExitApp));
        tray.ContextMenuStrip = menu; tray.DoubleClick += (_, _) => ShowMain();
        // Closing the window only hides it to the tray; the close goes through only after ExitApp
        // or SmokeTest sets exiting.
        Closing += (_, e) => { if (!exiting) { e.Cancel = true; Hide(); tray.ShowBalloonTip(2000, "拾景壁纸", "正在托盘运行；右键托盘可完全退出。", System.Windows.Forms.ToolTipIcon.Info); } };
        // The timer is stopped first so no Tick runs against the disposed content service or lock.
        Closed += (_, _) => { timer.Stop(); tray.Dispose(); content.Dispose(); applyLock.Dispose(); };
        // ready is set only after LoadSettings, and the immediate Save writes out whatever Recover
        // changed in the loaded state.
        LoadSettings(); ready = true; RenderLibrary(); RenderPlans(); Save(); ResetRotation();
        timer.Tick += Tick; timer.Start();
    }

    /// <summary>
    /// Seeds bundled images, then either runs the smoke test after the window reaches Loaded
    /// priority (so it has laid out), or fetches the online catalog.
    /// </summary>
    public async Task InitializeContentAsync(bool smokeTest = false)
    {
        SeedLocal(); RenderLibrary();
        if (smokeTest) { await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded); await SmokeTest(); return; }
        await RefreshCatalog();
    }

    /// <summary>
    /// Logs into state but doesn't persist; callers Save separately.
    /// </summary>
    void Tell(string text) { Status.Text = text; state.Log(text); LogBox.Text = string.Join(Environment.NewLine, state.Logs); }
    /// <summary>
    /// On failure this is the app's halt path: power and rotation are disabled, persistenceFault
    /// makes Tick return early from then on, and any pending shutdown is finished with
    /// "storage_error". Returns false so callers can stop.
    /// </summary>
    bool Save()
    {
        try { store.Save(state); return true; }
        catch (Exception ex)
        {
            state.PowerEnabled = false; PowerEnabled.IsChecked = false; state.RotationEnabled = false; persistenceFault = true; engine.Finish("storage_error"); CloseReminder();
            Status.Text = "无法保存配置，已暂停调度：" + ex.Message; return false;
        }
    }
    void LoadSettings()
    {
        CategoryFilter.SelectedIndex = 0;
        RotateEnabled.IsChecked = state.RotationEnabled; SetCombo(RotateSource, state.Source); SetCombo(RotateMode, state.RotationMode); SetCombo(SelectionBox, state.Selection); SetCombo(FitBox, state.Fit);
        IntervalBox.Text = state.IntervalMinutes.ToString(); TimesBox.Text = state.RotationTimes; FullScreenPause.IsChecked = state.PauseFullscreen; BatteryPause.IsChecked = state.PauseBattery;
        PowerEnabled.IsChecked = state.PowerEnabled; ServerBox.Text = state.Server; CacheBox.Text = state.CacheGb.ToString(); StartLogin.IsChecked = Native.AutoStart();
        LogBox.Text = string.Join(Environment.NewLine, state.Logs);
    }
    /// <summary>
    /// Returns an empty string when nothing is selected or the item isn't a ComboBoxItem.
    /// </summary>
    internal static string Combo(System.Windows.Controls.ComboBox b) => (b.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "";
    /// <summary>
    /// Compares against each item's text; if none matches, the previous selection stays.
    /// </summary>
    internal static void SetCombo(System.Windows.Controls.ComboBox b, string text) { foreach (System.Windows.Controls.ComboBoxItem item in b.Items) if ((string)item.Content == text) b.SelectedItem = item; }
    void Navigate(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must equal the Name of one of the four pages; every other page
        // is collapsed.
        string tag = (string)((FrameworkElement)sender).Tag;
        foreach (var page in new FrameworkElement[] { LibraryPage, RotationPage, PowerPage, SettingsPage }) page.Visibility = page.Name == tag ? Visibility.Visible : Visibility.Collapsed;
        LogBox.Text = string.Join(Environment.NewLine, state.Logs);
    }
    void ShowMain() { Show(); WindowState = WindowState.Normal; Activate(); }
    void FilterChanged(object sender, RoutedEventArgs e) { if (ready) RenderLibrary(); }
    void RenderLibrary()
    {
        var selected = (WallpaperList.SelectedItem as Wallpaper)?.Id; string cat = Combo(CategoryFilter); string q = Search.Text.Trim();
        // An empty search matches every title. Category "全部" or none shows all, "收藏" shows
        // favorites, anything else needs an exact Category match; e.g. q "sea" with "收藏" keeps
        // only favorited titles containing "sea" in any case.
        var rows = state.Wallpapers.Where(w => w.Title.Contains(q, StringComparison.OrdinalIgnoreCase) && (cat is "全部" or "" || (cat == "收藏" && state.Favorites.Contains(w.Id)) || w.Category == cat)).ToList();
        // Keeps the previous selection if it survives the filter, otherwise the first row, or null
        // when nothing matches.
        WallpaperList.ItemsSource = rows; WallpaperList.SelectedItem = rows.FirstOrDefault(w => w.Id == selected) ?? rows.FirstOrDefault();
        LibraryCount.Text = $"{rows.Count} 张壁纸";
    }
    async void WallpaperSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Each selection bumps the version; after the await only the latest one may set the
        // preview. Select A then B quickly: A finishes holding version 1 while previewVersion is
        // 2, so its image and error are ignored.
        int version = ++previewVersion;
        if (WallpaperList.SelectedItem is not Wallpaper w) { Preview.Source = null; WallpaperTitle.Text = "没有匹配壁纸"; WallpaperInfo.Text = "可以导入本地图片或刷新在线库。"; return; }
        WallpaperTitle.Text = w.Title; WallpaperInfo.Text = w.Caption; FavoriteButton.Content = state.Favorites.Contains(w.Id) ? "♥ 已收藏" : "♡ 收藏";
        // Cleared before the await so the previous image never shows under the new title.
        Preview.Source = null;
        try { var path = await content.Acquire(w, state.Server, AllowDownload()); if (version == previewVersion) Preview.Source = ContentService.Validate(path); }
        catch (Exception ex) { if (version == previewVersion) Status.Text = "预览不可用：" + ex.Message; }
    }
    /// <summary>
    /// Downloads are refused only when battery pause is on and the power line is reported Offline;
    /// an unknown status still allows them.
    /// </summary>
    bool AllowDownload() => !state.PauseBattery || System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus != System.Windows.Forms.PowerLineStatus.Offline;
    async Task RefreshCatalog()
    {
        try
        {
            var remote = await content.Catalog(state.Server);
            offline = false;
            // Local entries (with a LocalPath) are kept and every previous remote entry is
            // replaced by the fresh catalog.
            state.Wallpapers = state.Wallpapers.Where(w => !string.IsNullOrEmpty(w.LocalPath)).Concat(remote).ToList();
            RenderLibrary(); Tell($"已连接 {new Uri(state.Server).Host}，在线壁纸 {remote.Count} 张"); Save();
            // Prefetches at most the first ten remote items and stops at the first failure, then
            // trims the cache.
            foreach (var w in remote.Take(10)) { try { await content.Acquire(w, state.Server, AllowDownload()); } catch { break; } }
            Evict();
        }
        catch (Exception ex) { offline = true; Tell("在线库暂不可用，保留本地目录与缓存：" + ex.Message); }
    }
    async void RefreshClick(object sender, RoutedEventArgs e) { await RefreshCatalog(); }
    void SeedLocal()
    {
        // Seeding happens only while the library holds no local entry.
        if (state.Wallpapers.Any(w => !string.IsNullOrEmpty(w.LocalPath))) return;
        string dir = Path.Combine(AppContext.BaseDirectory, "Assets");
        if (!Directory.Exists(dir)) return;
        // Files that fail to import are skipped silently.
        foreach (var image in Directory.GetFiles(dir, "*.jpg")) { try { var w = content.Import(image); w.Author = "拾景壁纸"; w.License = "桌面壁纸"; state.Wallpapers.Add(w); } catch { } }
        Save();
    }
    void ImportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "图片|*.jpg;*.jpeg;*.png;*.bmp", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        int imported = 0;
        foreach (var file in dialog.FileNames)
        {
            // Duplicates are judged by the Id that Import returns; a matching Id is not added or
            // counted.
            try { var wallpaper = content.Import(file); if (state.Wallpapers.All(w => w.Id != wallpaper.Id)) { state.Wallpapers.Add(wallpaper); imported++; } }
            catch (Exception ex) { Tell("导入失败：" + Path.GetFileName(file) + " · " + ex.Message); }
        }
        Save(); RenderLibrary(); Tell($"已导入 {imported} 张图片（重复文件自动跳过）");
    }
    async void ApplyClick(object sender, RoutedEventArgs e) { if (WallpaperList.SelectedItem is Wallpaper w) await ApplyWallpaper(w); }
    async Task<bool> ApplyWallpaper(Wallpaper w)
    {
        // Returns false at once if another apply holds the lock.
        if (!await applyLock.WaitAsync(0)) return false;
        try
        {
            var path = await content.Acquire(w, state.Server, AllowDownload());
            if (!simulation) Native.Wallpaper(path, state.Fit);
            // CurrentPath is later passed to Evict, and Seen feeds the no-repeat selection.
            state.CurrentId = w.Id; state.CurrentPath = path; state.Seen.Add(w.Id);
            Tell((simulation ? "模拟应用：" : "已应用：") + w.Title); Save(); Evict();
            return true;
        }
        catch (Exception ex) { Tell("壁纸未更换：" + ex.Message); return false; }
        finally { applyLock.Release(); }
    }
    /// <summary>
    /// Passes the configured cap in GB and the current wallpaper's path.
    /// </summary>
    void Evict() => content.Evict(state.CacheGb, state.CurrentPath);
    async void NextClick(object sender, RoutedEventArgs e) => await NextWallpaper();
    async Task NextWallpaper()
    {
        // Source "全部" takes everything, "收藏" favorites, "本地" local imports, any other value an
        // exact Category match.
        var source = state.Wallpapers.Where(w => state.Source is "全部" || (state.Source == "收藏" && state.Favorites.Contains(w.Id)) || (state.Source == "本地" && !string.IsNullOrEmpty(w.LocalPath)) || w.Category == state.Source).ToList();
        // While the last catalog refresh failed, only wallpapers the content service reports as
        // available are considered.
        if (offline) source = source.Where(content.Available).ToList();
        if (source.Count == 0) { Tell("当前来源没有可用壁纸，请刷新在线库、导入图片或修改切换来源。"); return; }
        // In sequential mode the list is rotated to start just after the current wallpaper:
        // [A,B,C] with current B gives [C,A,B]; if current isn't found, i is -1 and the list keeps
        // its order.
        List<Wallpaper> candidates;
        if (state.Selection == "随机不重复")
        {
            // Unseen wallpapers come first; once all have been seen, Seen is cleared and a new
            // cycle starts over the whole source.
            candidates = source.Where(w => !state.Seen.Contains(w.Id)).ToList(); if (candidates.Count == 0) { state.Seen.Clear(); candidates = source.ToList(); }
            // The current wallpaper is dropped only when another candidate exists, so a one-item
            // source can still be re-applied.
            if (candidates.Count > 1) candidates.RemoveAll(w => w.Id == state.CurrentId);
            candidates = candidates.OrderBy(_ => Random.Shared.Next()).ToList();
        }
        else { int i = source.FindIndex(w => w.Id == state.CurrentId); candidates = source.Skip(i + 1).Concat(source.Take(i + 1)).ToList(); }
        // Tries up to ten candidates in order and stops at the first successful apply.
        foreach (var w in candidates.Take(10)) { if (await ApplyWallpaper(w)) return; }
        Tell("候选壁纸暂不可用，保留当前桌面；下个周期重试。");
    }
    /// <summary>
    /// HashSet.Add returns false when the Id is already there, so a second click removes it.
    /// </summary>
    void FavoriteClick(object sender, RoutedEventArgs e) { if (WallpaperList.SelectedItem is Wallpaper w) { if (!state.Favorites.Add(w.Id)) state.Favorites.Remove(w.Id); Save(); RenderLibrary(); } }
    void SaveRotation(object sender, RoutedEventArgs e)
    {
        // 1440 minutes is one day.
        if (!int.TryParse(IntervalBox.Text, out int minutes) || minutes is < 1 or > 1440) { MessageBox.Show(this, "间隔请输入 1–1440 分钟。"); return; }
        var times = TimesBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Each entry must be exactly two-digit hh:mm, so "8:00" is rejected while "08:00" passes.
        if (times.Length == 0 || times.Any(t => !TimeSpan.TryParseExact(t, @"hh\:mm", null, out _))) { MessageBox.Show(this, "时刻请使用 08:00,12:00 格式。"); return; }
        state.RotationEnabled = RotateEnabled.IsChecked == true; state.IntervalMinutes = minutes; state.Source = Combo(RotateSource); state.RotationMode = Combo(RotateMode);
        // Stored de-duplicated and sorted; Tick later matches the current HH:mm against these
        // entries.
        state.RotationTimes = string.Join(',', times.Distinct().Order()); state.Selection = Combo(SelectionBox);
        state.PauseFullscreen = FullScreenPause.IsChecked == true; state.PauseBattery = BatteryPause.IsChecked == true;
        // Also marks the current minute as used, so a listed time equal to now won't fire right
        // after saving.
        ResetRotation();
        if (Save()) Tell("切换规则已保存。");
    }
    /// <summary>
    /// Math.Max keeps the deadline at least a minute away; 30 minutes gives TickCount64 + 1,800,000
    /// ms.
    /// </summary>
    void ResetRotation() { nextRotation = Environment.TickCount64 + Math.Max(1, state.IntervalMinutes) * 60_000L; rotationSlot = DateTime.Now.ToString("yyyy-MM-dd HH:mm"); }
    void RenderPlans()
    {
        PlanList.ItemsSource = state.Plans.ToList();
        // Earliest upcoming occurrence among enabled plans, or null when none of them has one.
        var next = state.Plans.Where(p => p.Enabled).Select(p => p.Next(DateTimeOffset.Now, TimeZoneInfo.Local)).Where(t => t.HasValue).Order().FirstOrDefault();
        // Messages are checked in order: no plans, master switch off, paused today, next
        // occurrence, nothing pending.
        NextPower.Text = state.Plans.Count == 0 ? "暂无计划，点击右上角“新建计划”开始。" : (!state.PowerEnabled ? "关机总开关已关闭" : state.PausedDate == DateTime.Today.ToString("yyyy-MM-dd") ? "今天已暂停，明天自动恢复" : next.HasValue ? $"下一次：{next.Value.LocalDateTime:yyyy-MM-dd ddd HH:mm} · {TimeZoneInfo.Local.DisplayName}" : "暂无待执行计划");
    }
    void NewPlan(object sender, RoutedEventArgs e) => Edit(null);
    /// <summary>
    /// The button's Tag holds the plan Id; First throws if no plan matches.
    /// </summary>
    void EditPlan(object sender, RoutedEventArgs e) => Edit(state.Plans.First(p => p.Id == (string)((FrameworkElement)sender).Tag));
    void Edit(PowerPlan? old)
    {
        var dialog = new PlanDialog(old) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var plan = dialog.Result;
        // An edited plan replaces the old one at the same index, keeping list order.
        if (old == null) state.Plans.Add(plan); else { int i = state.Plans.IndexOf(old); state.Plans[i] = plan; }
        // Pending keys begin with a plan Id and "|"; editing a plan that is part of the pending
        // shutdown finishes it.
        if (old != null && state.Pending?.Keys.Any(k => k.StartsWith(old.Id + "|")) == true) { engine.Finish("cancelled_on_edit"); CloseReminder(); }
        Save(); RenderPlans(); Tell("计划已保存。" + (state.PowerEnabled ? "" : "启用总开关后才会执行。"));
    }
    /// <summary>
    /// The engine is ticked with jumped false so the toggle takes effect at once, and the reminder
    /// closes if nothing stays pending.
    /// </summary>
    void TogglePlan(object sender, RoutedEventArgs e) { var p = state.Plans.First(p => p.Id == (string)((FrameworkElement)sender).Tag); p.Enabled = !p.Enabled; engine.Tick(DateTimeOffset.Now, TimeZoneInfo.Local, Native.Interactive(), false); if (state.Pending == null) CloseReminder(); Save(); RenderPlans(); }
    void DeletePlan(object sender, RoutedEventArgs e) { var p = state.Plans.First(p => p.Id == (string)((FrameworkElement)sender).Tag); if (MessageBox.Show(this, "删除计划“" + p.Name + "”？", "删除计划", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; state.Plans.Remove(p); engine.Tick(DateTimeOffset.Now, TimeZoneInfo.Local, Native.Interactive(), false); if (state.Pending == null) CloseReminder(); Save(); RenderPlans(); }
    void PowerToggle(object sender, RoutedEventArgs e)
    {
        // Turning the switch on requires confirmation; declining reverts the checkbox and changes
        // nothing else.
        if (PowerEnabled.IsChecked == true && MessageBox.Show(this, "启用后，软件会在计划时间提醒并请求正常关机。请及时保存文件。", "启用定时关机", MessageBoxButton.OKCancel) != MessageBoxResult.OK) { PowerEnabled.IsChecked = false; return; }
        state.PowerEnabled = PowerEnabled.IsChecked == true; if (!state.PowerEnabled) { engine.Finish("cancelled"); CloseReminder(); } Save(); RenderPlans();
    }
    /// <summary>
    /// Stored as today's yyyy-MM-dd, which RenderPlans compares with the current date.
    /// </summary>
    void PauseToday(object sender, RoutedEventArgs e) { state.PausedDate = DateTime.Today.ToString("yyyy-MM-dd"); engine.Finish("cancelled_today"); CloseReminder(); Save(); RenderPlans(); }
    void PreviewReminder(object sender, RoutedEventArgs e) { new ReminderWindow(true).Show(); }
    /// <summary>
    /// The field is cleared before Finish, so code reached during Finish already sees no open
    /// reminder.
    /// </summary>
    void CloseReminder() { if (reminder is null) return; var temp = reminder; reminder = null; temp.Finish(); }
    async void Tick(object? sender, EventArgs e)
    {
        // Cached zone data is cleared so a zone change is seen. A jump is a gap over 10 s, wall
        // and monotonic clocks diverging by over 5 s, or a new zone; setting the clock forward an
        // hour gives a 1,000 ms tick gap but a 3,601,000 ms wall gap.
        TimeZoneInfo.ClearCachedData(); var wall = DateTimeOffset.Now; long tick = Environment.TickCount64;
        bool jumped = tick - lastTick > 10_000 || Math.Abs((wall - lastWall).TotalMilliseconds - (tick - lastTick)) > 5_000 || lastZone != TimeZoneInfo.Local.Id;
        // Baselines update even when halted, so a later tick measures only its own gap.
        lastTick = tick; lastWall = wall; lastZone = TimeZoneInfo.Local.Id;
        // After a storage failure nothing else runs.
        if (persistenceFault) return;
        string display = wall.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
        if (display != displayMinute) { displayMinute = display; RenderPlans(); }
        bool interactive = Native.Interactive(); bool stateChanged = engine.Tick(wall, TimeZoneInfo.Local, interactive, jumped);
        // If the engine changed state and it cannot be saved, Save has already halted scheduling.
        if (stateChanged && !Save()) return;
        if (state.Pending != null)
        {
            // Created once per pending shutdown; cancelling finishes it, deferring asks the engine
            // to push it back by 30 from now.
            if (reminder is null) { reminder = new ReminderWindow(false); reminder.Cancelled += () => { engine.Finish("cancelled"); reminder = null; Save(); RenderPlans(); }; reminder.Deferred += () => { engine.Defer(DateTimeOffset.Now, 30); Save(); }; reminder.Show(); reminder.Activate(); }
            // If the reminder is no longer visible, the pending shutdown is finished instead of
            // continuing.
            if (!reminder.IsVisible) { engine.Finish("reminder_not_visible"); CloseReminder(); Save(); return; }
            reminder.Update(state.Pending.Target, state.Pending.Keys.Count);
            if (wall >= state.Pending.Target)
            {
                // The outcome is finished and saved before the shutdown request; if that save
                // fails, no request is made.
                engine.Finish(simulation ? "simulated" : "committed"); CloseReminder();
                if (!Save()) return;
                try
                {
                    if (!simulation) Native.Shutdown();
                    Tell(simulation ? "已模拟关机，未调用系统" : "已提交正常关机请求；系统可能因未保存文档而阻止。");
                }
                catch (Exception ex) { Tell("关机请求失败：" + ex.Message); }
                // Persists the log entry written by Tell.
                Save(); RenderPlans();
            }
        }
        else CloseReminder();
        // After a jump the interval countdown restarts and rotation is skipped for this tick.
        if (jumped) { ResetRotation(); RenderPlans(); return; }
        // Rotation waits while disabled, already rotating, in a non-interactive session, or, if
        // enabled, while a full-screen app runs.
        if (!state.RotationEnabled || rotating || !interactive || (state.PauseFullscreen && Native.Fullscreen())) return;
        bool triggered = false;
        // Interval mode uses the monotonic tick. Clock mode fires when HH:mm is listed, e.g.
        // "08:00,12:00" fires at 12:00, and rotationSlot stops the ~60 ticks of that minute from
        // firing again.
        if (state.RotationMode == "按间隔") triggered = tick >= nextRotation;
        else
        {
            string nowSlot = wall.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
            if (nowSlot != rotationSlot && state.RotationTimes.Split(',').Contains(wall.LocalDateTime.ToString("HH:mm"))) { triggered = true; rotationSlot = nowSlot; }
        }
        if (triggered)
        {
            // rotating is set before the await so ticks arriving meanwhile return early.
            rotating = true; nextRotation = tick + state.IntervalMinutes * 60_000L;
            try { await NextWallpaper(); } finally { rotating = false; }
        }
    }
    void SaveSettings(object sender, RoutedEventArgs e)
    {
        if (!Uri.TryCreate(ServerBox.Text.Trim().TrimEnd('/'), UriKind.Absolute, out var server) || server.Scheme != Uri.UriSchemeHttps || server.AbsolutePath != "/" || server.UserInfo != "" || server.Query != "" || server.Fragment != "") { MessageBox.Show(this, "请输入 HTTPS 站点地址，不含路径、账号或查询参数。"); return; }
        if (!int.TryParse(CacheBox.Text, out int cache) || cache is < 1 or > 20) { MessageBox.Show(this, "缓存上限请输入 1–20 GB。"); return; }
        state.Server = server.GetLeftPart(UriPartial.Authority); state.CacheGb = cache; state.Fit = Combo(FitBox); if (!simulation) Native.AutoStart(StartLogin.IsChecked == true);
        if (Save()) Tell("设置已保存；服务器更改后请刷新在线库。");
    }
    void OpenAdmin(object sender, RoutedEventArgs e) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(state.Server + "/admin") { UseShellExecute = true });
    void OpenData(object sender, RoutedEventArgs e) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(root) { UseShellExecute = true });
    void ExitClick(object sender, RoutedEventArgs e) => ExitApp();
    void ExitApp()
    {
        // Confirmation is asked only while the power switch is on.
        if (state.PowerEnabled && MessageBox.Show(this, "退出后本地关机调度将停止，确认退出？", "拾景壁纸", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // exiting is set before Close so the Closing handler won't hide instead; the explicit
        // Shutdown is needed because the app uses OnExplicitShutdown.
        engine.Finish("cancelled_on_exit"); Save(); CloseReminder(); exiting = true; Close(); System.Windows.Application.Current.Shutdown();
    }

    async Task SmokeTest()
    {
        // The window was built in simulation mode; this also stops the timer and disables
        // scheduling in memory.
        timer.Stop(); state.PowerEnabled = false; state.RotationEnabled = false;
        // Output goes to SHIJING_SMOKE_OUTPUT if set, otherwise a smoke folder in the data
        // directory.
        string output = Environment.GetEnvironmentVariable("SHIJING_SMOKE_OUTPUT") ?? Path.Combine(root, "smoke");
        Directory.CreateDirectory(output);
        async Task shot(Window window, string name)
        {
            // Waits for ApplicationIdle so layout and rendering are done, then captures at 96 DPI
            // sized to the window's actual size.
            await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            window.UpdateLayout();
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using var stream = File.Create(Path.Combine(output, name + ".png")); encoder.Save(stream);
        }
        try
        {
            await shot(this, "客户端-壁纸库");
            // The library page is shot first as already shown; each remaining page is made the
            // only visible one before its capture.
            foreach (var pair in new (FrameworkElement page, string name)[] { (RotationPage, "客户端-自动切换"), (PowerPage, "客户端-定时关机"), (SettingsPage, "客户端-设置") })
            {
                foreach (var page in new FrameworkElement[] { LibraryPage, RotationPage, PowerPage, SettingsPage }) page.Visibility = page == pair.page ? Visibility.Visible : Visibility.Collapsed;
                await shot(this, pair.name);
            }
            var dialog = new PlanDialog(null) { Owner = this }; dialog.Show(); await shot(dialog, "客户端-新建计划"); dialog.Close();
            var preview = new ReminderWindow(true); preview.Show(); await shot(preview, "客户端-关机提醒"); preview.Finish();
            // The result file gets PASS or FAIL with the exception, and finally shuts the app down
            // either way.
            File.WriteAllText(Path.Combine(output, "smoke-result.txt"), "PASS: 4 main pages, plan editor and reminder rendered. Simulation mode; no desktop or power changes.");
        }
        catch (Exception ex) { File.WriteAllText(Path.Combine(output, "smoke-result.txt"), "FAIL: " + ex); }
        finally { exiting = true; Close(); System.Windows.Application.Current.Shutdown(); }
    }
}

public class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        // With OnExplicitShutdown, hiding or closing the window doesn't end the process.
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }; bool smoke = args.Contains("--smoke-test");
        MainWindow window;
        // --smoke-test implies simulation mode; a constructor failure is shown and returns exit
        // code 1.
        try { window = new MainWindow(smoke || args.Contains("--simulation")); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "拾景壁纸", MessageBoxButton.OK, MessageBoxImage.Error); return 1; }
        // --tray starts hidden in the tray unless smoke testing; content loads after the window is
        // shown.
        app.Startup += async (_, _) => { if (smoke || !args.Contains("--tray")) window.Show(); await window.InitializeContentAsync(smoke); };
        return app.Run();
    }
}
