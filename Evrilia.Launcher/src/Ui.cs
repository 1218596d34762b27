using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Evrilia.Launcher.Services;

namespace Evrilia.Launcher;

internal static class Ui
{
    private const string Presentation = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"";

    /// <summary>
    /// Throws if the key is missing or holds another type, since the cast is unchecked against the
    /// lookup.
    /// </summary>
    public static T Resource<T>(string key) => (T)Application.Current.Resources[key];

    // A loaded panel keeps a binding to the then-current theme, unlike a code-built one — so a panel
    // about chrome must load its brushes the same way WinUI's own defaults do.
    private static T Themed<T>(string element, string brushes) where T : DependencyObject =>
        (T)XamlReader.Load($"<{element} {Presentation} {brushes} />");

    // Text styles follow the theme; colours are left to each control's own defaults, which follow it too.
    public static TextBlock Text(string text, string style = "BodyTextBlockStyle", bool wrap = true) => new()
    {
        Text = text,
        Style = Resource<Style>(style),
        TextWrapping = wrap ? TextWrapping.WrapWholeWords : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
    };

    public static TextBlock Secondary(string text, string style = "CaptionTextBlockStyle", bool wrap = true)
    {
        // Loaded rather than constructed so the secondary foreground keeps following the theme;
        // the settings after it are plain values and do not disturb that binding.
        var block = Themed<TextBlock>("TextBlock", "Foreground=\"{ThemeResource TextFillColorSecondaryBrush}\"");
        block.Text = text;
        block.Style = Resource<Style>(style);
        block.TextWrapping = wrap ? TextWrapping.WrapWholeWords : TextWrapping.NoWrap;
        block.TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis;
        return block;
    }

    public static TextBlock Title(string text) => Text(text, "TitleTextBlockStyle");

    public static TextBlock Subtitle(string text) => Text(text, "SubtitleTextBlockStyle");

    public static TextBlock Strong(string text, bool wrap = true) => Text(text, "BodyStrongTextBlockStyle", wrap);

    public static FontIcon Glyph(string glyph, double size = 16) => new() { Glyph = glyph, FontSize = size };

    public static StackPanel Stack(double spacing, params UIElement[] children) =>
        Stack(Orientation.Vertical, spacing, children);

    public static StackPanel Row(double spacing, params UIElement[] children)
    {
        var row = Stack(Orientation.Horizontal, spacing, children);
        // A row sizes to its tallest child, so anything that stretches up to the height of the window
        // would grow as well. Rows are for single lines: fill them and they align within themselves.
        foreach (var child in children)
        {
            if (child is FrameworkElement element && element.VerticalAlignment == VerticalAlignment.Stretch)
            {
                element.VerticalAlignment = VerticalAlignment.Center;
            }
        }

        return row;
    }

