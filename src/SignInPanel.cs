/*
 * Builds the sign-in card. Both buttons share Press, which calls signedIn when the account already
 * holds a token. Otherwise it calls signIn with whether to create an account and the trimmed
 * e-mail, which is empty when the box is.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using ZaldaDex.Core;

namespace ZaldaDex.Cookbook;

/// The e-mail box with the sign-in and create-account buttons.
public static class SignInPanel
{
    public static Control Create(Account account, Func<bool, string, Task> signIn, Func<Task> signedIn)
    {
        var email = new TextBox { Watermark = L10n.L("account_email"), Width = 360, HorizontalAlignment = HorizontalAlignment.Left };
        async Task Press(bool signUp)
        {
            if (account.SignedIn) await signedIn();
            else await signIn(signUp, (email.Text ?? "").Trim());
        }
        return Ui.Card(Ui.Stack(8, email, Ui.Row(8,
            Ui.Accent(L10n.L("account_sign_in"), async (_, _) => await Press(false)),
            Ui.Plain(L10n.L("account_create"), async (_, _) => await Press(true)))));
    }
}
