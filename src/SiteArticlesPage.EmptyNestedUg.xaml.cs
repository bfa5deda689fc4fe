/*
 * Nests a private sealed partial class with an empty constructor inside the page.
 */
using Microsoft.Maui.Controls;

namespace BrireLor
{
    public partial class SiteArticlesPage : ContentPage
    {
        private sealed partial class ug
        {
            /// <summary>
            /// Construction sets no state.
            /// </summary>
            public ug()
            {
            }
        }
    }
}
