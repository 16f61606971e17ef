/*
 * The DD Watchdog window, built in code: the PC Health and Game Errors cards (the live lane, and
 * under it the lane for the chosen window), the window choice, the hardware lines coloured by the
 * hottest reading, the recent events, the engine's status and a Copy summary button. It refreshes
 * on engine.Changed, and closing it only hides it; Exit in the tray menu ends the app.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrivoRo.Core;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;

namespace BrivoRo.Ui;

public sealed class MainWindow : Window
{
    private readonly HealthEngine _engine;
    private readonly TextBlock _pcLive = Line(15), _pcWindow = Line(12), _gamesLive = Line(15), _gamesWindow = Line(12);
    private readonly ComboBox _windowChoice = new() { MinWidth = 80 };
    private readonly TextBlock _hardware = Line(12), _status = Line(12);
    private readonly StackPanel _events = new();

    public MainWindow(HealthEngine engine, Action copySummary)
    {
        _engine = engine;
        Title = "DD Watchdog";
        Width = 560;
        Height = 680;
        // The dark canvas of the capture composites, so the temperature colours read as they do there.
        Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x16));
        Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0xE7, 0xEB));
        Icon = Imaging.CreateBitmapSourceFromHIcon(IconFactory.AppIcon().Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

        foreach (var hours in StatusMath.WindowHours)
        {
            _windowChoice.Items.Add(new ComboBoxItem { Content = StatusMath.WindowLabel(hours), Tag = hours });
        }
        _windowChoice.SelectionChanged += (_, _) =>
        {
            if (_windowChoice.SelectedItem is ComboBoxItem { Tag: int hours } && hours != _engine.SelectedWindowHours)
            {
                _engine.SetSelectedWindowHours(hours);
            }
        };
        var choice = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 4) };
        choice.Children.Add(new TextBlock { Text = "Window: ", VerticalAlignment = VerticalAlignment.Center });
        choice.Children.Add(_windowChoice);

        var cards = new UniformGrid { Columns = 2 };
        cards.Children.Add(Card("PC Health", _pcLive, _pcWindow));
        cards.Children.Add(Card("Game Errors", _gamesLive, _gamesWindow));

        var copy = new Button { Content = "Copy summary", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        copy.Click += (_, _) => copySummary();

        var root = new StackPanel { Margin = new Thickness(12) };
        foreach (var part in new UIElement[] { cards, choice, Heading("Hardware"), _hardware, Heading("Recent events"), _events, _status, copy })
        {
            root.Children.Add(part);
        }
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        _engine.Changed += Refresh;
        Refresh();
    }

    private void Refresh()
    {
        var window = "Last " + StatusMath.WindowLabel(_engine.SelectedWindowHours);
        ShowLane(_pcLive, "Now", _engine.PcLive);
        ShowLane(_pcWindow, window, _engine.WindowPc);
        ShowLane(_gamesLive, "Now", _engine.GameLive);
        ShowLane(_gamesWindow, window, _engine.WindowGames);
        _windowChoice.SelectedIndex = Array.IndexOf(StatusMath.WindowHours, _engine.SelectedWindowHours);

        var hardware = _engine.Hardware;
        var lines = hardware?.StatusLines().ToList() ?? new List<string>();
        if (!string.IsNullOrWhiteSpace(hardware?.Notes))
        {
            lines.Add("Note: " + hardware.Notes);
        }
        _hardware.Text = string.Join("\n", lines);
        _hardware.Foreground = TempScale.ForHottest(hardware?.CpuTempC, hardware?.Gpu?.TempC) is { } rgb
            ? new SolidColorBrush(Color.FromRgb(rgb.R, rgb.G, rgb.B))
            : Foreground;

        _events.Children.Clear();
        foreach (var ev in _engine.Recent())
        {
            var line = Line(12);
            line.Margin = new Thickness(0, 0, 0, 8);
            line.Text = $"{ev.Time:g}  {ev.Severity.ToString().ToUpperInvariant()}  {ev.Title}\n{ev.Summary}\nNext: {ev.NextStep}";
            _events.Children.Add(line);
        }
        if (_events.Children.Count == 0)
        {
            _events.Children.Add(new TextBlock { Text = "None." });
        }
        _status.Text = _engine.StatusText;
    }

    /// <summary>
    /// The window stays alive for the tray: closing hides it, after the close has been cancelled.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Dispatcher.BeginInvoke(Hide);
        base.OnClosing(e);
    }

    private static void ShowLane(TextBlock block, string when, LaneStatus lane)
    {
        block.Text = $"{when}: {lane.Level.ToString().ToUpperInvariant()} ({lane.ShortLabel})\n{lane.Reason}";
        // The tray icon's status colours.
        var status = IconFactory.StatusColor(lane.Level);
        block.Foreground = new SolidColorBrush(Color.FromRgb(status.R, status.G, status.B));
    }

    private static Border Card(string title, TextBlock live, TextBlock window)
    {
        var panel = new StackPanel();
        panel.Children.Add(Heading(title));
        panel.Children.Add(live);
        panel.Children.Add(window);
        window.Margin = new Thickness(0, 6, 0, 0);
        return new Border
        {
            Child = panel,
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 8, 0),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(43, 45, 52)),
        };
    }

    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) };

    private static TextBlock Line(double size) => new() { FontSize = size, TextWrapping = TextWrapping.Wrap };
}
