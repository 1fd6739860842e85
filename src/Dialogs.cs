/*
 * Asks a question in an untitled modal dialog and returns true only when the primary button closed
 * it.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using static ZaldaDex.Core.L10n;

namespace ZaldaDex.Cookbook;

public static class Dialogs {
    public static async Task<bool> ConfirmAsync(Window owner, string text, string button) {
        var dialog = new DialogWindow("", Ui.Body(text), primary: button, close: L("cancel"), width: 440);
        return await dialog.ShowAsync(owner) == DialogResult.Primary;
    }
}
