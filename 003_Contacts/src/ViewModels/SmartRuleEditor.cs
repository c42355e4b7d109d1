using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Contacts.Core;

namespace Contacts.ViewModels;

/// <summary>One condition in the smart group editor.</summary>
/// <remarks>
/// The sheet edits a working copy — nothing becomes a rule until Save, and the rules already
/// present at open are untouchable until then. So a condition holds its own choices as
/// ordinary ObservableProperties and promises nothing about a live model underneath it; the
/// editor replaces its list only at save, where the rows have already been read into rules.
/// </remarks>
public sealed partial class SmartRuleEditor : ObservableObject
{
    private readonly SmartGroupEditorViewModel _editor;
    private bool _loading; // True while the row's values are being set together.

    [ObservableProperty]
    private Choice<SmartField> _field;

    [ObservableProperty]
    private IReadOnlyList<Choice<SmartOperator>> _operators;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsText), nameof(ShowsDays), nameof(ShowsChoices))]
    private Choice<SmartOperator> _operator;

    [ObservableProperty]
    private string _text;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsText), nameof(ShowsDays), nameof(ShowsChoices))]
    private IReadOnlyList<Choice<string>> _choices;

    [ObservableProperty]
    private Choice<string>? _choice;

    public static IReadOnlyList<Choice<SmartField>> Fields { get; } =
    [
        new(SmartField.AnyField, "Any field"),
        new(SmartField.Name, "Name"),
        new(SmartField.FirstName, "First name"),
        new(SmartField.LastName, "Last name"),
        new(SmartField.Nickname, "Nickname"),
        new(SmartField.Company, "Company"),
        new(SmartField.JobTitle, "Job title"),
        new(SmartField.Department, "Department"),
        new(SmartField.Email, "Email"),
        new(SmartField.Phone, "Phone"),
        new(SmartField.Address, "Address"),
        new(SmartField.City, "City"),
        new(SmartField.Region, "State / Region"),
        new(SmartField.Country, "Country"),
        new(SmartField.Url, "URL"),
        new(SmartField.RelatedName, "Related name"),
        new(SmartField.SocialProfile, "Social profile"),
        new(SmartField.InstantMessage, "Instant message"),
        new(SmartField.Note, "Note"),
        new(SmartField.Birthday, "Birthday"),
        new(SmartField.Group, "Group"),
        new(SmartField.AddressBook, "Address book"),
        new(SmartField.CardType, "Card"),
        new(SmartField.Picture, "Picture"),
    ];

    private static readonly IReadOnlyList<Choice<string>> CardTypes =
    [
        new("person", "a person"),
        new("company", "a company"),
    ];

    public SmartRuleEditor(SmartGroupEditorViewModel editor, SmartRule rule)
    {
        _editor = editor;

        // Suppresses the change handlers while the fields below are set together, so opening a row
        // triggers no recount and no operator reset.
        _loading = true;
        // First, not FirstOrDefault: a stored field missing from Fields throws here rather than
        // leaving a row with no field.
        _field = Fields.First(f => f.Value == rule.Field);
        _operators = OperatorChoices(rule.Field);
        // A stored operator the field no longer offers falls back to the field's first operator.
        _operator = _operators.FirstOrDefault(o => o.Value == rule.Operator) ?? _operators[0];
        _choices = ChoicesFor(rule.Field);
        // A picked value lives only in Choice; the text box starts empty so it never echoes the
        // stored key.
        _text = IsChoice ? string.Empty : rule.Value;

        // A group or book that was deleted survives as a "(deleted)" row holding its stored
        // value — the rule still exists and Contacts never silently deletes one.
        _choice = _choices.FirstOrDefault(c => c.Value == rule.Value) ?? MissingChoice(rule.Value);
        _loading = false;
    }

    private static IReadOnlyList<Choice<SmartOperator>> OperatorChoices(SmartField field) =>
        SmartRules.OperatorsFor(field)
            .Select(op => new Choice<SmartOperator>(op, op switch
            {
                SmartOperator.Contains => "contains",
                SmartOperator.DoesNotContain => "does not contain",
                SmartOperator.Is => "is",
                SmartOperator.IsNot => "is not",
                SmartOperator.BeginsWith => "begins with",
                SmartOperator.EndsWith => "ends with",
                SmartOperator.IsSet => "is set",
                SmartOperator.IsNotSet => "is not set",
                SmartOperator.IsToday => "is today",
                SmartOperator.IsThisMonth => "is this month",
                SmartOperator.IsInNextDays => "is in the next",
                SmartOperator.IsMemberOf => "is member of",
                SmartOperator.IsNotMemberOf => "is not member of",
                _ => op.ToString(),
            }))
            .ToList();

    private IReadOnlyList<Choice<string>> ChoicesFor(SmartField field) => field switch
    {
        SmartField.Group => _editor.Groups,
        SmartField.AddressBook => _editor.Books,
        SmartField.CardType => CardTypes,
        _ => [],
    };

    /// <summary>Adds a row for a stored value the library can no longer offer, so the rule keeps a place to live.</summary>
    private Choice<string>? MissingChoice(string value)
    {
        // Typed fields, and a choice field with no stored value, take the first offered choice, or
        // null when the list is empty.
        if (!IsChoice || value.Length == 0)
            return Choices.FirstOrDefault();

        var missing = new Choice<string>(value, "(deleted)");
        // Builds a new list instead of appending, so the shared Groups, Books or CardTypes list is
        // left untouched and only this row shows the extra entry.
        Choices = [.. Choices, missing];
        return missing;
    }

    /// <summary>Whether this field's value is something to pick rather than to type.</summary>
    private bool IsChoice => Field.Value is SmartField.Group or SmartField.AddressBook or SmartField.CardType;

    public bool ShowsChoices => IsChoice;

    /// <summary>
    /// Falls back to the first operator so a box caught blank between fields (the list is
    /// swapped before the selection resets) can't null-crash a save.
    /// </summary>
    private SmartOperator CurrentOperator => Operator?.Value ?? Operators[0].Value;
    public bool ShowsDays => CurrentOperator == SmartOperator.IsInNextDays;

    /// <summary>
    /// Type what to look for. Not for "is in the next": the count there is part of the rule
    /// ("is in the next 30 days"), so it sits in the days box, not in the text box.
    /// </summary>
    public bool ShowsText => !IsChoice && !ShowsDays && SmartRules.NeedsValue(CurrentOperator);

    /// <summary>Shown in an empty group picker — a group hasn't been made yet.</summary>
    public string? Placeholder => Field.Value == SmartField.Group && Choices.Count == 0 ? "No groups yet" : null;

    /// <summary>A group needs at least one row: with none it matches nothing and can never match anyone.</summary>
    public bool CanRemove => _editor.CanRemoveRules;

    /// <summary>Called by the editor as rows are added and removed, so the minus sign knows to appear.</summary>
    public void NotifyRemovable() => OnPropertyChanged(nameof(CanRemove));

    partial void OnFieldChanged(Choice<SmartField> value)
    {
        if (_loading)
            return;

        _loading = true;

        // Read before Operators is replaced, since swapping the list can reset Operator to null.
        var before = Operator?.Value; // Kept when the new field offers the same operator.
        Operators = OperatorChoices(value.Value);
        // Operator changes here while _loading is set, so OnOperatorChanged neither recounts nor
        // fills in days; that is done once below.
        Operator = Operators.FirstOrDefault(o => o.Value == before) ?? Operators[0];
        Choices = ChoicesFor(value.Value);
        Choice = Choices.FirstOrDefault();

        // Switching to a field whose kept operator is "is in the next" needs a whole number; any
        // unparsable text becomes 30 days.
        if (ShowsDays && !int.TryParse(Text, out _))
            Text = "30";

        // Cleared before the notifications so the Shows properties, which read the new field and
        // operator, are recomputed once and consistently.
        _loading = false;

        OnPropertyChanged(nameof(ShowsText));
        OnPropertyChanged(nameof(ShowsDays));
        OnPropertyChanged(nameof(ShowsChoices));
        OnPropertyChanged(nameof(Placeholder));

        // One recount for the whole field change instead of one for each property set above.
        _editor.Recount();
    }

    partial void OnOperatorChanged(Choice<SmartOperator> value)
    {
        // Clearing the ItemsSource resets the box and announces null before the new list
        // lands; the row falls back to the first operator so it always says something.
        if (_loading)
            return;

        // Setting Operator from inside its own change handler re-enters this method with a
        // non-null value, which then recounts.
        if (value is null)
        {
            Operator = Operators[0];
            return;
        }

        // Text left from a typed condition is kept if it already parses as a number; otherwise the
        // days box starts at 30.
        if (value.Value == SmartOperator.IsInNextDays && !int.TryParse(Text, out _))
            Text = "30";

        _editor.Recount();
    }

    /// <summary>
    /// Every keystroke recounts, as do picks below, except while a row is being loaded or its field
    /// swapped.
    /// </summary>
    partial void OnTextChanged(string value)
    {
        if (!_loading)
            _editor.Recount();
    }

    partial void OnChoiceChanged(Choice<string>? value)
    {
        if (!_loading)
            _editor.Recount();
    }

    /// <summary>Adds a row directly after this one, so an OR rule lands where the user asked.</summary>
    [RelayCommand]
    private void Add() => _editor.AddAfter(this);

    /// <summary>Removes this row.</summary>
    [RelayCommand]
    private void Remove() => _editor.Remove(this);

    /// <summary>The rule as it stands.</summary>
    public SmartRule ToRule() => new()
    {
        Field = Field.Value,
        Operator = CurrentOperator,
        Value = IsChoice
            ? Choice?.Value ?? string.Empty
            : SmartRules.NeedsValue(CurrentOperator) ? Text.Trim() : string.Empty,
    };
}
