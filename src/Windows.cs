/*
 * Holds three WPF pieces. A dialog creates or edits a power plan and hands it back in Result. A
 * countdown window reports cancel and defer through events. ContentService.Validate fully decodes
 * an image file.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Shijing;

public partial class PlanDialog : Window
{
    /// <summary>
    /// Result starts as a fresh plan, so a new plan already has its Id.
    /// </summary>
    readonly PowerPlan? old; public PowerPlan Result { get; private set; } = new();
    public PlanDialog(PowerPlan? old)
    {
        this.old = old; InitializeComponent(); Title = old == null ? "新建计划" : "编辑计划";
        NameBox.Text = old?.Name ?? "定时关机"; TimeBox.Text = old?.Time ?? "23:00"; MainWindow.SetCombo(ModeBox, old?.Mode ?? "每天");
    }
    void SaveClick(object sender, RoutedEventArgs e)
    {
        if (NameBox.Text.Trim() == "") { MessageBox.Show(this, "请输入计划名称。"); return; }
        if (!TimeSpan.TryParseExact(TimeBox.Text.Trim(), @"hh\:mm", null, out var time)) { MessageBox.Show(this, "时间请使用 23:00 格式。"); return; }
        // Editing keeps the old Id and Enabled flag, and the time is rewritten in hh:mm form.
        // Setting DialogResult closes the modal dialog.
        Result = new() { Id = old?.Id ?? Result.Id, Name = NameBox.Text.Trim(), Time = time.ToString(@"hh\:mm"), Mode = MainWindow.Combo(ModeBox), Enabled = old?.Enabled ?? true };
        DialogResult = true;
    }
}

public partial class ReminderWindow : Window
{
    /// <summary>
    /// In preview, the buttons only close the window and raise no events.
    /// </summary>
    readonly bool preview; public event Action? Cancelled, Deferred;
    public ReminderWindow(bool preview)
    {
        this.preview = preview; InitializeComponent();
        if (preview) { Heading.Text = "即将关机 · 预览"; Render(TimeSpan.FromMinutes(5), 1); }
    }
    public void Update(DateTimeOffset target, int count) => Render(target - DateTimeOffset.Now, count);
    void Render(TimeSpan left, int count)
    {
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // Casting TotalMinutes keeps spans over an hour in the minutes field, so 75 minutes shows
        // as 75:00.
        Countdown.Text = $"{(int)left.TotalMinutes:00}:{left.Seconds:00}"; Detail.Text = $"{count} 个关机计划到期，届时将请求正常关机，请及时保存文件。";
    }
    void CancelClick(object sender, RoutedEventArgs e) { if (!preview) Cancelled?.Invoke(); Close(); }
    /// <summary>
    /// Outside preview, the window stays open after Deferred is raised.
    /// </summary>
    void DeferClick(object sender, RoutedEventArgs e) { if (preview) Close(); else Deferred?.Invoke(); }
    public void Finish() { if (IsVisible) Close(); }
}

public partial class ContentService
{
    public static ImageSource Validate(string path)
    {
        // OnLoad decodes the whole file inside EndInit, so a broken image throws here and the file
        // is not held open. Freeze lets the image be used from other threads.
        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(path); image.EndInit(); image.Freeze();
        return image;
    }
}
