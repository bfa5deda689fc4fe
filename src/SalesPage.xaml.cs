/*
 * Builds the accounting report's row template: each row is a one-row grid whose five labels bind,
 * left to right, to a report row's label, its secondary text and its preformatted incoming,
 * outgoing and balance texts.
 */
using BrireLor.Services;
using ZXing.Net.Maui;
using BrireLor.Models;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Extensions.DependencyInjection;

namespace BrireLor;

/// <summary>
/// Accounting page.
/// </summary>
public partial class AccountingPage : ContentPage
{
	#region Layout

	/// <summary>Template for one row of the accounting report.</summary>
	private static DataTemplate ReportRowTemplate => new DataTemplate(() =>
	{
		// Only the second column is Star, so the secondary text takes the spare width while the
		// label and the three amount columns size to their content.
		var grid = new Grid
		{
			ColumnSpacing = 8,
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto),
			}
		};

		var label = new Label();
		// The typed lambda bindings resolve against each row's binding context, expected to be an
		// AccountingReportRowModel.
		label.SetBinding(Label.TextProperty, static (AccountingReportRowModel row) => row.Label);
		grid.Add(label, 0);

		var secondary = new Label();
		secondary.SetBinding(Label.TextProperty, static (AccountingReportRowModel row) => row.Secondary);
		grid.Add(secondary, 1);

		var incoming = new Label();
		incoming.SetBinding(Label.TextProperty, static (AccountingReportRowModel row) => row.IncomingText);
		grid.Add(incoming, 2);

		var outgoing = new Label();
		outgoing.SetBinding(Label.TextProperty, static (AccountingReportRowModel row) => row.OutgoingText);
		grid.Add(outgoing, 3);

		var balance = new Label();
		balance.SetBinding(Label.TextProperty, static (AccountingReportRowModel row) => row.BalanceText);
		grid.Add(balance, 4);

		// Because the property is expression-bodied, every read of it creates a new DataTemplate.
		return grid;
	});

	#endregion
}
