/*
 * Builds two small Avalonia control trees and returns each root as an object: a two-column row
 * with a label, a link-style button, a selectable text and a muted note, and a lone text block
 * with a bound Text. Each Build method makes one context from the service provider and shares it
 * across every binding in that tree. Each control is pushed as parent while its properties and
 * bindings are set and popped afterwards, inside a BeginInit/EndInit pair. ProvideBinding is the
 * single path by which every compiled binding here is produced.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using Contacts.ViewModels;
using System;
namespace Contacts.Views;
public partial class MainWindow : global::Avalonia.Controls.Window
{
    private partial class XamlClosure_3
    {
        /// <summary>
        /// Sets the context's target property only while the extension produces its binding, so the
        /// extension can see which property it will feed; the binding comes back to the caller,
        /// which applies it with Bind or passes it to a setter helper.
        /// </summary>
        private static global::Avalonia.Data.CompiledBinding ProvideBinding(CompiledAvaloniaXaml.XamlIlContext.Context<Contacts.Views.MainWindow> xamlIlContext, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension extension, global::Avalonia.AvaloniaProperty targetProperty)
        {
            xamlIlContext.ProvideTargetProperty = targetProperty;
            var binding = extension.ProvideValue(xamlIlContext);
            // Cleared straight after so a later ProvideValue on the same shared context never sees
            // the previous call's target property; if this step is dropped, the next binding built
            // without a target would inherit a stale one.
            xamlIlContext.ProvideTargetProperty = null;
            return binding;
        }

        /// <summary>
        /// Builds the row: a Grid whose column 0 holds a top-aligned label and whose column 1 holds
        /// a StackPanel of a button, a selectable text block and a muted text block.
        /// </summary>
        public static object Build_4(global::System.IServiceProvider serviceProvider)
        {
            // One context serves the whole tree; its parent stack and target property are mutated
            // by every step below, so they must be left balanced and cleared.
            var xamlIlContext = CreateContext(serviceProvider);
            // The root is recorded on the context before any child is built, so bindings provided
            // for nested controls can reach it.
            xamlIlContext.IntermediateRoot = new Grid();
            var xamlIlNameScopeRoot = xamlIlContext.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)xamlIlNameScopeRoot).BeginInit();
            var xamlIlTargetTyped = (Grid)xamlIlNameScopeRoot;
            {
                // Pushed here and popped just before EndInit below; every PushParent in this
                // method is matched by a PopParent in the same block, keeping the stack depth back
                // at zero on return.
                xamlIlContext.PushParent(xamlIlTargetTyped);
                var xamlIlParent = xamlIlNameScopeRoot;
                var ctrl = (Grid)xamlIlParent;
                var xamlIlParent2 = ctrl;
                var ctrl2 = (Grid)xamlIlParent2;
                {
                    // Column 0 is a fixed 112 pixels and column 1 takes the rest; in a
                    // 400-pixel-wide row the value column gets 400 - 112 = 288 pixels.
                    ctrl2.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions
                    {
                        new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(112.0, global::Avalonia.Controls.GridUnitType.Pixel)),
                        new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star))
                    };
                    // Only top and bottom margins of 4 are set; Avalonia margins do not collapse,
                    // so two such rows placed one after another sit 8 pixels apart.
                    ctrl2.Margin = new global::Avalonia.Thickness(0.0, 4.0, 0.0, 4.0);
                    var xamlIlParent3 = ctrl2.Children;
                    var ctrl3 = new global::Avalonia.Controls.TextBlock();
                    var xamlIlParent4 = ctrl3;
                    ((global::System.ComponentModel.ISupportInitialize)xamlIlParent4).BeginInit();
                    // The label joins the grid's children while still between BeginInit and
                    // EndInit, so its class, binding and alignment below are applied before its
                    // initialization completes.
                    xamlIlParent3.Add(ctrl3);
                    var xamlIlParent5 = xamlIlParent4;
                    var ctrl4 = (global::Avalonia.Controls.TextBlock)xamlIlParent5;
                    {
                        xamlIlContext.PushParent(ctrl4);
                        ((global::Avalonia.StyledElement)ctrl4).Classes.Add("cardLabel");
                        ((global::Avalonia.AvaloniaObject)ctrl4).Bind(global::Avalonia.Controls.TextBlock.TextProperty, ProvideBinding(xamlIlContext, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bpa(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()), global::Avalonia.Controls.TextBlock.TextProperty));
                        // Top alignment keeps the label level with the first line of the value
                        // column when the text there wraps onto several lines.
                        ctrl4.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top;
                        xamlIlContext.PopParent();
                    }
                    ((global::System.ComponentModel.ISupportInitialize)xamlIlParent4).EndInit();
                    // Second child of the grid; it gets no explicit row, so it shares the single
                    // row with the label.
                    var xamlIlParent6 = ctrl2.Children;
                    var ctrl5 = new global::Avalonia.Controls.StackPanel();
                    var xamlIlParent7 = ctrl5;
                    ((global::System.ComponentModel.ISupportInitialize)xamlIlParent7).BeginInit();
                    xamlIlParent6.Add(ctrl5);
                    var xamlIlParent8 = xamlIlParent7;
                    var ctrl6 = (global::Avalonia.Controls.StackPanel)xamlIlParent8;
                    {
                        xamlIlContext.PushParent(ctrl6);
                        ((global::Avalonia.AvaloniaObject)ctrl6).SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 1);
                        var xamlIlParent9 = ctrl6;
                        var xamlIlParent10 = xamlIlParent9;
                        var ctrl7 = (global::Avalonia.Controls.StackPanel)xamlIlParent10;
                        var xamlIlParent11 = ctrl7.Children;
                        // The button carries the "link" style class and gets visibility, tooltip,
                        // command and command-parameter bindings before its content is built.
                        var ctrl8 = new global::Avalonia.Controls.Button();
                        var xamlIlParent12 = ctrl8;
                        ((global::System.ComponentModel.ISupportInitialize)xamlIlParent12).BeginInit();
                        xamlIlParent11.Add(ctrl8);
                        var xamlIlParent13 = xamlIlParent12;
                        var ctrl9 = (global::Avalonia.Controls.Button)xamlIlParent13;
                        {
                            xamlIlContext.PushParent(ctrl9);
                            ((global::Avalonia.StyledElement)ctrl9).Classes.Add("link");
                            ((global::Avalonia.AvaloniaObject)ctrl9).Bind(global::Avalonia.Visual.IsVisibleProperty, ProvideBinding(xamlIlContext, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bpc(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()), global::Avalonia.Visual.IsVisibleProperty));
                            // The tooltip binding is built with ToolTip.TipProperty as its target
                            // and handed to a setter helper rather than bound directly with Bind.
                            CompiledAvaloniaXaml.XamlDynamicSetters.cax(ctrl9, ProvideBinding(xamlIlContext, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bpe(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()), global::Avalonia.Controls.ToolTip.TipProperty));
                            ((global::Avalonia.AvaloniaObject)ctrl9).Bind(global::Avalonia.Controls.Button.CommandProperty, ProvideBinding(xamlIlContext, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.ItemsControl), 0).Property(global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<global::Contacts.ViewModels.ContactCardViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.bpg(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build())
                            {
                                // The command path climbs to the nearest ItemsControl ancestor
                                // (level 0), reads its DataContext and casts it to
                                // ContactCardViewModel; if no ancestor exists or the cast fails,
                                // the fallback leaves Command null instead of keeping a failed
                                // value.
                                FallbackValue = null,
                            }, global::Avalonia.Controls.Button.CommandProperty));
                            // An extension with no path binds to the button's own data context, so
                            // the command parameter is the current item itself rather than one of
                            // its properties.
                            CompiledAvaloniaXaml.XamlDynamicSetters.cay(ctrl9, ProvideBinding(xamlIlContext, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(), global::Avalonia.Controls.Button.CommandParameterProperty));
                            var ctrl10 = new global::Avalonia.Controls.TextBlock();
                            var xamlIlParent15 = ctrl10;
                            ((global::System.ComponentModel.ISupportInitialize)xamlIlParent15).BeginInit();
                            // A TextBlock is used as the content instead of a plain string so the
                            // wrapping and font size below can apply to the button's label.
                            ctrl9.Content = ctrl10;
                            var xamlIlParent16 = xamlIlParent15;
                            var ctrl11 = (global::Avalonia.Controls.TextBlock)xamlIlParent16;
                            {
                                xamlIlContext.PushParent(ctrl11);
                                var xamlIlParent17 = ctrl11;
                                var ctrl12 = (global::Avalonia.Controls.TextBlock)xamlIlParent17;
                                ((global::Avalonia.AvaloniaObject)ctrl12).Bind(global::Avalonia.Controls.TextBlock.TextProperty, ProvideBinding(xamlIlContext, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bpj(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()), global::Avalonia.Controls.TextBlock.TextProperty));
                                // Wrapping lets long values break inside the star column rather
                                // than widen the row.
                                ctrl12.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                                ctrl12.FontSize = 13.5;
                                xamlIlContext.PopParent();
                            }
                            ((global::System.ComponentModel.ISupportInitialize)xamlIlParent15).EndInit();
                            xamlIlContext.PopParent();
                        }
                        ((global::System.ComponentModel.ISupportInitialize)xamlIlParent12).EndInit();
                        var xamlIlParent18 = ctrl6.Children;
                        // The selectable block binds its Text through the same accessor as the
                        // button's inner text, but has its own visibility binding, so the two are
                        // shown or hidden independently.
                        var ctrl13 = new global::Avalonia.Controls.SelectableTextBlock();
                        var xamlIlParent19 = ctrl13;
                        ((global::System.ComponentModel.ISupportInitialize)xamlIlParent19).BeginInit();
                        xamlIlParent18.Add(ctrl13);
                        var xamlIlParent20 = xamlIlParent19;
                        var ctrl14 = (global::Avalonia.Controls.SelectableTextBlock)xamlIlParent20;
                        {
                            xamlIlContext.PushParent(ctrl14);
                            var xamlIlParent21 = ctrl14;
                            var ctrl15 = (global::Avalonia.Controls.SelectableTextBlock)xamlIlParent21;
                            ((global::Avalonia.AvaloniaObject)ctrl15).Bind(global::Avalonia.Visual.IsVisibleProperty, ProvideBinding(xamlIlContext, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bpl(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()), global::Avalonia.Visual.IsVisibleProperty));
                            ((global::Avalonia.AvaloniaObject)ctrl15).Bind(global::Avalonia.Controls.TextBlock.TextProperty, ProvideBinding(xamlIlContext, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bpj(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()), global::Avalonia.Controls.TextBlock.TextProperty));
                            // ctrl15 and ctrl14 are the same SelectableTextBlock, so wrapping and
                            // font size both land on one control and match the button text's 13.5.
                            ctrl15.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                            ctrl14.FontSize = 13.5;
                            xamlIlContext.PopParent();
                        }
                        ((global::System.ComponentModel.ISupportInitialize)xamlIlParent19).EndInit();
                        var xamlIlParent22 = ctrl6.Children;
                        // Third child of the panel, styled with the "muted" class, whose Text and
                        // visibility come from two separate bindings.
                        var ctrl16 = new global::Avalonia.Controls.TextBlock();
                        var xamlIlParent23 = ctrl16;
                        ((global::System.ComponentModel.ISupportInitialize)xamlIlParent23).BeginInit();
                        xamlIlParent22.Add(ctrl16);
                        var xamlIlParent24 = xamlIlParent23;
                        var ctrl17 = (global::Avalonia.Controls.TextBlock)xamlIlParent24;
                        {
                            xamlIlContext.PushParent(ctrl17);
                            ((global::Avalonia.StyledElement)ctrl17).Classes.Add("muted");
                            // The Text binding is produced first and held in a local, then applied
                            // on the following line; the target property is cleared again before
                            // the visibility binding is provided.
                            var xamlIlProperty0 = ProvideBinding(xamlIlContext, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bpo(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()), global::Avalonia.Controls.TextBlock.TextProperty);
                            ((global::Avalonia.AvaloniaObject)ctrl17).Bind(global::Avalonia.Controls.TextBlock.TextProperty, xamlIlProperty0);
                            ((global::Avalonia.AvaloniaObject)ctrl17).Bind(global::Avalonia.Visual.IsVisibleProperty, ProvideBinding(xamlIlContext, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.bpq(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()), global::Avalonia.Visual.IsVisibleProperty));
                            xamlIlContext.PopParent();
                        }
                        ((global::System.ComponentModel.ISupportInitialize)xamlIlParent23).EndInit();
                        // Pops the StackPanel pushed at the start of its block, returning the
                        // parent stack to the grid before the panel's EndInit.
                        xamlIlContext.PopParent();
                    }
                    ((global::System.ComponentModel.ISupportInitialize)xamlIlParent7).EndInit();
                }
                // Pops the grid root, leaving the context's parent stack as it was when this
                // method began.
                xamlIlContext.PopParent();
            }
            ((global::System.ComponentModel.ISupportInitialize)xamlIlNameScopeRoot).EndInit();
            // The root is returned only after EndInit, so callers receive a fully initialized grid
            // with all children attached.
            return xamlIlNameScopeRoot;
        }
        /// <summary>
        /// Builds a single TextBlock whose Text is bound to a property of its data context; it
        /// follows the same context, init and push/pop order as the row builder but has no
        /// children.
        /// </summary>
        public static object Build_5(global::System.IServiceProvider serviceProvider)
        {
            var xamlIlContext = CreateContext(serviceProvider);
            xamlIlContext.IntermediateRoot = new TextBlock();
            var xamlIlNameScopeRoot = xamlIlContext.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)xamlIlNameScopeRoot).BeginInit();
            var xamlIlTargetTyped = (TextBlock)xamlIlNameScopeRoot;
            {
                xamlIlContext.PushParent(xamlIlTargetTyped);
                var xamlIlParent = xamlIlNameScopeRoot;
                var ctrl = (TextBlock)xamlIlParent;
                // The binding is created while the TextBlock is the current parent and
                // TextProperty is the target, then applied to Text on the next line.
                var xamlIlProperty0 = ProvideBinding(xamlIlContext, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.btb(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()), global::Avalonia.Controls.TextBlock.TextProperty);
                ((global::Avalonia.AvaloniaObject)ctrl).Bind(global::Avalonia.Controls.TextBlock.TextProperty, xamlIlProperty0);
                xamlIlContext.PopParent();
            }
            ((global::System.ComponentModel.ISupportInitialize)xamlIlNameScopeRoot).EndInit();
            // Returned after EndInit with its Text binding already attached; the value appears
            // once a data context is available.
            return xamlIlNameScopeRoot;
        }
    }
}
