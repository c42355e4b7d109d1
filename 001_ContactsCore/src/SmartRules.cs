using System.Globalization;

namespace Contacts.Core;

/// <summary>
/// How a smart group's rules match a card.
///
/// A rule that cannot answer what it was asked about is just not met, the
/// same way an empty field does: a card with no birthday is in no birthday
/// window. Leaving a card out of a group is recoverable; putting it in by the
/// rule's failing to parse is not.
/// </summary>
public static class SmartRules
{
        /// <summary>
        /// These are the values a card-type rule compares against. Any other value is treated as
        /// asking for a person.
        /// </summary>
        public const string Company = "company";
        public const string Person = "person";

        private static readonly SmartOperator[] TextOperators =
        [
                SmartOperator.Contains, SmartOperator.DoesNotContain, SmartOperator.Is, SmartOperator.IsNot,
                SmartOperator.BeginsWith, SmartOperator.EndsWith, SmartOperator.IsSet, SmartOperator.IsNotSet];

        private static readonly SmartOperator[] AnyFieldOperators = [SmartOperator.Contains, SmartOperator.DoesNotContain];

        private static readonly SmartOperator[] BirthdayOperators =
        [
                SmartOperator.IsInNextDays, SmartOperator.IsToday, SmartOperator.IsThisMonth, SmartOperator.IsSet,
                SmartOperator.IsNotSet];

        private static readonly SmartOperator[] GroupOperators = [SmartOperator.IsMemberOf, SmartOperator.IsNotMemberOf];
        private static readonly SmartOperator[] ChoiceOperators = [SmartOperator.Is, SmartOperator.IsNot];
        private static readonly SmartOperator[] SetOperators = [SmartOperator.IsSet, SmartOperator.IsNotSet];

        public static IReadOnlyList<SmartOperator> OperatorsFor(SmartField field) => field switch
        {
                SmartField.AnyField => AnyFieldOperators,
                SmartField.Birthday => BirthdayOperators,
                SmartField.Group => GroupOperators,
                SmartField.AddressBook or SmartField.CardType => ChoiceOperators,
                SmartField.Picture => SetOperators,
                _ => TextOperators
        };

        /// <summary>
        /// The listed operators ignore the rule's value. Every other operator, including
        /// membership, needs one.
        /// </summary>
        public static bool NeedsValue(SmartOperator op) => op switch
        {
                SmartOperator.IsSet or SmartOperator.IsNotSet or SmartOperator.IsToday or SmartOperator.IsThisMonth => false,
                _ => true
        };

        /// <summary>
        /// A complete rule is one the rules model was built for: the operator
        /// belongs to the field, so a rule written for one field can't quietly
        /// apply to another, and whatever the operator needs is there. A rule
        /// that isn't one the model can't tell what it meant, so it decides
        /// nothing rather than something the person didn't ask for.
        /// </summary>
        public static bool IsComplete(SmartRule rule)
        {
                // An operator from another field's list makes the rule incomplete, even when it
                // would parse.
                if (!OperatorsFor(rule.Field).Contains(rule.Operator)) return false;
                if (!NeedsValue(rule.Operator)) return true;
                // A number of days that isn't a number is not a window, it is
                // a rule asking for a different operator. "Next days" with
                // nothing in it would otherwise say only today.
                if (rule.Operator == SmartOperator.IsInNextDays)
                        return int.TryParse(rule.Value, out var days) && days >= 0;
                // A value that is only whitespace leaves the rule incomplete, because the value is
                // trimmed before matching.
                return rule.Value.Trim().Length > 0;
        }

        public static bool Matches(SmartGroupDefinition group, ContactData card, SmartCardContext context) =>
                Compile(group)(card, context);

        /// <summary>
        /// A macOS definition turned into something cheap to ask of every card.
        /// <see cref="ContactSearch.Text"/> is not, and a rule matches every card
        /// in a save, so it's built once per save rather than once per card.
        /// </summary>
        public static Func<ContactData, SmartCardContext, bool> Compile(SmartGroupDefinition group)
        {
                // Incomplete rules are dropped here, so they never count as either met or missed.
                var rules = group.Rules.Where(IsComplete).Select(r => new Compiled(r)).ToArray();
                var all = group.MatchAll;
                return (card, context) =>
                {
                        // A group card is never a member of a smart group. A group with no
                        // complete rules matches nothing, rather than everything as an empty "all"
                        // would.
                        if (card.IsGroup || rules.Length == 0) return false;
                        // The whole-card search text is built only when an any-field rule first
                        // asks for it. It is then shared by every later rule for this same card.
                        string? search = null;
                        foreach (var rule in rules)
                        {
                                var met = rule.Matches(card, context, ref search);
                                // With all rules required, the first miss decides; with any rule
                                // enough, the first hit decides. Reaching the end means "all" saw
                                // no miss or "any" saw no hit, so `all` is the answer either way.
                                if (all && !met) return false;
                                if (!all && met) return true;
                        }
                        return all;
                };
        }

