/*
 * Builds one shared template that shows a ContentControl's content inside a padded, rounded,
 * bordered card drawn with the PaneBackground and PaneStroke resources.
 */
namespace Mail.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;

public partial class AccountEditorWindow : Window
{
    private static readonly FuncControlTemplate<ContentControl> CardTemplate = new((owner, scope) =>
    {
        var card = new Border
        {
            Name = "card",
        };
        // Registering the card in the template's name scope lets it be found by name once the
        // template is applied.
        scope.Register("card", card);
        // Resource observables re-apply the brushes when these resources change, for example on a
        // theme switch.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("PaneBackground"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("PaneStroke"));
        // Template priority lets local values or style triggers on the card override these
        // defaults.
        card.SetValue(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1), BindingPriority.Template);
        card.SetValue(Border.CornerRadiusProperty, new CornerRadius(6, 6, 6, 6), BindingPriority.Template);
        card.SetValue(Decorator.PaddingProperty, new Thickness(12, 10, 12, 10), BindingPriority.Template);

        var presenter = new ContentPresenter();
        card.Child = presenter;
        // The template binding keeps the presenter showing the owning control's current Content.
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));

        return card;
    });
}
