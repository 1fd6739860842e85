using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;

namespace ZaldaDex.Cookbook;

/// Modal window with a scrolled body and a fixed button row: the X11 analogue of the
/// Android dialog, with the same buttons.
public sealed class DialogWindow {
    private readonly Window window;
    private readonly Button primaryButton;
    private readonly ScrollViewer scroll;
    /// <summary>
    /// Stays None unless the primary or secondary button sets it, so the window's X and the close
    /// button both report None.
    /// </summary>
    private DialogResult result = DialogResult.None;

    public DialogWindow(string title, Control content, string? primary, string close, string? secondary = null, double width = 520, double height = 0) {
        window = new Window {
            Title = title,
            Width = width,
            SizeToContent = height > 0 ? SizeToContent.Manual : SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = height > 0,
        };
        if (height > 0) window.Height = height;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        // The primary button is always created so IsPrimaryEnabled works, but it is hidden when no
        // label is given.
        primaryButton = new Button { Content = primary, Classes = { "accent" }, IsVisible = primary != null };
        primaryButton.Click += (_, _) => { result = DialogResult.Primary; window.Close(); };
        buttons.Children.Add(primaryButton);
        if (secondary != null) {
            var second = new Button { Content = secondary };
            second.Click += (_, _) => { result = DialogResult.Secondary; window.Close(); };
            buttons.Children.Add(second);
        }
        var closeButton = new Button { Content = close };
        closeButton.Click += (_, _) => window.Close();
        buttons.Children.Add(closeButton);
        var root = new DockPanel { Margin = new Avalonia.Thickness(24) };
        // Docking the buttons before the scroll viewer is added keeps them pinned while the last
        // child fills the rest.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        scroll = new ScrollViewer { Content = content };
        root.Children.Add(scroll);
        window.Content = root;
    }

    public bool IsPrimaryEnabled {
        get => primaryButton.IsEnabled;
        set => primaryButton.IsEnabled = value;
    }

    /// Drop the body's reference to shared controls before the view rebuild reparents them
    /// (the Android Dialog.release barrier): a Window keeps its own visual tree when closed.
    public void Release() => scroll.Content = null;

    /// Closes the window without setting a result.
    public void Hide() => window.Close();

    public async Task<DialogResult> ShowAsync(Avalonia.Controls.Window owner) {
        // Completes when the window closes; result holds whichever button closed it.
        await window.ShowDialog(owner);
        return result;
    }
}
