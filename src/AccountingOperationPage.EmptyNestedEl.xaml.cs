/*
 * Nests a sealed, stateless class el inside the page class.
 */
namespace BrireLor;

public partial class AccountingOperationPage : ContentPage
{
    sealed partial class el
    {
        /// <summary>
        /// Constructor does no work of its own.
        /// </summary>
        public el()
        {
        }
    }
}