    /// <summary>
    /// Children are added in the order given, which is also their order on screen.
    /// </summary>
    private static StackPanel Stack(Orientation orientation, double spacing, UIElement[] children)
    {
        var panel = new StackPanel { Orientation = orientation, Spacing = spacing };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    public static Border Card(UIElement child, double padding = 16)
    {
        var card = Themed<Border>(
            "Border",
            "Background=\"{ThemeResource CardBackgroundFillColorDefaultBrush}\" "
            + "BorderBrush=\"{ThemeResource CardStrokeColorDefaultBrush}\"");
        card.Child = child;
        card.Padding = new Thickness(padding);
        card.CornerRadius = new CornerRadius(8);
        card.BorderThickness = new Thickness(1);
        return card;
    }

    public static Button Button(string text, Action click, string? glyph = null, bool accent = false)
    {
        // With a glyph the content is a row, so the plain label is lost to screen readers; the
        // automation name below restores it either way.
        var button = new Button
        {
            Content = glyph is null
                ? text
                : Row(8, Glyph(glyph, 14), new TextBlock { Text = text }),
        };
        if (accent)
        {
            button.Style = Resource<Style>("AccentButtonStyle");
        }

        AutomationName(button, text);
        // The sender and arguments are dropped; the callback gets no way to tell which button
        // raised it.
        button.Click += (_, _) => click();
        return button;
    }

    public static void AutomationName(DependencyObject element, string name) =>
        AutomationProperties.SetName(element, name);

    // "#2A3C8C" as a colour, for a tile with no artwork. Anything that is not a plain #RRGGBB
    // gives null instead of failing.
    public static global::Windows.UI.Color? Color(string? hex)
    {
        // Exactly seven characters with a leading '#' leaves six hex digits, so the parsed value
        // never exceeds 0xFFFFFF and the three byte casts take red, green and blue in turn.
        if (hex is not null && hex.Length == 7 && hex[0] == '#' &&
            uint.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            // The byte casts keep only the low eight bits of each shift: 0x2A3C8C gives 0x2A, 0x3C
            // and 0x8C. Alpha is always fully opaque.
            return ColorHelper.FromArgb(255, (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }

        return null;
    }

    // A rounded square carrying the game's artwork, or its first letter when it has none.
    public static Border AppIcon(Uri? icon, string? color, string name, double size)
    {
        // Fallback tile colour when the colour string is missing or not a plain #RRGGBB.
        var tile = Color(color) ?? ColorHelper.FromArgb(255, 55, 73, 120);
        var border = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 5),
            Background = new SolidColorBrush(tile),
        };

        // With no artwork the tile shows the name's first character upper-cased in the current
        // culture, or "?" when the name is empty, centred at half the tile's size.
        border.Child = icon is null
            ? new TextBlock
            {
                Text = name.Length > 0 ? name[..1].ToUpper(System.Globalization.CultureInfo.CurrentCulture) : "?",
                FontSize = size / 2,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }
            : new Image
            {
                Source = new BitmapImage(icon) { DecodePixelWidth = (int)(size * 2), DecodePixelType = DecodePixelType.Logical },
                Stretch = Stretch.UniformToFill,
            };

        return border;
    }

    public static Border Badge(string text, bool accent = false)
    {
        // Both brushes are chosen as a pair: text-on-accent only reads against the accent fill,
        // and primary text against the neutral fill.
        var label = Themed<TextBlock>(
            "TextBlock",
            "Foreground=\"{ThemeResource " + (accent ? "TextOnAccentFillColorPrimaryBrush" : "TextFillColorPrimaryBrush") + "}\"");
        label.Text = text;
        label.FontSize = 12;
        var badge = Themed<Border>(
            "Border",
            "Background=\"{ThemeResource "
            + (accent ? "AccentFillColorDefaultBrush" : "ControlFillColorSecondaryBrush") + "}\"");
        badge.Child = label;
        badge.Padding = new Thickness(8, 2, 8, 2);
        badge.CornerRadius = new CornerRadius(10);
        badge.VerticalAlignment = VerticalAlignment.Center;
        return badge;
    }

    public static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        HorizontalScrollMode = ScrollMode.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    // Every page scrolls and is held to a width: below the cap it would just stretch with the window,
    // and a row of blocks that stretched would not read as items in a list. The margins are what the
    // cards keep either side at any width.
    public static FrameworkElement Page(UIElement content) => Scroll(new Grid
    {
        Padding = new Thickness(32, 16, 32, 32),
        MaxWidth = 1100,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Children = { content },
    });

    public static async Task<bool> ConfirmAsync(
        XamlRoot root, string title, string body, string primary, bool destructive = false)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = Text(body),
            PrimaryButtonText = primary,
            CloseButtonText = Strings.Cancel,
            DefaultButton = destructive ? ContentDialogButton.Close : ContentDialogButton.Primary,
        };
        // Cancel, Escape and any other dismissal all count as false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    // One button to press, for confirming that something happened rather than whether to do it.
    public static async Task AlertAsync(XamlRoot root, string title, string body) => _ =
        await new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = Text(body),
            CloseButtonText = Strings.Close,
            DefaultButton = ContentDialogButton.Close,
        }.ShowAsync();

    // A single field for the few places one value is the whole of what is needed.
    public static async Task<string?> AskAsync(
        XamlRoot root, string title, string label, string initial, string primary)
    {
        // Selecting the initial text lets typing replace it outright. Input is capped at 40
        // characters.
        var field = new TextBox { Header = label, Text = initial, MaxLength = 40 };
        field.SelectAll();
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = field,
            PrimaryButtonText = primary,
            CloseButtonText = Strings.Cancel,
            DefaultButton = ContentDialogButton.Primary,
        };
        // Null means the dialog was dismissed; an accepted but empty field comes back as an empty
        // string, so callers must tell the two apart.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? field.Text : null;
    }
}

internal abstract class LauncherPage : UserControl
{
    /// <summary>
    /// The launcher is fixed at construction and shared by everything the page does.
    /// </summary>
    protected LauncherPage(Services.Launcher launcher) => Launcher = launcher;

    protected Services.Launcher Launcher { get; }

    protected static MainWindow Window => App.Current.Window;

    // Called when the shell comes back to this page.
    public virtual void Refresh()
    {
    }

    // Ctrl+F. True when the page had somewhere to put it.
    public virtual bool FocusSearch() => false;

    // Fires once on the way in and once on the way out.
    public virtual void Shown()
    {
    }

    /// <summary>
    /// Paired with Shown; a page that starts work on the way in should stop it here.
    /// </summary>
    public virtual void Hidden()
    {
    }
}
