/*
 * Builds in code the controls for three templates on the device page: a single bound text line, a
 * four-part stacked entry, and a wrapping text line. Each builder creates its controls, attaches
 * compiled bindings resolved through the supplied service provider, and returns the root control.
 * The shared helper turns one property descriptor into a binding.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Scanner.Desktop.Localization;

namespace Scanner.Desktop.Features.Device;

public partial class DevicePage : UserControl
{
    private partial class XamlClosure_4
    {
        public static object? Build_6(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            var binding = new CompiledBindingExtension().ProvideValue(serviceProvider);
            // The bound value passes through LocalizedChoice before it reaches the text.
            textBlock.Bind(TextBlock.TextProperty, new ValueExtension(binding) { Converter = LocalizedChoice }.ProvideValue());
            return textBlock;
        }

        public static object? Build_7(IServiceProvider serviceProvider)
        {
            var stackPanel = new StackPanel
            {
                Spacing = 5.0,
                Margin = new Thickness(0.0, 8.0, 0.0, 8.0)
            };

            var captionText = new TextBlock();
            stackPanel.Children.Add(captionText);
            captionText.Bind(TextBlock.TextProperty, CreatePropertyBinding(serviceProvider, XamlIlHelpers.djn()));
            captionText.FontSize = 12.0;
            // The brush comes from a resource observable rather than a fixed value, so the caption
            // follows the resource if it changes.
            captionText.Bind(TextBlock.ForegroundProperty, captionText.GetResourceObservable("TextFillColorSecondaryBrush"));
            captionText.TextWrapping = TextWrapping.Wrap;

            // Only the value uses a SelectableTextBlock, so its text can be selected and copied
            // while the caption and note cannot.
            var valueText = new SelectableTextBlock();
            stackPanel.Children.Add(valueText);
            valueText.Bind(TextBlock.TextProperty, CreatePropertyBinding(serviceProvider, XamlIlHelpers.djp()));
            valueText.TextWrapping = TextWrapping.Wrap;

            var noteText = new TextBlock();
            stackPanel.Children.Add(noteText);
            noteText.Bind(TextBlock.TextProperty, CreatePropertyBinding(serviceProvider, XamlIlHelpers.djr()));
            noteText.FontSize = 12.0;
            noteText.Bind(TextBlock.ForegroundProperty, noteText.GetResourceObservable("TextFillColorSecondaryBrush"));
            noteText.TextWrapping = TextWrapping.Wrap;

            // Each entry ends with a separator, so consecutive entries are visibly divided.
            var separator = new Separator
            {
                Margin = new Thickness(0.0, 6.0, 0.0, 6.0)
            };
            stackPanel.Children.Add(separator);

            return stackPanel;
        }

        public static object? Build_8(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, CreatePropertyBinding(serviceProvider, XamlIlHelpers.dlh()));
            textBlock.TextWrapping = TextWrapping.Wrap;
            return textBlock;
        }

        private static CompiledBinding CreatePropertyBinding(IServiceProvider serviceProvider, IPropertyInfo property)
        {
            // The path has a single property step read through an INotifyPropertyChanged accessor,
            // so the target updates whenever the source raises a change for that property.
            var path = new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            return new CompiledBindingExtension(path).ProvideValue(serviceProvider);
        }
    }
}