        /// <summary>One rule alone, compiled to ask once of the card in hand
        /// rather than the way a whole group is asked of a hundred of them.</summary>
        public static bool Matches(SmartRule rule, ContactData card, SmartCardContext context)
        {
                string? search = null;
                // A fresh search cache is used, so an any-field rule builds the card's text each
                // time it is called this way.
                return new Compiled(rule).Matches(card, context, ref search);
        }

        /// <summary>
        /// A rule with what it has already answered cached in fields, so asking
        /// it of a card doesn't reparse the rule's own text off the model once
        /// per card.
        /// </summary>
        private sealed class Compiled
        {
                private readonly SmartField _field;
                private readonly SmartOperator _op;
                private readonly string _value;
                private readonly string? _digits;

                public Compiled(SmartRule rule)
                {
                        _field = rule.Field;
                        _op = rule.Operator;
                        // The value is trimmed once here, so surrounding spaces never affect a
                        // comparison.
                        _value = rule.Value.Trim();
                        // Digits are kept only for phone rules whose value looks like a number.
                        // Other values compare as text alone.
                        _digits = rule.Field == SmartField.Phone && ContactSearch.IsPhoneLike(rule.Value)
                                ? ContactSearch.Digits(rule.Value)
                                : null;
                }

                public bool Matches(ContactData card, SmartCardContext context, ref string? search)
                {
                        // Contains and DoesNotContain are the only operators this field allows, so
                        // the search result is compared with which one was chosen.
                        if (_field == SmartField.AnyField)
                                return ContactSearch.Matches(search ??= ContactSearch.Text(card), _value) ==
                                                (_op == SmartOperator.Contains);
                        return Check(_field, _op, _value, _digits, card, context);
                }
        }

        private static bool Check(SmartField field, SmartOperator op, string value, string? digits,
                        ContactData card, SmartCardContext context)
        {
                switch (field)
                {
                case SmartField.Birthday:
                        return Birthday(op, card.Birthday, value, context.Today);
                case SmartField.Group:
                        // The rule's value is passed to the context's group test as it stands.
                        return (op == SmartOperator.IsMemberOf) == context.InGroup(value);
                case SmartField.AddressBook:
                        // The book is matched by exact ordinal string equality with the rule's
                        // value.
                        return (context.BookKey == value) == (op == SmartOperator.Is);
                case SmartField.CardType:
                {
                        // A card is a person or a company, so "not" is just the other one.
                        var isCompany = card.IsCompany && card.Company.Trim().Length > 0;
                        // This chained equality reads as ((isCompany == asked for company) == op
                        // is Is). A company card that asks for "company" with Is gives true ==
                        // true == true. The same card with IsNot gives true == false, which is
                        // false.
                        return isCompany == (value == Company) == (op == SmartOperator.Is);
                }
                case SmartField.Picture:
                {
                        // A zero-length photo counts as no picture.
                        var hasPicture = card.Photo is { Length: > 0 };
                        return hasPicture == (op == SmartOperator.IsSet);
                }
                }

                // A value that is only whitespace is dropped, so it counts as unset and never
                // matches text.
                var texts = Texts(field, card).Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
                switch (op)
                {
                // A field that isn't on the card at all is unset too, so the
                // operator that means one also covers the other.
                case SmartOperator.IsSet: return texts.Count > 0;
                case SmartOperator.IsNotSet: return texts.Count == 0;
                case SmartOperator.DoesNotContain:
                        // This is true when no value on the card contains the text, and true as
                        // well when the field is empty.
                        return !texts.Any(t => Contains(t, value, digits));
                case SmartOperator.IsNot:
                        return !texts.Any(t => Same(t, value, digits));
                case SmartOperator.Contains:
                        return texts.Any(t => Contains(t, value, digits));
                case SmartOperator.Is:
                        return texts.Any(t => Same(t, value, digits));
                case SmartOperator.BeginsWith:
                        // Unlike Contains and Is, prefix and suffix digit matches apply at any
                        // length above zero.
                        return texts.Any(t => Culture.IsPrefix(t, value, Options) ||
                                        (digits is { Length: > 0 } && ContactSearch.Digits(t).StartsWith(digits, StringComparison.Ordinal)));
                case SmartOperator.EndsWith:
                        return texts.Any(t => Culture.IsSuffix(t, value, Options) ||
                                        (digits is { Length: > 0 } && ContactSearch.Digits(t).EndsWith(digits, StringComparison.Ordinal)));
                default:
                        return false;
                }
        }

