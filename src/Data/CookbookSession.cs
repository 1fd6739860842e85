using ZaldaDex.Core;

namespace ZaldaDex.Cookbook.Data;

/// The signed-in cookbook account: the server-held recipe lists and the favourites.
public sealed class CookbookSession
{
    private readonly Account account;
    private readonly CookbookApi api;
    private readonly Favourites favourites;

    public CookbookSession(Account account, CookbookApi api, Favourites favourites)
    {
        this.account = account;
        this.api = api;
        this.favourites = favourites;
    }

    /// The server's lists of the account's own recipes and of the shared ones; `null` when
    /// signed out or unanswered — [Refused] tells a refusal apart from the read failing.
    public CookState? State { get; private set; }

    /// Why the server refused the lists, when it did.
    public string? Refused { get; private set; }

    /// Whether the last read failed while no lists were held.
    public bool Failed { get; private set; }

    public bool SignedIn => account.SignedIn;
    public event Action? Changed;

    /// The account's own recipes and the shared ones, in the app's recipe shape.
    public IReadOnlyList<Recipe> Mine => State?.Recipes.Select(r => r.ToRecipe()).ToList() ?? [];
    public IReadOnlyList<Recipe> Shared => State?.Shared.Select(r => r.ToRecipe()).ToList() ?? [];

    /// The server's own copy of one of the account's recipes, beside its [Mine] shape — for
    /// what only the stored copy has, such as the owner, the share codes and the photo stamp.
    public OwnRecipe? OwnOf(string id) => State?.Recipes.FirstOrDefault(r => r.Id == id);
    public bool IsOwn(string id) => OwnOf(id) != null;

    /// A recipe by id, wherever it is found: the catalogue first, then own and shared.
    public Recipe? Find(string id)
        => Catalog.Shared.Recipe(id) ?? Mine.FirstOrDefault(r => r.Id == id) ?? Shared.FirstOrDefault(r => r.Id == id);

    /// Fetch the lists when signed in. A refusal clears them and is kept so the view can say
    /// why they are empty; a failed read keeps whatever lists were already held.
    public async Task RefreshAsync()
    {
        if (!account.SignedIn)
        {
            // Signing out clears the lists and both the refusal and failure flags, so no earlier
            // account's state lingers.
            State = null;
            Refused = null;
            Failed = false;
            Changed?.Invoke();
            return;
        }
        CookState? state = await api.LoadAsync();
        // The refusal reason is copied on every read, so a successful read clears a stale one.
        Refused = api.Refused;
        if (state != null)
        {
            State = state;
            Failed = false;
            // Favourites are merged only after a successful read, against the list the server just
            // sent.
            await MergeFavouritesAsync(state);
        }
        else if (Refused != null)
            State = null;
        else
            Failed = State == null;
        Changed?.Invoke();
    }

    /// Push the local favourites the account's list lacks, keep those the server took, and
    /// make the merged set the local list.
    private async Task MergeFavouritesAsync(CookState server)
    {
        // The server's favourites are the base set. A local favourite joins it only if the server
        // accepts the push.
        var all = server.Favourites.ToHashSet();
        foreach (string local in favourites.All.Where(f => !all.Contains(f)))
            if ((await api.FavouriteAsync(local, true)).Ok) all.Add(local);
        // A local favourite whose push failed drops out of the local list here.
        favourites.ReplaceAll(all);
    }

    /// Star or unstar a recipe: the local list changes at once, and a signed-in account's server
    /// list follows.
    public async Task ToggleFavouriteAsync(string id)
    {
        // The local list changes first, and the server call's result is not checked. The server is
        // sent the new starred state, not a toggle.
        favourites.Toggle(id);
        if (account.SignedIn) await api.FavouriteAsync(id, favourites.Has(id));
    }
}
