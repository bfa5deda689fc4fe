/*
 * Shell navigation fills the page's OrderId and B2BDraftParameter from the "id" and "b2bdraft"
 * query keys.
 */
using CommunityToolkit.Maui.Views;
using Syncfusion.Maui.Sliders;

namespace BrireLor;

[QueryProperty(nameof(OrderId), "id")]
[QueryProperty(nameof(B2BDraftParameter), "b2bdraft")]
public partial class ManufacturingOrderPage : ContentPage
{
	private sealed partial class OrderEditState
	{
		/// <summary>
		/// The empty body leaves every member at its default value.
		/// </summary>
		public OrderEditState()
		{
		}
	}
}
