/*
 * Builds the stacked editor for one order line's plan, binding each control by property name to
 * the line's item model, which the layout inherits as its binding context from its parent. The
 * entries and checkbox are enabled through CanEditPlan, and the sample details entry is shown only
 * while SampleRequired is true, so the view reacts to model changes without being rebuilt.
 */
using BrireLor.Models;
using Microsoft.Maui.Controls;

namespace BrireLor;

public partial class ManufacturingOrderPage : ContentPage
{
    /// <summary>Builds the plan fields of one order line, bound to its <see cref="ManufacturingOrderItemModel"/>.</summary>
    private static View CreateOrderLinePlanFields()
    {
        // Children appear top to bottom in the order they are added below.
        var layout = new VerticalStackLayout();

        // nameof keeps each path in step with renamed model properties, where a mistyped string
        // would only fail silently at runtime.
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.ContainerMaterial)));
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.BurnTimeHours)));
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.PackageContents)));
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.Description)));
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.AromaDescription)));
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.ColorAndDecor)));
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.DesignRequirements)));
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.MockupDetails)));
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.ConsumerPackaging)));
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.TransportPackaging)));
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.LabelRequirements)));
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.Specification)));
        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.SafetyInstructions)));

        var sampleRequired = new CheckBox();
        // IsChecked binds two-way by default, so ticking the box writes SampleRequired back and
        // drives the details entry's visibility.
        sampleRequired.SetBinding(CheckBox.IsCheckedProperty, nameof(ManufacturingOrderItemModel.SampleRequired));
        sampleRequired.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));
        layout.Add(sampleRequired);

        var sampleDetails = CreatePlanEntry(nameof(ManufacturingOrderItemModel.SampleDetails));
        // This adds to the enabled binding from CreatePlanEntry, so a shown details field is still
        // read-only unless CanEditPlan is true.
        sampleDetails.SetBinding(VisualElement.IsVisibleProperty, nameof(ManufacturingOrderItemModel.SampleRequired));
        layout.Add(sampleDetails);

        layout.Add(CreatePlanEntry(nameof(ManufacturingOrderItemModel.Tolerances)));

        return layout;
    }

    /// <summary>Creates an entry bound to a plan field, editable only while the plan can be edited.</summary>
    private static Entry CreatePlanEntry(string path)
    {
        var entry = new Entry();
        // Entry text binds two-way by default, so typing updates the model property named by path.
        entry.SetBinding(Entry.TextProperty, path);
        entry.SetBinding(VisualElement.IsEnabledProperty, nameof(ManufacturingOrderItemModel.CanEditPlan));
        return entry;
    }
}
