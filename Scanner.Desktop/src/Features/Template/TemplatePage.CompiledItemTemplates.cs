/*
 * Builds, in code, the visual trees for four item templates of TemplatePage: a two-column text
 * row, a row with a title, a failure notice and a details button with a flyout, an empty wrap
 * panel, and a single bound text block. Each Build method takes the service provider it is given
 * and returns a new root control. Two shared helpers keep the bindings uniform. BindTo makes
 * compiled bindings to the item's data, and can negate them. BindResource ties a property to a
 * resource key.
 */
namespace Scanner.Desktop.Features.Template
{
    using System;
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Data.Core;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Media;
    using CompiledAvaloniaXaml;
    using Scanner.Desktop.Localization;

    public partial class TemplatePage : UserControl
    {
        private partial class XamlClosure_14
        {
            /// <summary>
            /// Builds a one-step compiled binding path to the given property, read through a
            /// property-changed accessor so the target updates when the data raises change
            /// notifications. With negate set, Not is added before the property step, so a true
            /// value arrives as false and the reverse; one source value can then drive two opposite
            /// visibilities.
            /// </summary>
            private static CompiledBinding BindTo(IPropertyInfo property, bool negate = false)
            {
                var path = new CompiledBindingPathBuilder();
                if (negate)
                {
                    path = path.Not();
                }

                return new CompiledBinding(path
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            /// <summary>
            /// Binds to the resource observable looked up from this control instead of assigning a
            /// fixed value, so the property takes the value the control resolves now and again
            /// whenever the resources it sees change.
            /// </summary>
            private static void BindResource(Control control, AvaloniaProperty property, string key)
            {
                control.Bind(property, control.GetResourceObservable(key));
            }

            public static object Build_18(IServiceProvider e)
            {
                // Two equal star columns split the width evenly between the two wrapped texts; the
                // spacing of 12 keeps them apart and the vertical margin of 5 separates rows.
                var root = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    Margin = new Thickness(0, 5, 0, 5),
                    ColumnSpacing = 12,
                };

                var left = new TextBlock();
                root.Children.Add(left);
                left.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.ewl()));
                left.TextWrapping = TextWrapping.Wrap;

                var right = new TextBlock();
                root.Children.Add(right);
                // Without this the second text would stay in column 0 and lie on top of the first.
                Grid.SetColumn(right, 1);
                right.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.ewo()));
                right.TextWrapping = TextWrapping.Wrap;

                return root;
            }

            public static object Build_19(IServiceProvider e)
            {
                // The root object must be a TemplatePage, since the button's change handler is
                // taken from it; a missing provider or another root type throws here. The name
                // scope may be absent, so registration below is null-conditional.
                var page = (TemplatePage)((IRootObjectProvider)e.GetService(typeof(IRootObjectProvider))).RootObject;
                var nameScope = e.GetService(typeof(INameScope)) as INameScope;

                // The first column takes the leftover width for the title and subtitle, while the
                // notice and the button size to their content in columns 1 and 2.
                var root = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                    ColumnSpacing = 8,
                };

                var details = new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                root.Children.Add(details);

                var title = new TextBlock();
                details.Children.Add(title);
                title.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.ewy()));
                title.FontWeight = FontWeight.SemiBold;

                var subtitle = new TextBlock();
                details.Children.Add(subtitle);
                subtitle.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.exb()));
                subtitle.Classes.Add("secondary");
                subtitle.FontSize = 12;

                var failed = new TextBlock();
                root.Children.Add(failed);
                Grid.SetColumn(failed, 1);
                failed.Bind(TextBlock.TextProperty, new TextExtension("生成失败").ProvideValue());
                // Hidden while the bound value is true, so the failure notice appears only when it
                // is false. The failure details below use the same value without negation, so the notice and
                // the failure details are never visible at the same time.
                failed.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.exd(), negate: true));
                failed.FontSize = 11;
                failed.VerticalAlignment = VerticalAlignment.Center;
                BindResource(failed, TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");

                var button = new Button();
                root.Children.Add(button);
                Grid.SetColumn(button, 2);
                button.Name = "TemplateSettingCodeMetadataButton";
                // Registering lets the button be found by name within this scope; with no scope
                // only the Name property is set.
                nameScope?.Register("TemplateSettingCodeMetadataButton", button);
                button.Classes.Add("WorkspaceToolbarAction");
                button.Bind(ToolTip.TipProperty, new TextExtension("技术信息").ProvideValue());
                button.Bind(AutomationProperties.NameProperty, new TextExtension("技术信息").ProvideValue());
                // The page handler receives every property change on the button, not only clicks.
                button.PropertyChanged += page.OnSettingCodeMetadataButtonChanged;

                // The flyout opens below the button with right edges aligned, and the pass-through
                // lets a click outside that closes it still reach the control beneath.
                var flyout = new Flyout
                {
                    Placement = PlacementMode.BottomEdgeAlignedRight,
                    OverlayDismissEventPassThrough = true,
                };

                // Width limits of 180 and 300 stop short text from shrinking the panel and make
                // long text wrap instead of widening it.
                var flyoutPanel = new StackPanel
                {
                    MinWidth = 180,
                    MaxWidth = 300,
                    Spacing = 6,
                };
                flyout.Content = flyoutPanel;

                var heading = new TextBlock();
                flyoutPanel.Children.Add(heading);
                heading.Bind(TextBlock.TextProperty, new TextExtension("技术信息").ProvideValue());
                heading.FontSize = 12;
                heading.FontWeight = FontWeight.SemiBold;

                var metadata = new SelectableTextBlock();
                flyoutPanel.Children.Add(metadata);
                metadata.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.exg()));
                metadata.FontSize = 12;
                metadata.TextWrapping = TextWrapping.Wrap;
                // Focusable lets the user select and copy the text. The failure details below do
                // the same.
                metadata.Focusable = true;

                var failureDetails = new SelectableTextBlock();
                flyoutPanel.Children.Add(failureDetails);
                failureDetails.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.exj()));
                failureDetails.FontSize = 12;
                failureDetails.TextWrapping = TextWrapping.Wrap;
                failureDetails.Focusable = true;
                // Shown only while the bound value is true, which is the opposite of the failure
                // notice above.
                failureDetails.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.exd()));

                // Clicking the button opens this flyout with the panel built above.
                button.Flyout = flyout;

                var icon = new PathIcon();
                button.Content = icon;
                icon.Width = 14;
                icon.Height = 14;
                BindResource(icon, PathIcon.ForegroundProperty, "TextFillColorSecondaryBrush");
                // F0 selects the even-odd fill rule, so where figures overlap the inner ones cut
                // holes in the outer ones instead of filling them.
                icon.Data = Geometry.Parse("F0 M8,0 A8,8 0 1 0 8,16 A8,8 0 1 0 8,0 Z M8,1.4 A6.6,6.6 0 1 0 8,14.6 A6.6,6.6 0 1 0 8,1.4 Z M7.3,7 L8.7,7 L8.7,12 L7.3,12 Z M8,4 A0.9,0.9 0 1 0 8,5.8 A0.9,0.9 0 1 0 8,4 Z");

                return root;
            }

            public static object Build_20(IServiceProvider e)
            {
                // Returns a new WrapPanel with default settings on each call, so every use gets
                // its own instance.
                return new WrapPanel();
            }

            public static object Build_21(IServiceProvider e)
            {
                // Only Text is bound; wrapping, size and weight stay at their defaults.
                var root = new TextBlock();
                root.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.elu()));
                return root;
            }
        }
    }
}