        // "Contains" would match nearly everything against short digit strings, so
        // digits are only compared at three or more.
        private static bool Contains(string text, string value, string? digits) =>
                Culture.IndexOf(text, value, Options) >= 0 ||
                (digits is { Length: >= 3 } && ContactSearch.Digits(text).Contains(digits, StringComparison.Ordinal));

        private static bool Same(string text, string value, string? digits) =>
                Culture.Compare(text, value, Options) == 0 ||
                (digits is { Length: >= 3 } && ContactSearch.Digits(text) == digits);

        /// <summary>
        /// Case, accents and full- or half-width forms are all ignored, so "Éva" matches "eva".
        /// </summary>
        private const CompareOptions Options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreWidth;
        /// <summary>
        /// The culture is read once, when this class is first used, not on each comparison.
        /// </summary>
        private static readonly CompareInfo Culture = CultureInfo.CurrentCulture.CompareInfo;

        internal static IEnumerable<string> Texts(SmartField field, ContactData c) => field switch
        {
                // A company card's name is its company, so the company counts as
                // a name there; a person's employer does not.
                SmartField.Name => new[] { c.FullName, c.FirstName, c.MiddleName, c.LastName, c.Nickname,
                        c.MaidenName, c.PhoneticFirstName, c.PhoneticLastName,
                        c.IsCompany || !c.HasPersonName ? c.Company : string.Empty },
                SmartField.FirstName => [c.FirstName],
                SmartField.LastName => [c.LastName],
                SmartField.Nickname => [c.Nickname],
                SmartField.Company => [c.Company],
                SmartField.JobTitle => [c.JobTitle],
                SmartField.Department => [c.Department],
                SmartField.Email => c.Emails.Select(e => e.Value),
                SmartField.Phone => c.Phones.Select(p => p.Value),
                SmartField.Address => c.Addresses.Select(a => a.OneLine),
                SmartField.City => c.Addresses.Select(a => a.City),
                SmartField.Region => c.Addresses.Select(a => a.Region),
                SmartField.Country => c.Addresses.Select(a => a.Country),
                SmartField.Url => c.Urls.Select(u => u.Value),
                SmartField.RelatedName => c.RelatedNames.Select(r => r.Value),
                SmartField.SocialProfile => c.SocialProfiles.Select(s => s.Value),
                SmartField.InstantMessage => c.InstantMessages.Select(m => m.Value),
                SmartField.Note => [c.Note],
                _ => []
        };

        private static bool Birthday(SmartOperator op, PartialDate? birthday, string value, DateOnly today)
        {
                if (op == SmartOperator.IsSet) return birthday is not null;
                if (op == SmartOperator.IsNotSet) return birthday is null;
                // Every operator past here needs a date, so a card without one matches none of
                // them.
                if (birthday is null) return false;
                // Only the month is compared, so the day and year of a partial date play no part.
                if (op == SmartOperator.IsThisMonth) return birthday.Month == today.Month;

                var days = DaysUntil(birthday, today);
                if (op == SmartOperator.IsToday) return days == 0;
                // The window includes today. A range of 7 with a birthday 3 days off matches, and
                // a range of 0 means today only. A value that no longer parses means no match.
                return op == SmartOperator.IsInNextDays && int.TryParse(value, out var range) && days <= range;
        }

        /// <summary>Days from today until the next occurrence of the date, so a
        /// birthday that already passed counts the coming year.</summary>
        public static int DaysUntil(PartialDate birthday, DateOnly today)
        {
                // Feb 29 falls on no date in most years, so in those years it is
                // kept on the last day of the month.
                DateOnly In(int year) => new(year, birthday.Month, Math.Min(birthday.Day, DateTime.DaysInMonth(year, birthday.Month)));

                var next = In(today.Year);
                if (next < today) next = In(today.Year + 1);
                // The result is never negative and is at most 365.
                return next.DayNumber - today.DayNumber;
        }
}
