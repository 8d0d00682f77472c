/*
 * Autocomplete search box that raises Submitted whenever its selection adapter commits a choice.
 * OnApplyTemplate rewires its handlers each time a template is applied, and it keeps the
 * suggestion list and all of its item containers out of keyboard focus.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Utils;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Scanner.Desktop.Shell;

public sealed class ShellPageSearchBox : AutoCompleteBox
{
    private ISelectionAdapter? _selectionAdapter;
    private SelectingItemsControl? _suggestions;

    /// <summary>
    /// Makes this subclass use the stock AutoCompleteBox theme and template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(AutoCompleteBox);
    public event EventHandler? Submitted;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // Handlers on the previous template's parts are removed before base.OnApplyTemplate
        // replaces them, so they are never attached twice.
        if (_selectionAdapter is not null)
        {
            _selectionAdapter.Commit -= OnSelectionCommitted;
        }

        if (_suggestions is not null)
        {
            _suggestions.ContainerPrepared -= OnSuggestionPrepared;
        }

        base.OnApplyTemplate(e);

        _selectionAdapter = SelectionAdapter;
        if (_selectionAdapter is not null)
        {
            _selectionAdapter.Commit += OnSelectionCommitted;
        }

        // Found by template part name; if the part is missing, no focus changes are made.
        _suggestions = e.NameScope.Find<SelectingItemsControl>("PART_SelectingItemsControl");
        if (_suggestions is not null)
        {
            _suggestions.Focusable = false;
            _suggestions.ContainerPrepared += OnSuggestionPrepared;
            // Containers realized before this point are set here, and later ones are handled by
            // ContainerPrepared.
            foreach (var container in _suggestions.GetRealizedContainers())
            {
                container.Focusable = false;
            }
        }
    }

    private void OnSuggestionPrepared(object? sender, ContainerPreparedEventArgs e) =>
        e.Container.Focusable = false;

    private void OnSelectionCommitted(object? sender, RoutedEventArgs e) =>
        Submitted?.Invoke(this, EventArgs.Empty);
}
