/*
 * Forwards two page events to the page's view model: a toggle button's checked state sets whether
 * a heading is expanded, and an add button passes its own parameter group to be given a new
 * setting.
 */
using System;
using System.Text.Json;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using FluentAvalonia.UI.Controls;
using Scanner.Application.Contract;
using Scanner.Desktop.Dialogs;
using Scanner.Desktop.Localization;

namespace Scanner.Desktop.Features.Template;

public partial class TemplatePage : UserControl
{
    protected void OnToggleSdkParameterFamily(object? sender, RoutedEventArgs e)
    {
        // An indeterminate (null) IsChecked counts as collapsed.
        if (DataContext is TemplatePageViewModel vm && sender is ToggleButton heading)
            vm.IsHeadingExpanded = heading.IsChecked == true;
    }

    protected async void OnAddSdkSettingClick(object? sender, RoutedEventArgs e)
    {
        // The group comes from the clicked button's own DataContext, so each button adds to its
        // own group.
        if (sender is Button { DataContext: SdkParameterGroupViewModel sdk } && DataContext is TemplatePageViewModel vm)
            await vm.AddSdkSettingAsync(sdk);
    }
}
