using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Contacts.Core;

namespace Contacts.ViewModels;

/// A smart group being written. The rules often come from a saved group, but
/// could just as easily come from "Save as smart group" – they're an
/// ordinary, editable list either way.
public sealed partial class SmartGroupEditorViewModel : ObservableObject
{
    Func<SmartGroupDefinition, int> _count;
    string _id;

    public SmartGroupEditorViewModel(
        SmartGroupDefinition group,
        bool isNew,
        Func<SmartGroupDefinition, int> count,
        IReadOnlyList<Choice<string>> groups,
        IReadOnlyList<Choice<string>> books)
    {
        _count = count;
        _id = group.Id;
        IsNew = isNew;
        Groups = groups;
        Books = books;
        _name = group.Name;
        _match = group.MatchAll ? MatchChoices[0] : MatchChoices[1];
        // An empty rule list still gets one blank row, so the editor never opens with nothing to
        // fill in and Remove's one-row floor holds from the start.
        foreach (var rule in group.Rules.DefaultIfEmpty(new SmartRule()))
            Rules.Add(new SmartRuleEditor(this, rule));
        Recount();
    }

    public bool IsNew { get; }
    public string Title => IsNew ? "New Smart Group" : "Edit Smart Group";
    public string SaveLabel => IsNew ? "Create" : "Save";
    public static IReadOnlyList<Choice<bool>> MatchChoices { get; } =
    [
        new(true, "all"),
        new(false, "any"),
    ];
    public ObservableCollection<SmartRuleEditor> Rules { get; } = [];
    public IReadOnlyList<Choice<string>> Groups { get; }
    public IReadOnlyList<Choice<string>> Books { get; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    string _name;
    [ObservableProperty]
    Choice<bool> _match;
    [ObservableProperty]
    string _matchSummary = string.Empty;
    [ObservableProperty]
    string? _error;

    partial void OnMatchChanged(Choice<bool> value) => Recount();

    /// Set by the window: true closes it with the group saved, false without.
    public Action<bool>? Close { get; set; }

    /// The group as written. Only meaningful on the dialog's OK.
    public SmartGroupDefinition Result => new()
    {
        Id = _id,
        Name = Name.Trim(),
        MatchAll = Match.Value,
        Rules = Rules.Select(r => r.ToRule()).ToList(),
    };

    /// "3 cards match." – and nothing at all until there's a rule worth
    /// counting, so a half-filled row doesn't claim to match the whole book.
    public void Recount()
    {
        // Only an empty list skips the update; then MatchSummary keeps whatever it last held.
        if (Rules.Count == 0)
            return;
        var complete = Rules.Count(r => SmartRules.IsComplete(r.ToRule()));
        if (complete == 0)
        {
            MatchSummary = "Finish a condition to see which cards match.";
        }
        else
        {
            // Result is built from every row, complete or not, and handed to the count function as
            // is.
            var count = _count(Result);
            MatchSummary = count switch
            {
                0 => "No cards match.",
                1 => "1 card matches.",
                _ => $"{count:N0} cards match.",
            };
        }
        // The error clears as soon as one condition is complete, even before Save is pressed
        // again.
        if (complete > 0)
            Error = null;
    }

    /// "+" after a row: the same shape of condition with a value to fill in,
    /// so a common case (Organization contains X) is one click from the last.
    public void AddAfter(SmartRuleEditor row)
    {
        var next = row.ToRule().Clone();
        next.Value = string.Empty;
        // An operator that needs no value would leave the new row nothing to fill, so it falls
        // back to the field's first operator.
        if (!SmartRules.NeedsValue(next.Operator))
            next.Operator = SmartRules.OperatorsFor(next.Field)[0];
        // IsInNextDays gets a starting value of "30", so that row is complete the moment it
        // appears.
        if (next.Operator == SmartOperator.IsInNextDays)
            next.Value = "30";
        // Inserting at the clicked row's index plus one keeps the new row directly below it.
        Rules.Insert(Rules.IndexOf(row) + 1, new SmartRuleEditor(this, next));
        UpdateRemovable();
        Recount();
    }

    public void Remove(SmartRuleEditor row)
    {
        // At least one row always remains, matching CanRemoveRules.
        if (Rules.Count <= 1)
            return;
        Rules.Remove(row);
        UpdateRemovable();
        Recount();
    }

    void UpdateRemovable()
    {
        // Every row re-reads CanRemoveRules, because the count that decides it has just changed.
        foreach (var r in Rules)
            r.NotifyRemovable();
    }

    public bool CanRemoveRules => Rules.Count > 1;

    /// <summary>
    /// A name of only spaces cannot be saved; Result stores the trimmed name.
    /// </summary>
    bool CanSave => Name.Trim().Length > 0;

    /// A rule left incomplete simply isn't a rule; a group with none is, and
    /// would sit in the sidebar matching every card. Catch that here rather
    /// than at the file.
    [RelayCommand(CanExecute = nameof(CanSave))]
    void Save()
    {
        // This check runs only on Save, since CanSave looks at the name alone.
        if (!Rules.Any(r => SmartRules.IsComplete(r.ToRule())))
        {
            Error = "Give at least one condition a value, such as a company or a number of days.";
            return;
        }
        Close?.Invoke(true);
    }

    [RelayCommand]
    void Cancel() => Close?.Invoke(false);
}
