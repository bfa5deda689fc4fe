/*
 * Collects counterparty details from entry fields and sends them with the stored "UserMode"
 * preference to ApiServices.NewSkladAsync. It writes the returned PDF to the app cache, opens it
 * in an external viewer and closes this modal page. The press and release handlers scale the
 * button's enclosing Border for tactile feedback.
 */
using BrireLor.Models;
using BrireLor.Services;
using System.Net.Http.Json;
using System.Net.Http;

namespace BrireLor.DopPages;

public partial class AddSklad : ContentPage
{
	readonly ApiServices _apiServices = new ApiServices();

	public AddSklad()
	{
		InitializeComponent();
	}
	/// <summary>
	/// Checks the element itself first, then walks up the Parent chain; returns null if no ancestor
	/// of type T exists.
	/// </summary>
	private T FindParent<T>(Element element) where T : Element
	{
		while (element != null)
		{
			if (element is T t)
				return t;

			element = element.Parent;
		}

		return null;
	}
	private async void OnPressed(object sender, EventArgs e)
	{
		if (sender is Button btn)
		{
			// Scales the nearest Border ancestor rather than the button, so the whole card shrinks
			// to 96% over 80 ms; OnReleased restores it to 1.
			var border = FindParent<Border>(btn);
			if (border != null)
				await border.ScaleToAsync(0.96, 80, Easing.CubicOut);
		}
	}

	private async void OnReleased(object sender, EventArgs e)
	{
		if (sender is Button btn)
		{
			var border = FindParent<Border>(btn);
			if (border != null)
				await border.ScaleToAsync(1, 80, Easing.CubicOut);
		}
	}

	private async void Button_Clicked(object sender, EventArgs e)
	{
		ContragentsModel model = new ContragentsModel();
		// Null or empty entries are skipped, leaving that model property at its default.
		if (!string.IsNullOrEmpty(NameEntry.Text)) model.name = NameEntry.Text;
		if (!string.IsNullOrEmpty(INNEntry.Text)) model.inn = INNEntry.Text;
		if (!string.IsNullOrEmpty(RegionEntry.Text)) model.region = RegionEntry.Text;
		if (!string.IsNullOrEmpty(CityEntry.Text)) model.city = CityEntry.Text;
		if (!string.IsNullOrEmpty(StreetEntry.Text)) model.street = StreetEntry.Text;
		if (!string.IsNullOrEmpty(BuildingEntry.Text)) model.building = BuildingEntry.Text;
		if (!string.IsNullOrEmpty(PhoneEntry.Text)) model.phone = PhoneEntry.Text;
		if (!string.IsNullOrEmpty(SignatoryEntry.Text)) model.signatory = SignatoryEntry.Text;
		if (!string.IsNullOrEmpty(OgrnEntry.Text)) model.ogrn = OgrnEntry.Text;
		if (!string.IsNullOrEmpty(EmailEntry.Text)) model.email = EmailEntry.Text;
		if (!string.IsNullOrEmpty(DocumEntry.Text)) model.docum = DocumEntry.Text;

		var result = await _apiServices.NewSkladAsync(Preferences.Get("UserMode", ""), model);

		// On a null result the modal stays open, so the user can retry.
		if (result == null)
		{
			await DisplayAlertAsync("Ошибка", "Не удалось получить PDF", "OK");
			return;
		}

		// Uses the file name returned with the result, and WriteAllBytesAsync overwrites any
		// earlier file of the same name.
		string filePath = Path.Combine(FileSystem.CacheDirectory, result.FileName);
		await File.WriteAllBytesAsync(filePath, result.Bytes);

		await Launcher.OpenAsync(new OpenFileRequest(
			"PDF",
			new ReadOnlyFile(filePath)));
		await Navigation.PopModalAsync();
	}

	/// <summary>
	/// Closes the modal without sending anything.
	/// </summary>
	private async void Button_Clicked_1(object sender, EventArgs e)
	{
		await Navigation.PopModalAsync();
	}
}
