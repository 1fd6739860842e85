/*
 * Static builders that return Avalonia controls with preset styling: text blocks at fixed sizes
 * and weights, a translucent card, vertical and horizontal stacks, a two-column line, buttons
 * already wired to a click handler, and a scrolling page with a capped width. Open hands a URL to
 * xdg-open.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZaldaDex.Cookbook;

/// Small builders that keep the view code declarative.
public static class Ui {
    public static TextBlock Title(string text)
        => new TextBlock { Text = text, FontSize = 28, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
    public static TextBlock Subtitle(string text)
        => new TextBlock { Text = text, FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// muted drops opacity to 0.7, and wrap set to false keeps the text on one line.
    /// </summary>
    public static TextBlock Body(string text, bool muted = false, bool wrap = true)
        => new TextBlock { Text = text, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, Opacity = muted ? 0.7 : 1 };
    public static TextBlock Strong(string text)
        => new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Both brushes are semi-transparent mid-grey, alpha 20 for the fill and 48 for the border, so
    /// the card only tints whatever background lies beneath it.
    /// </summary>
    public static Border Card(Control child, double padding = 16) => new Border {
        Child = child, Padding = new Thickness(padding),
        CornerRadius = new CornerRadius(12),
        Background = new SolidColorBrush(Color.FromArgb(20, 128, 128, 128)),
        BorderBrush = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)),
        BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// Children are added in argument order, top to bottom; Row below does the same left to right.
    /// </summary>
    public static StackPanel Stack(double spacing, params Control[] children) {
        var panel = new StackPanel { Spacing = spacing };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }
    public static StackPanel Row(double spacing, params Control[] children) {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// Two-column row: `left` grows, `right` keeps its natural width.
    public static Grid Line(Control left, Control right) {
        // left stays in the default column 0 and the star column takes the width left after
        // right's natural width and the 12-unit gap.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        grid.Children.Add(left);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// The accent class picks up the theme's highlighted button style, and the handler is attached
    /// once per call.
    /// </summary>
    public static Button Accent(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> onClick) {
        var button = new Button { Content = text, Classes = { "accent" } };
        button.Click += onClick;
        return button;
    }
    public static Button Plain(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> onClick) {
        var button = new Button { Content = text };
        button.Click += onClick;
        return button;
    }

    /// Vertically scrollable content area with a readable max width.
    public static ScrollViewer Page(Control content) => new ScrollViewer {
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        Content = new Border {
            Padding = new Thickness(32, 24, 32, 32),
            MaxWidth = 964,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = content,
        },
    };

    /// <summary>
    /// The URL is passed as a single argument with no shell, so it is not parsed by a shell, and
    /// any failure to start xdg-open is silently ignored.
    /// </summary>
    public static void Open(string url) {
        try { Process.Start(new ProcessStartInfo("xdg-open", [url]) { UseShellExecute = false }); }
        catch (Exception) { }
    }
}
