/*
 * Exercises the groups list page: creating groups through its form, searching, and paging through
 * all groups. The helper opens the list, submits the create form and checks that the app moves to
 * the new group's page with a numeric id. The search and paging checks compare the page with
 * groups created under a random tag and with the server's own page count.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace AudioChat.App.Tests;

[Collection("App")]
public class GroupsPageTests(AppFixture app)
{
    /// <summary>
    /// Ends on the new group's page, so callers reopen the list afterwards.
    /// </summary>
    async Task CreateGroupAsync(string name, string password)
    {
        await app.OpenAsync("groups", "groups");
        await app.Page.ClickAsync("#createGroupBtn");
        await app.SubmitAsync("createGroupForm", ("groupName", name), ("groupPassword", password));
        await app.WaitForPageAsync("group");
        Assert.Matches(@"/group\?id=\d+$", app.Page.Url);
    }

    [Fact]
    public async Task CreateListSearchAndPage()
    {
        await app.SignInAsync();
        await app.OpenAsync("groups", "groups");
        await app.Page.ClickAsync("#createGroupBtn");
        // A whitespace-only name is rejected with a validation message and creates no group.
        await app.SubmitAsync("createGroupForm", ("groupName", "   "));
        await app.WaitForTextAsync("#groupNameError", "Введите название");

        // Six hex characters from a GUID make the names unique, so searching for the tag finds
        // only the groups this test made.
        var tag = Guid.NewGuid().ToString("N")[..6];
        await CreateGroupAsync($"Открытая {tag}", "");
        await CreateGroupAsync($"Закрытая {tag}", "pw");

        await app.OpenAsync("groups", "groups");
        await app.WaitForTextAsync("#myGroupsList", $"Открытая {tag}");
        await app.WaitForTextAsync("#myGroupsList", $"Закрытая {tag}");

        await app.Page.TypeAsync("#searchInput", tag);
        await app.WaitForTextAsync("#searchResultsList", $"Закрытая {tag}");
        // While a search is active, only the results section is visible.
        Assert.True(await app.VisibleAsync("searchResultsSection"));
        Assert.False(await app.VisibleAsync("myGroupsSection"));
        Assert.False(await app.VisibleAsync("globalGroupsSection"));
        var cards = await app.Page.EvaluateExpressionAsync<JsonElement>(
            "[...document.querySelectorAll('#searchResultsList .group-card')].map(c => [c.getAttribute('href'), c.textContent.includes('🔒')])");
        Assert.Equal(2, cards.GetArrayLength());
        Assert.All(cards.EnumerateArray(), c => Assert.Matches(@"^group\?id=\d+$", c[0].GetString()));
        // Of the two cards, exactly one shows the lock sign, and that is the password group.
        Assert.Equal(1, cards.EnumerateArray().Count(c => c[1].GetBoolean()));

        // Setting the value from script does not raise an input event, so the event is dispatched
        // by hand to clear the search.
        await app.Page.EvaluateExpressionAsync("const s = document.getElementById('searchInput'); s.value = ''; s.dispatchEvent(new Event('input'))");
        await app.Page.WaitForFunctionAsync("() => document.getElementById('searchResultsSection').classList.contains('hidden')");
        Assert.True(await app.VisibleAsync("myGroupsSection"));
        Assert.True(await app.VisibleAsync("globalGroupsSection"));

        // More groups than one page holds (12).
        var (client, _, _) = await app.NewClientAsync();
        // Thirteen groups are more than one page holds, so there are at least two pages whatever
        // else exists.
        for (var i = 0; i < 13; i++)
            (await client.PostAsJsonAsync("api/Groups", new { name = $"Ещё {tag} {i}" })).EnsureSuccessStatusCode();
        await app.OpenAsync("groups", "groups");
        // The page count comes from the API, because groups created by other tests change it.
        var pages = (await client.GetFromJsonAsync<JsonElement>("api/Groups")).GetProperty("totalPages").GetInt32();
        Assert.Equal($"Страница 1 из {pages}", await app.TextAsync("#globalGroupsPageInfo"));
        Assert.True(await app.Page.EvaluateExpressionAsync<bool>("document.getElementById('globalGroupsPrev').disabled"));
        for (var page = 2; page <= pages; page++)
        {
            await app.Page.ClickAsync("#globalGroupsNext");
            await app.WaitForTextAsync("#globalGroupsPageInfo", $"Страница {page} из");
        }
        // On the last page Next must be disabled and Previous enabled.
        Assert.True(await app.Page.EvaluateExpressionAsync<bool>("document.getElementById('globalGroupsNext').disabled"));
        Assert.False(await app.Page.EvaluateExpressionAsync<bool>("document.getElementById('globalGroupsPrev').disabled"));
    }
}
