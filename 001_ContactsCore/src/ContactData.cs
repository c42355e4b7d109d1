namespace Contacts.Core;

/// <summary>
/// Platform-neutral representation of a contact record.
/// </summary>
public sealed class ContactData
{
    /// <summary>Opaque identifier.</summary>
    public string Uid { get; set; } = string.Empty;

    /// <summary>
    /// Name parts, which FullName joins in this order with empty parts skipped: " Dr ", "Ann", "",
    /// "Lee", "" gives "Dr Ann Lee".
    /// </summary>
    public string Prefix { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string MiddleName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
    public string Nickname { get; set; } = string.Empty;
    public string PhoneticFirstName { get; set; } = string.Empty;
    public string PhoneticLastName { get; set; } = string.Empty;
    public string MaidenName { get; set; } = string.Empty;
    /// <summary>
    /// Organisation fields count toward IsEmpty but not toward HasPersonName, so a card with only a
    /// company has no person name.
    /// </summary>
    public string Company { get; set; } = string.Empty;
    public string Department { get; set; } = string.Empty;
    public string JobTitle { get; set; } = string.Empty;
    /// <summary>True for an organization card.</summary>
    public bool IsCompany { get; set; }

    /// <summary>
    /// The list items are immutable records, so Clone copying each list is enough to keep the two
    /// cards' lists independent.
    /// </summary>
    public List<LabeledValue> Phones { get; set; } = new();
    public List<LabeledValue> Emails { get; set; } = new();
    public List<LabeledValue> Urls { get; set; } = new();
    public List<PostalAddress> Addresses { get; set; } = new();
    /// <summary>
    /// Null means no birthday, and IsEmpty treats it that way; a birthday without a known year is a
    /// PartialDate with a null Year.
    /// </summary>
    public PartialDate? Birthday { get; set; }
    public List<LabeledDate> Dates { get; set; } = new();
    public List<LabeledValue> RelatedNames { get; set; } = new();
    public List<LabeledValue> InstantMessages { get; set; } = new();
    public List<LabeledValue> SocialProfiles { get; set; } = new();
    public string Note { get; set; } = string.Empty;
    /// <summary>
    /// PhotoType is not checked by IsEmpty, so a card with only a type and no bytes still counts as
    /// empty.
    /// </summary>
    public byte[]? Photo { get; set; }
    public string? PhotoType { get; set; }

    // --- Groups. Membership travels here, not in the members' own records. ---

    /// <summary>True for a group card: <see cref="GroupName"/> is its display name and
    /// <see cref="MemberUids"/> its members.</summary>
    public bool IsGroup { get; set; }
    /// <summary>The group's name.</summary>
    public string GroupName { get; set; } = string.Empty;
    /// <summary>UIDs of the member contact records.</summary>
    public List<string> MemberUids { get; set; } = new();

    /// <summary>
    /// The lists are new, but Photo is the same array in both cards, so replace the array rather
    /// than editing its bytes. Uid, IsCompany and the group fields are copied, though IsEmpty
    /// ignores them.
    /// </summary>
    public ContactData Clone()
    {
        return new ContactData
        {
            Uid = Uid,
            Prefix = Prefix, FirstName = FirstName, MiddleName = MiddleName,
            LastName = LastName, Suffix = Suffix, Nickname = Nickname,
            PhoneticFirstName = PhoneticFirstName, PhoneticLastName = PhoneticLastName,
            MaidenName = MaidenName,
            Company = Company, Department = Department, JobTitle = JobTitle,
            IsCompany = IsCompany,
            Phones = Phones.ToList(), Emails = Emails.ToList(), Urls = Urls.ToList(),
            Addresses = Addresses.ToList(), Birthday = Birthday,
            Dates = Dates.ToList(), RelatedNames = RelatedNames.ToList(),
            InstantMessages = InstantMessages.ToList(), SocialProfiles = SocialProfiles.ToList(),
            Note = Note,
            Photo = Photo,
            PhotoType = PhotoType,
            IsGroup = IsGroup,
            GroupName = GroupName,
            MemberUids = MemberUids.ToList(),
        };
    }

    /// <summary>True when none of the contact fields are populated.</summary>
    public bool IsEmpty =>
        new[] { Prefix, FirstName, MiddleName, LastName, Suffix, Nickname,
                PhoneticFirstName, PhoneticLastName, MaidenName,
                Company, Department, JobTitle, Note }.All(string.IsNullOrWhiteSpace)
        && Phones.Count == 0 && Emails.Count == 0 && Urls.Count == 0
        && Addresses.Count == 0 && Birthday is null && Dates.Count == 0
        && RelatedNames.Count == 0 && InstantMessages.Count == 0 && SocialProfiles.Count == 0
        && Photo is null;

    /// <summary>Whether the card has a first, middle or last name.</summary>
    public bool HasPersonName =>
        !string.IsNullOrWhiteSpace(FirstName) || !string.IsNullOrWhiteSpace(LastName)
        || !string.IsNullOrWhiteSpace(MiddleName);

    /// <summary>
    /// The person's name — prefix, first, middle, last, suffix — joined with single
    /// spaces (empty parts skipped).
    /// </summary>
    public string FullName => string.Join(' ', new[] { Prefix, FirstName, MiddleName, LastName, Suffix }
        .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
}
