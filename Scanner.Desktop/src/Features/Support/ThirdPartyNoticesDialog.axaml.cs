using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FluentAvalonia.Core;
using FluentAvalonia.UI.Controls;
using System;
using Scanner.Desktop.Localization;
using static Scanner.Desktop.Localization.TextExtension;

namespace Scanner.Desktop.Features.Support;

/// <summary>Shows the bundled third-party components and license notices.</summary>
public partial class ThirdPartyNoticesDialog : FAContentDialog
{
    /// <summary>Reuses ContentDialog theming.</summary>
    protected override Type StyleKeyOverride => typeof(FAContentDialog);

    /// <summary>Initializes the notice viewer and its copy action.</summary>
    public ThirdPartyNoticesDialog()
    {
        InitializeComponent();
        Name = "ThirdPartyNoticesDialog";
        PrimaryButtonClick += (_, args) =>
        {
            // Copy the complete notice set without closing the dialog.
            args.Cancel = true;
            // Without this view model the click still stays open but copies nothing.
            if (DataContext is AboutPageViewModel viewModel)
            {
                viewModel.CopyNoticesCommand.Execute(null);
            }
        };
    }

    /// <summary>Recalculates dialog size for a text-scaled client area.</summary>
    /// <param name="clientSize">Current client size.</param>
    public void UpdateSize(Size clientSize)
    {
        // Width stays 48 px inside the client area, clamped to 320–760; e.g. a 1000 px client
        // gives 760, a 500 px client gives 452, and below 368 px the 320 floor wins.
        var width = Math.Max(320, Math.Min(760, clientSize.Width - 48));
        // Min and max share one value so the dialog keeps that exact width.
        Resources["ContentDialogMinWidth"] = width;
        Resources["ContentDialogMaxWidth"] = width;
        // Height uses the same 48 px inset, clamped to 180–720.
        Resources["ContentDialogMaxHeight"] = Math.Max(180, Math.Min(720, clientSize.Height - 48));
    }
}
