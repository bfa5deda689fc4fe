using BrireLor.Models;
using Microsoft.Maui.Controls.Shapes;
using Shapes = Microsoft.Maui.Controls.Shapes;
using System.Net.Http;
using System.Text.Json;
#if WINDOWS
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using UiButton = Microsoft.UI.Xaml.Controls.Button;
using UiFrame = Microsoft.UI.Xaml.Controls.Frame;
using UiBorder = Microsoft.UI.Xaml.Controls.Border;
using UiScrollViewer = Microsoft.UI.Xaml.Controls.ScrollViewer;
using UiPanel = Microsoft.UI.Xaml.Controls.Panel;
using UiGrid = Microsoft.UI.Xaml.Controls.Grid;
using UiStackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using UiControl = Microsoft.UI.Xaml.Controls.Control;
using UiTextBox = Microsoft.UI.Xaml.Controls.TextBox;
using UiComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using UiComboBoxItem = Microsoft.UI.Xaml.Controls.ComboBoxItem;
using UiRatingControl = Microsoft.UI.Xaml.Controls.RatingControl;
using UiSelectionChangedEventArgs = Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs;
using UiRangeBaseValueChangedEventArgs = Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs;
using UiXamlRoot = Microsoft.UI.Xaml.XamlRoot;
using UiRoutedEventArgs = Microsoft.UI.Xaml.RoutedEventArgs;
using UiColors = Microsoft.UI.Colors;
using UiHorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using PdfDocument = Windows.Data.Pdf.PdfDocument;
using PdfPage = Windows.Data.Pdf.PdfPage;
using UiThickness = Microsoft.UI.Xaml.Thickness;
#endif
using System.Runtime.CompilerServices;

namespace BrireLor;

[QueryProperty(nameof(EmployeeId), "id")]
public partial class EmployeePage : ContentPage {
}
