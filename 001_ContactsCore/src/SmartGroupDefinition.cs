namespace Contacts.Core;

/// <summary>A saved smart group: its rules and whether all or any of them must hold.</summary>
public sealed class SmartGroupDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public bool MatchAll { get; set; } = true;
    public List<SmartRule> Rules { get; set; } = [];

    public SmartGroupDefinition Clone() => new()
    {
        Id = Id, Name = Name, MatchAll = MatchAll, Rules = Rules.Select(r => r.Clone()).ToList(),
    };
}

/// <summary>One condition of a smart group: a field, how it is compared, and with what.</summary>
public sealed class SmartRule
{
    public SmartField Field { get; set; }
    public SmartOperator Operator { get; set; }
    public string Value { get; set; } = string.Empty;

    public SmartRule Clone() => new() { Field = Field, Operator = Operator, Value = Value };
}
