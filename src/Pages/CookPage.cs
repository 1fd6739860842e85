/*
 * Walks through a recipe one step at a time. The constructor builds a fixed frame: a header, a
 * progress bar, a content area and Previous/Next buttons. Each navigation click changes index and
 * then calls Render, which rebuilds only the content area. Render, Close and detaching from the
 * visual tree all stop any running countdown, so the single shared ticker field holds at most the
 * current step's timer. Timer builds a per-step countdown whose state lives in captured locals,
 * and Beep runs an external sound player when a countdown reaches zero.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldaDex.Cookbook.Data;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook.Pages;

/// <summary>
/// Step wizard through one recipe: a progress bar, the step text, an optional countdown
/// timer (<c>canberra-gtk-play -i complete</c> rings once at the end), and on the first
/// step the ingredient list sized for the chosen servings.
/// </summary>
public sealed class CookPage : UserControl
{
    private readonly Recipe recipe;
    private readonly int servings;
    private readonly Action onClose;
    private readonly Catalog catalog = Catalog.Shared;
    private readonly ProgressBar progress = new() { Minimum = 0 };
    private readonly ContentControl body = new();
    private readonly Button previous = new() { Content = L10n.L("cook_previous"), MinWidth = 140, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
    private readonly Button next = new() { Classes = { "accent" }, MinWidth = 140, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
    private DispatcherTimer? ticker;
    private int index;

    public CookPage(Recipe recipe, int servings, Action onClose)
    {
        this.recipe = recipe;
        this.servings = servings;
        this.onClose = onClose;
        // Maximum equals the step count and Render sets Value to index + 1, so with 4 steps the
        // second step shows the bar half full and the last step shows it full.
        progress.Maximum = recipe.Steps.Count;

        var close = Ui.Plain(L10n.L("cook_close"), (_, _) => Close());
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        header.Children.Add(Ui.Subtitle(recipe.Title.For(L10n.Language)));
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        // The guard keeps index from dropping below zero even if a click arrives while the button
        // is disabled on the first step.
        previous.Click += (_, _) => { if (index > 0) { index--; Render(); } };
        next.Click += (_, _) =>
        {
            // On the last step this button reads Finish and closes instead of advancing, so index
            // never goes past Steps.Count - 1.
            if (index == recipe.Steps.Count - 1) { Close(); return; }
            index++;
            Render();
        };
        var navigation = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        navigation.Children.Add(previous);
        navigation.Children.Add(next);

        var column = new Grid { Margin = new Avalonia.Thickness(32, 16, 32, 24), RowSpacing = 16,
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        column.Children.Add(header);
        Grid.SetRow(progress, 1);
        column.Children.Add(progress);
        Grid.SetRow(body, 2);
        column.Children.Add(body);
        Grid.SetRow(navigation, 3);
        column.Children.Add(navigation);
        Content = column;
        // Stops the countdown when the page leaves the visual tree, so a running timer does not
        // keep ticking for a page that is gone.
        DetachedFromVisualTree += (_, _) => StopTimer();
        // Render indexes Steps[index] with index 0, so the recipe needs at least one step.
        Render();
    }

    private void Close()
    {
        StopTimer();
        onClose();
    }

    private void StopTimer()
    {
        ticker?.Stop();
        ticker = null;
    }

    private void Render()
    {
        // Leaving a step discards its countdown, and revisiting the step builds a fresh Timer that
        // starts paused at its full duration.
        StopTimer();
        var step = recipe.Steps[index];
        var last = index == recipe.Steps.Count - 1;
        progress.Value = index + 1;
        previous.IsEnabled = index > 0;
        next.Content = L10n.L(last ? "cook_finish" : "cook_next");
        var label = new TextBlock
        {
            Text = L10n.L("cook_step_of", index + 1, recipe.Steps.Count) + " · " + catalog.Stage(step.Stage, L10n.Language),
            FontWeight = FontWeight.SemiBold,
        };
        // Binding to the resource lets the label colour follow the theme accent; a resource value
        // that is not a Color yields a null brush.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("SystemAccentColorLight1", c => c is Color color ? new SolidColorBrush(color) : null));
        var stack = Ui.Stack(20, label,
            new TextBlock { Text = step.Text.For(L10n.Language), FontSize = 30, TextWrapping = TextWrapping.Wrap, LineHeight = 42 });
        if (step.TimerSec is { } seconds)
            stack.Children.Add(Timer(seconds));
        // Ingredients appear only on the first step, with each line built from the recipe's own
        // serving count, the chosen servings and the imperial flag from favourites.
        if (index == 0)
        {
            var imperial = App.Favourites.Imperial;
            stack.Children.Add(Ui.Strong(L10n.L("ingredients_title")));
            stack.Children.Add(Ui.Stack(4, recipe.Ingredients.Select(i => Ui.Body(Quantities.Line(
                catalog, i, recipe.Servings, servings, L10n.Language, L10n.Culture, imperial), wrap: false)).ToArray()));
        }
        if (last)
            stack.Children.Add(Ui.Title(L10n.L("cook_enjoy")));
        body.Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new Border { MaxWidth = 760, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Child = stack },
        };
    }

    /// <summary>A per-step countdown; pressing Start counts down to zero and beeps once.</summary>
    private Control Timer(int seconds)
    {
        // left and running are locals captured by the handlers below, so each Timer keeps its own
        // countdown, while ticker is shared with the page.
        var left = seconds;
        var running = false;
        var clock = new TextBlock { FontSize = 56, FontWeight = FontWeight.SemiBold, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        var start = new Button { MinWidth = 120, Classes = { "accent" }, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        var reset = Ui.Plain(L10n.L("timer_reset"), (_, _) =>
        {
            running = false;
            StopTimer();
            left = seconds;
            Refresh();
        });

        start.Click += (_, _) =>
        {
            // Start toggles between running and paused; pausing stops the ticker but keeps left,
            // so resuming continues from the same second.
            running = !running;
            if (running)
            {
                // A new DispatcherTimer is created on every resume and stored in the shared field,
                // so StopTimer from Render, Close or reset can stop it.
                ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                ticker.Tick += (_, _) =>
                {
                    left--;
                    // With 1 second left, one tick brings left to 0, stops the ticker and beeps
                    // once; the clamp keeps the display from going negative.
                    if (left <= 0)
                    {
                        left = 0;
                        running = false;
                        StopTimer();
                        Beep();
                    }
                    Refresh();
                };
                ticker.Start();
            }
            else StopTimer();
            Refresh();
        };
        Refresh();
        return Ui.Card(Ui.Stack(10, clock, new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Children = { start, reset },
        }), 20);

        void Refresh()
        {
            // For example, 125 seconds shows 2:05, and zero shows the time-up text instead of
            // 0:00.
            clock.Text = left == 0 ? L10n.L("timer_up") : $"{left / 60}:{left % 60:00}";
            start.Content = L10n.L(running ? "timer_pause" : "timer_start");
            // At zero Start is disabled, so a finished countdown can only be restarted through
            // reset.
            start.IsEnabled = left > 0;
        }
    }

    /// <summary>The system gtk3 "complete" bell, or nothing.</summary>
    private static void Beep()
    {
        try
        {
            // Because UseShellExecute is false, the program is started directly rather than
            // through the shell; if it cannot be started, the exception is swallowed and no sound
            // plays.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "canberra-gtk-play", "-i complete") { UseShellExecute = false });
        }
        catch (Exception)
        {
            // No sound daemon is not an error.
        }
    }
}
