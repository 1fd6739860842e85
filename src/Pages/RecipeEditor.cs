/*
 * Shows a modal form for creating a new own recipe or editing an existing one, with fields filled
 * from the existing recipe or from defaults. Ingredient and step rows can be added and removed at
 * any time; each row is kept both in a list, which decides what gets saved, and in a panel, which
 * shows it. The dialog reopens over the same form until the input passes validation and the create
 * or update call is accepted. Only after that is a newly picked photo uploaded, or a removed one
 * deleted, using the saved recipe's id, and then the session is refreshed.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ZaldaDex.Core;
using ZaldaDex.Cookbook.Data;
using System.Globalization;

namespace ZaldaDex.Cookbook.Pages;

/// <summary>Creating and editing an own recipe. Ingredients and steps grow a row at a time.</summary>
public static class RecipeEditor
{
    /// <summary>One row of the ingredient list. From keeps what a row opened with, so a unit change
    /// is judged against the original — deliberate ones survive, stale scaling mappings do not.</summary>
    sealed class IngredientRow
    {
        public required TextBox Qty { get; init; }
        public required ComboBox Unit { get; init; }
        public required TextBox Name { get; init; }
        public required TextBox Note { get; init; }
        public OwnIngredient From { get; init; }
        /// <summary>
        /// View has a setter because the row must exist before its StackPanel is built: the remove
        /// handler captures the row and removes row.View.
        /// </summary>
        public Control View { get; set; }
    }

    /// <summary>
    /// Stage cannot be edited in the form; it is carried over from the opened step so that saving
    /// keeps it, and new steps get "cook".
    /// </summary>
    sealed class StepRow
    {
        public required TextBox Text { get; init; }
        public required TextBox Minutes { get; init; }
        public required Control View { get; init; }
        public string Stage { get; init; } = "cook";
    }

    /// <summary>
    /// Places a label above its control, two units apart.
    /// </summary>
    static Control Field(string label, Control field) => Ui.Stack(2,
        Ui.Body(label, true), field);

    /// <summary>
    /// Returns false if the dialog is closed with anything but the primary button. Returns true
    /// once the recipe is saved, even if the photo upload or delete that follows fails. A null
    /// existing means a new recipe is created.
    /// </summary>
    public static async Task<bool> ShowAsync(MainWindow window, OwnRecipe? existing = null)
    {
        var title = new TextBox { MaxLength = 100, Text = existing?.Title ?? "" };
        var intro = new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 60, MaxLength = 1000, Text = existing?.Intro ?? "" };
        var tips = new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 50, MaxLength = 1000, Text = existing?.Tips ?? "" };
        var cuisine = new TextBox { MaxLength = 40, Text = existing?.Cuisine ?? "" };
        var servings = new NumericUpDown { Minimum = 1, Maximum = 100, Increment = 1, FormatString = "0", Value = existing?.Servings ?? 4, Width = 130 };
        var prep = new NumericUpDown { Minimum = 0, Maximum = 1000, Increment = 5, FormatString = "0", Value = existing?.PrepMin ?? 10, Width = 130 };
        var cook = new NumericUpDown { Minimum = 0, Maximum = 1000, Increment = 5, FormatString = "0", Value = existing?.CookMin ?? 20, Width = 130 };
        var level = new ComboBox { MinWidth = 160 };
        foreach (var difficulty in OwnModel.Difficulties)
            level.Items.Add(new ComboBoxItem { Content = Catalog.Shared.Level(difficulty, L10n.Language), Tag = difficulty });
        // An unknown or missing difficulty gives IndexOf -1, which Math.Max turns into 0, so the
        // first entry is selected instead of leaving nothing selected.
        level.SelectedIndex = Math.Max(0, Array.IndexOf(OwnModel.Difficulties, existing?.Difficulty ?? "easy"));

        // The lists keep the rows in the order they were added, and that order becomes the saved
        // order of ingredients and steps.
        var ingredients = new List<IngredientRow>();
        var ingredientPanel = Ui.Stack(6);
        var steps = new List<StepRow>();
        var stepPanel = Ui.Stack(8);

        // from is null for a blank row added with the plus button.
        void AddIngredient(OwnIngredient from)
        {
            var qty = new TextBox { Width = 70, Watermark = L10n.L("ingredient_qty"), Text = from?.Qty is { } amount ? OwnQty(amount) : "" };
            var unit = new ComboBox { Width = 100 };
            foreach (var u in OwnModel.Units)
                unit.Items.Add(new ComboBoxItem { Content = Catalog.Shared.Unit(u, L10n.Language), Tag = u });
            // A null row starts on "g"; a unit that is not in OwnModel.Units falls back to the
            // first unit.
            unit.SelectedIndex = Math.Max(0, Array.IndexOf(OwnModel.Units, from?.Unit ?? "g"));
            var name = new TextBox { MinWidth = 180, Watermark = L10n.L("ingredient_name"), Text = from?.Name ?? "" };
            var note = new TextBox { Width = 160, Watermark = L10n.L("ingredient_note"), Text = from?.Note ?? "" };
            var row = new IngredientRow { Qty = qty, Unit = unit, Name = name, Note = note, From = from };
            // The button starts with an empty handler, because the real one needs row.View, which
            // is only built on the next lines.
            var remove = Ui.Plain("✕", (_, _) => { });
            ToolTip.SetTip(remove, L10n.L("remove"));
            row.View = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Children = { qty, unit, name, note, remove } };
            remove.Click += (_, _) =>
            {
                // Removing the row from both the list and the panel keeps what is saved in step
                // with what is shown.
                ingredients.Remove(row);
                ingredientPanel.Children.Remove(row.View);
            };
            ingredients.Add(row);
            ingredientPanel.Children.Add(row.View);
        }

        void AddStep(OwnStep from)
        {
            var text = new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 50, MinWidth = 340, MaxLength = 600, Watermark = L10n.L("step_text"), Text = from?.Text ?? "" };
            // TimerSec is stored in seconds and shown in minutes, e.g. 90 becomes 1.5 and is shown
            // as "1.5".
            var minutes = new TextBox { Width = 120, Watermark = L10n.L("step_minutes"), Text = from?.TimerSec is { } seconds ? OwnQty(seconds / 60.0) : "" };
            var remove = Ui.Plain("✕", (_, _) => { });
            ToolTip.SetTip(remove, L10n.L("remove"));
            var view = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Children = { text, minutes, remove } };
            var row = new StepRow { Text = text, Minutes = minutes, View = view, Stage = from?.Stage ?? "cook" };
            remove.Click += (_, _) =>
            {
                steps.Remove(row);
                stepPanel.Children.Remove(view);
            };
            steps.Add(row);
            stepPanel.Children.Add(view);
        }

        // A new recipe starts with one blank ingredient and one blank step. Blank rows are skipped
        // when saving, so they cost nothing if left empty.
        foreach (var ingredient in existing?.Ingredients ?? [new OwnIngredient("", null, "g", "linear", null, null)])
            AddIngredient(ingredient);
        foreach (var step in existing?.Steps ?? [new OwnStep("", null, "cook")])
            AddStep(step);

        // picked holds a newly chosen photo, and removed marks the existing photo for deletion.
        // Together they decide the photo call made after saving.
        PhotoFiles picked = null;
        bool removed = false;
        var remove = Ui.Plain(L10n.L("photo_remove"), (_, _) => { });
        var preview = new Image { Width = 320, Height = 180, Stretch = Avalonia.Media.Stretch.UniformToFill, IsVisible = false };
        var choose = Ui.Plain(L10n.L("photo_choose"), (_, _) => { });
        void Photo()
        {
            // A photo is shown if one was just picked, or if the recipe already has one that has
            // not been removed.
            bool shown = picked != null || (existing?.Photo != null && !removed);
            remove.IsVisible = shown;
            preview.IsVisible = shown;

            if (picked != null)
            {
                using var stream = new MemoryStream(picked.Photo);
                preview.Source = new Bitmap(stream);
            }
            else if (shown && existing != null)
                _ = Task.Run(async () => await Photos.LoadAsync(existing.ToRecipe(), false)).ContinueWith(t => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (picked == null && !removed && t.Result != null)
                        preview.Source = t.Result;
                }));
            else
                preview.Source = null;
        }

        // Returns quietly if the picker is cancelled or the file has no local path.
        choose.Click += async (_, _) =>
        {
            var top = TopLevel.GetTopLevel(choose);
            if (top == null) return;
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                FileTypeFilter = [FilePickerFileTypes.ImageAll],
            });
            if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;

            // Prepare runs off the UI thread; a null result means the image could not be read.
            var photo = await Task.Run(() => Photos.Prepare(path));
            if (photo == null) { window.Say(L10n.L("photo_unreadable"), true); return; }
            picked = photo;
            removed = false;
            Photo();
        };
        // removed is set even when there was no stored photo; the check after saving then makes no
        // delete call.
        remove.Click += (_, _) => { picked = null; removed = true; Photo(); };
        Photo();

        // The form is built once and reused by every dialog in the loop below, so what the user
        // typed survives a failed save.
        var form = Ui.Stack(10,
            Field(L10n.L("photo_title"), Ui.Stack(6, preview, Ui.Body(L10n.L("photo_hint"), true), Ui.Row(8, choose, remove))),
            Field(L10n.L("recipe_title"), title),
            Field(L10n.L("recipe_intro"), intro),
            Ui.Row(12, Field(L10n.L("recipe_servings"), servings), Field(L10n.L("recipe_prep"), prep),
                Field(L10n.L("recipe_cook"), cook), Field(L10n.L("recipe_level"), level)),
            Field(L10n.L("recipe_cuisine"), cuisine),
            Ui.Subtitle(L10n.L("ingredients_title")),
            ingredientPanel,
            Ui.Plain("+ " + L10n.L("add_ingredient"), (_, _) => AddIngredient(null)),
            Ui.Subtitle(L10n.L("steps_title")),
            stepPanel,
            Ui.Plain("+ " + L10n.L("add_step"), (_, _) => AddStep(null)),
            Field(L10n.L("recipe_tips"), tips));

        CookbookApi.Result result;
        // Each pass shows a new dialog. A validation failure or a rejected API result goes round
        // again with the input kept.
        while (true)
        {
            var dialog = new DialogWindow(existing == null ? L10n.L("new_recipe") : L10n.L("edit_recipe"),
                form, L10n.L("save"), L10n.L("cancel"), null, 760, 780);
            var answer = await dialog.ShowAsync(window);
            dialog.Release();
            if (answer != DialogResult.Primary)
                return false;

            var built = new List<OwnIngredient>();
            bool invalid = false;
            foreach (var row in ingredients)
            {
                // Rows with a blank name are skipped without complaint.
                string name = (row.Name.Text ?? "").Trim();
                if (name.Length == 0)
                    continue;

                string unitTag = (string)((ComboBoxItem)row.Unit.SelectedItem).Tag;
                double? qty = OwnModel.ParseQty(row.Qty.Text);
                // ParseQty may return null, meaning no quantity, which is allowed. NaN means the
                // text could not be parsed, which marks the form invalid and stops the scan.
                if (qty is double amount && double.IsNaN(amount)) { invalid = true; break; }
                // The original ingredient is kept only if its name still matches, ignoring case;
                // otherwise the row counts as new, so its FoodId is dropped.
                var from = row.From != null && string.Equals(row.From.Name, name, StringComparison.CurrentCultureIgnoreCase) ? row.From : null;
                built.Add(new OwnIngredient(
                    name,
                    qty,
                    unitTag,
                    from != null && from.Unit == unitTag ? from.Scaling : OwnModel.DefaultScaling(unitTag),
                    (row.Note.Text ?? "").Trim(),
                    from?.FoodId));
            }
            var stepPlan = new List<OwnStep>();
            foreach (var row in steps)
            {
                string text = (row.Text.Text ?? "").Trim();
                if (text.Length == 0)
                    continue;

                double? minutes = OwnModel.ParseQty(row.Minutes.Text);
                // A timer must parse and be above zero; an empty box means the step has no timer.
                if (minutes is double timer && (double.IsNaN(timer) || timer <= 0)) { invalid = true; break; }
                // Minutes become whole seconds, e.g. 1.5 becomes 90, and 0.01 becomes 1.
                stepPlan.Add(new OwnStep(text, minutes == null ? null : (int)Math.Round((double)minutes * 60), row.Stage));
            }
            // Saving needs a title, at least one named ingredient and at least one step with text.
            if (invalid || (title.Text ?? "").Trim().Length == 0 || built.Count == 0 || stepPlan.Count == 0)
            {
                window.Say(L10n.L("recipe_need_more"), true);
                continue;
            }

            // A new recipe is sent with an empty id. Tags, allergens and equipment are not on the
            // form, so they are copied from the existing recipe.
            var own = new OwnRecipe(existing?.Id ?? "", title.Text.Trim(), intro.Text, tips.Text, cuisine.Text,
                (int)(servings.Value ?? 4), (int)(prep.Value ?? 0), (int)(cook.Value ?? 0),
                (string)((ComboBoxItem)level.SelectedItem).Tag, existing?.Tags ?? [], existing?.Allergens ?? [],
                existing?.Equipment, null, null, null, false, built, stepPlan, null);
            result = existing == null
                ? await App.Api.CreateAsync(own)
                : await App.Api.UpdateAsync(own);
            // The loop ends only when Said accepts the result; otherwise the dialog opens again.
            if (window.Said(result))
                break;
        }

        // A new recipe takes its id from the create result, and an edited one falls back to its
        // own id.
        string id = result.Id ?? existing?.Id;
        // The photo call has to wait until the recipe is saved, because it needs the id. A delete
        // is only sent when a stored photo existed.
        if (id != null && (picked != null || (removed && existing?.Photo != null)))
        {
            var photoResult = picked != null
                ? await App.Api.UploadPhotoAsync(id, picked)
                : await App.Api.DeletePhotoAsync(id);
            // A failed photo call is reported, but the recipe itself is already saved.
            if (!photoResult.Ok)
                window.Say(L10n.L("photo_upload_failed"), true);
        }
        await App.Session.RefreshAsync();
        return true;
    }

    // Quantities as the user typed them probably: 2 not 2.0, 0.75 not 0.7.
    static string OwnQty(double q) => q.ToString("0.##", CultureInfo.InvariantCulture);
}
