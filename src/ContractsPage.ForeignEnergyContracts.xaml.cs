/*
 * Code-behind for a contracts list page that turns taps, swipes, sort changes and entry
 * completions into calls on the bound ContractsViewModel, mostly re-running
 * ApplyFiltersAndSortAndPagingAsync. Tapping a contract navigates through Shell, passing its id as
 * a query parameter. The page-number entry rejects bad text as it is typed, and paging is
 * reapplied only when editing completes.
 */
using BrireLor.Models;
using BrireLor.Services;
using BrireLor.ViewModels;

namespace BrireLor;

public partial class ContractsPage : ContentPage
{
    /// <summary>
    /// Casts BindingContext directly, so it throws if the context is another type, whereas the
    /// other handlers use a pattern check and do nothing.
    /// </summary>
    private ContractsViewModel Vm => (ContractsViewModel)BindingContext;

    // PDF File Types for FilePicker
    private static readonly FilePickerFileType PdfFileTypes = new(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        { DevicePlatform.WinUI, new[] { ".pdf" } },
        { DevicePlatform.Android, new[] { "application/pdf" } },
    });

    public ContractsPage()
    {
        InitializeComponent();
    }

    private async void OnContractTapped(object? sender, TappedEventArgs e)
    {
        if (e.Parameter is not ContractViewModel cvm)
            return;
        
        // For a contract with Id 42 the route is "ContractDetailsPage?id=42".
        await Shell.Current.GoToAsync($"{nameof(ContractDetailsPage)}?id={cvm.Contract.Id}");
    }

    private async void OnSortChanged(object? sender, EventArgs e)
    {
        await Vm.ApplyFiltersAndSortAndPagingAsync();
    }

    private void OnPageEntryTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.NewTextValue))
            return; // Allow user to clear the field during editing

        // For example "0", "-3" or "abc" restore the previous text, while "5" stays; an empty
        // field was already let through above.
        if (!int.TryParse(e.NewTextValue, out var val) || val < 1)
        {
            // Revert to previous valid text if modified value is invalid (negative, zero, or non-numeric)
            if (sender is Entry entry)
            {
                entry.Text = e.OldTextValue;
            }
        }
    }

    private async void OnPageEntryCompleted(object? sender, EventArgs e)
    {
        if (BindingContext is ContractsViewModel vm)
        {
            await vm.ApplyFiltersAndSortAndPagingAsync();
        }
    }

    private async void OnHeaderSwiped(object? sender, Microsoft.Maui.Controls.SwipedEventArgs e)
    {
        if (BindingContext is ContractsViewModel vm)
        {
            // Directions map crosswise: a left swipe runs SwipeRightCommand and a right swipe runs
            // SwipeLeftCommand.
            if (e.Direction == SwipeDirection.Left)
                await vm.SwipeRightCommand.ExecuteAsync(null);
            else if (e.Direction == SwipeDirection.Right)
                await vm.SwipeLeftCommand.ExecuteAsync(null);
        }
    }

    private async void OnSalesPersonEntryCompleted(object? sender, EventArgs e)
    {
        if (BindingContext is ContractsViewModel vm)
        {
            // Sync from Users list if available
            var enteredText = vm.SalesPersonUsr?.Trim();
            if (!string.IsNullOrWhiteSpace(enteredText))
            {
                // Matching ignores case on the trimmed text, so " ann " matches "Ann".
                var matchingUser = vm.Users.FirstOrDefault(u => u.CommercialName.Equals(enteredText, StringComparison.OrdinalIgnoreCase));
                if (matchingUser != null && vm.SelectedSalesPersonUsr != matchingUser)
                {
                    vm.SelectedSalesPersonUsr = matchingUser;
                    // After selecting a newly matched user, this handler returns without applying
                    // filters itself.
                    return;
                }
            }

            // Reached when the text is blank, no user matches, or the match is already selected.
            await vm.ApplyFiltersAndSortAndPagingAsync();
        }
    }

    private async void OnClientEntryCompleted(object? sender, EventArgs e)
    {
        if (BindingContext is ContractsViewModel vm)
        {
            await vm.ApplyFiltersAndSortAndPagingAsync();
        }
    }
}
