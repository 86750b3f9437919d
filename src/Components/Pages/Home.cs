/*
 * Sends any visit to the root path on to the groups page with a full browser reload rather than
 * client-side routing.
 */
using Microsoft.AspNetCore.Components;

namespace AudioChat.App.Components.Pages
{
    [Route("/")]
    public class Home : ComponentBase
    {
        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

        protected override void OnInitialized()
        {
            Navigation.NavigateTo("groups", forceLoad: true);
        }
    }
}
