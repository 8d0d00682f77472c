/*
 * Builds two panel templates for the template page: one yields an empty wrap panel, the other a
 * text block whose text comes from a compiled property binding passed through the localization
 * value extension. Each builder makes a context from the service provider and returns the root
 * once its initialization has ended.
 */
namespace Scanner.Desktop.Features.Template;

public partial class TemplatePage : global::Avalonia.Controls.UserControl
{
    private partial class XamlClosure_14
    {
        public static object? Build_22(global::System.IServiceProvider param)
        {
            var context = CreateContext(param);
            context!.IntermediateRoot = new global::Avalonia.Controls.WrapPanel();
            global::System.ComponentModel.ISupportInitialize initRoot = (global::System.ComponentModel.ISupportInitialize)context!.IntermediateRoot;
            // Nothing is set between begin and end, so the wrap panel is returned empty.
            initRoot.BeginInit();
            initRoot.EndInit();
            return initRoot;
        }

        public static object? Build_23(global::System.IServiceProvider param)
        {
            var context = CreateContext(param);
            context!.IntermediateRoot = new global::Avalonia.Controls.TextBlock();
            global::System.ComponentModel.ISupportInitialize initRoot = (global::System.ComponentModel.ISupportInitialize)context!.IntermediateRoot;
            initRoot.BeginInit();
            var outerParent = (global::Avalonia.Controls.TextBlock)initRoot;
            // The text block is pushed as the current parent so that the binding's value provider
            // sees it through the context.
            context!.PushParent(outerParent);
            var innerParent = outerParent;
            var bindingExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                new global::Avalonia.Data.CompiledBindingPathBuilder()
                    .Property(
                        global::CompiledAvaloniaXaml.XamlIlHelpers.BoundPropertyInfo(),
                        new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor))
                    .Build());
            // The target property is set only for this ProvideValue call and then cleared, so
            // later providers on this context do not inherit it.
            context!.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            var compiledBinding = bindingExtension.ProvideValue((global::System.IServiceProvider)context!);
            context!.ProvideTargetProperty = null;
            var localizedValue = new global::Scanner.Desktop.Localization.ValueExtension(compiledBinding);
            innerParent.Bind(
                global::Avalonia.Controls.TextBlock.TextProperty,
                localizedValue.ProvideValue());
            outerParent.FontSize = 12.0;
            // This pop balances the earlier push and must come before EndInit.
            context!.PopParent();
            initRoot.EndInit();
            return initRoot;
        }
    }
}
