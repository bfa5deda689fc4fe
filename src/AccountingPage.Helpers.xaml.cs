/*
 * Rearranges the accounting page's grids between wide and narrow layouts by rebuilding their row
 * and column definitions and reassigning each child's row, column and span. It also holds small
 * helpers for picker dates, period checks, Russian count wording, operation type labels and file
 * names. ArrangeGrid and the compact period layout rebuild definitions through SetGrid, and every
 * layout sets positions through Place. The fixed layouts index children directly, so those grids
 * must hold at least as many children as they place.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace BrireLor;

public partial class AccountingPage : ContentPage
{
    /// <summary>
    /// Stacked puts the first child above the second in one star column. Otherwise they sit side by
    /// side, with the first column twice as wide as the second (2* against 1*).
    /// </summary>
    private void ArrangeOverviewDetails(bool stacked)
    {
        OverviewDetailsGrid.ColumnDefinitions.Clear();
        OverviewDetailsGrid.RowDefinitions.Clear();

        if (stacked)
        {
            OverviewDetailsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            OverviewDetailsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            OverviewDetailsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Place(OverviewDetailsGrid.Children[0], row: 0, column: 0, columnSpan: 1);
            Place(OverviewDetailsGrid.Children[1], row: 1, column: 0, columnSpan: 1);
            return;
        }

        OverviewDetailsGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)));
        OverviewDetailsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        OverviewDetailsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        Place(OverviewDetailsGrid.Children[0], row: 0, column: 0, columnSpan: 1);
        Place(OverviewDetailsGrid.Children[1], row: 0, column: 1, columnSpan: 1);
    }

    /// <summary>
    /// Compact uses a 2-column, 3-row grid: child 0 and child 3 span both columns, and children 1
    /// and 2 share the middle row. The wide layout is one row of auto, 180, 180 and star columns,
    /// with each child placed in the column matching its index.
    /// </summary>
    private void ArrangeOverviewPeriod(bool compact)
    {
        if (compact)
        {
            SetGrid(OverviewPeriodGrid, 2, 3);
            Place(OverviewPeriodGrid.Children[0], row: 0, column: 0, columnSpan: 2);
            Place(OverviewPeriodGrid.Children[1], row: 1, column: 0, columnSpan: 1);
            Place(OverviewPeriodGrid.Children[2], row: 1, column: 1, columnSpan: 1);
            Place(OverviewPeriodGrid.Children[3], row: 2, column: 0, columnSpan: 2);
            // The hint label goes to the left in the compact layout and to the right in the wide
            // one.
            OverviewHintLabel.HorizontalOptions = LayoutOptions.Start;
            return;
        }

        OverviewPeriodGrid.ColumnDefinitions.Clear();
        OverviewPeriodGrid.RowDefinitions.Clear();
        OverviewPeriodGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        OverviewPeriodGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(180, GridUnitType.Absolute)));
        OverviewPeriodGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(180, GridUnitType.Absolute)));
        OverviewPeriodGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        OverviewPeriodGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (var index = 0; index < OverviewPeriodGrid.Children.Count; index++)
        {
            Place(OverviewPeriodGrid.Children[index], row: 0, column: index, columnSpan: 1);
        }

        OverviewHintLabel.HorizontalOptions = LayoutOptions.End;
    }

    private static void ArrangeSearchGrid(Grid grid, bool compact)
    {
        ArrangeGrid(grid, compact ? 1 : 2);
    }

    private void ArrangeReports(int columns)
    {
        ArrangeGrid(ReportFilterGrid, columns);
    }

    /// <summary>
    /// Fills children row by row; the row count is the ceiling of children over columns. For
    /// example, 5 children in 2 columns gives 3 rows, and child 4 lands at row 2, column 0. An
    /// empty grid returns early and keeps its old definitions.
    /// </summary>
    private static void ArrangeGrid(Grid grid, int columns)
    {
        if (grid.Children.Count == 0)
        {
            return;
        }

        var rows = (int)Math.Ceiling(grid.Children.Count / (double)columns);
        SetGrid(grid, columns, rows);
        for (var index = 0; index < grid.Children.Count; index++)
        {
            Place(grid.Children[index], row: index / columns, column: index % columns, columnSpan: 1);
        }
    }

    private static void SetGrid(Grid grid, int columns, int rows)
    {
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        for (var index = 0; index < columns; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        for (var index = 0; index < rows; index++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
    }

    /// <summary>
    /// Grid's attached row, column and span setters take a BindableObject, so the view is cast
    /// before they are called.
    /// </summary>
    private static void Place(IView view, int row, int column, int columnSpan = 1)
    {
        var element = (BindableObject)view;
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetColumnSpan(element, columnSpan);
    }

    /// <summary>
    /// A picker with no date counts as today.
    /// </summary>
    private static DateTime PickerDate(DatePicker picker) => picker.Date ?? DateTime.Today;

    /// <summary>
    /// Equal dates form a valid one-day period; only a start later than the end throws.
    /// </summary>
    private static void ValidatePeriod(DateOnly from, DateOnly to)
    {
        if (from > to)
        {
            throw new InvalidOperationException("Начало периода не может быть позже окончания.");
        }
    }

    /// <summary>
    /// Whitespace-only text is treated the same as missing text.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Chooses the Russian plural form. A count ending in 1, except 11, uses one. A count ending in
    /// 2–4, except 12–14, uses few. Every other count uses many. For example, 21 gives one, 22
    /// gives few, and 12 and 111 give many.
    /// </summary>
    private static string CountText(int count, string one, string few, string many)
    {
        string word;
        if (count % 10 == 1 && count % 100 != 11)
        {
            word = one;
        }
        else
        {
            var rest = count % 10;
            word = rest >= 2 && rest <= 4 && (count % 100 < 12 || count % 100 > 14) ? few : many;
        }

        return $"{count} {word}";
    }

    /// <summary>
    /// An unknown type code is shown as the raw code instead of failing.
    /// </summary>
    private static string OperationTypeName(string type) => type switch
    {
        "income" => "Поступление",
        "expense" => "Списание",
        "transfer" => "Перемещение",
        "receivable" => "Начисление нам",
        "payable" => "Начисление к оплате",
        "payment_received" => "Получена оплата",
        "payment_made" => "Произведена оплата",
        "owner_contribution" => "Вложение владельца",
        "owner_withdrawal" => "Вывод средств",
        "opening_balance" => "Начальный остаток",
        "sale" => "Продажа",
        "reversal" => "Отмена операции",
        _ => type
    };

    /// <summary>
    /// Each character the file system forbids becomes an underscore. A name that ends up blank
    /// falls back to a default PDF name.
    /// </summary>
    private static string SafeFileName(string name)
    {
        foreach (var character in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(character, '_');
        }

        return string.IsNullOrWhiteSpace(name) ? "Бухгалтерия.pdf" : name;
    }
}
