/*
 * Shows a dialog that styles its primary button as accent and, instead of closing, runs the view
 * model's export save when export is shown.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;

namespace Scanner.Desktop.Features.DataReceive;

public partial class ReceiveExportDialog : FAContentDialog
{
    /// <summary>
    /// Reuses the base dialog's style and template for this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(FAContentDialog);

    public ReceiveExportDialog()
    {
        InitializeComponent();
        Name = "ReceiveExportDialog";
        Opened += (_, _) =>
        {
            // The templated button is looked up only once the dialog is open.
            this.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(button => button.Name == "PrimaryButton")
                ?.Classes.Add("accent");
        };
        PrimaryButtonClick += (_, args) =>
        {
            // Cancelling keeps the dialog open after the primary click.
            args.Cancel = true;
            if (DataContext is DataReceivePageViewModel vm && vm.ShowExport)
                vm.SaveExportCommand.Execute(null);
        };
    }
}
