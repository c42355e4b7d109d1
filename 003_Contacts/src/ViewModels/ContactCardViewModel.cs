/*
 * Holds one contact card's state while it is shown or edited. Load copies a ContactData into
 * bindable properties and editor collections, ToData gathers them back, and RefreshDisplay
 * rebuilds the heading and the list of lines shown while viewing. Edits set IsDirty through
 * OnPropertyChanged and MarkDirty, except while Load runs, which sets _loading. Saving, closing,
 * deleting and dialogs go through the main window view model, and Saved takes the written item
 * back. _original is the baseline: Cancel reloads it, ToData clones it so unshown parts return
 * unchanged, and PhotoArrived puts a late picture into it.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Contacts.Core;

namespace Contacts.ViewModels;

/// <summary>A card, which is showing or being edited.</summary>
public sealed partial class ContactCardViewModel: ObservableObject
    {
    /// <summary>
    /// The main window view model, which this card asks to save, close, delete, pick a photo or
    /// label, open a field, and give the name order.
    /// </summary>
    private readonly MainWindowViewModel _main;

    /// <summary>What the card was showing when it last agreed with the program.</summary>
    private ContactData _original;

    /// <summary>
    /// Set from the loaded data in Load and only written back into the data by ToData.
    /// </summary>
    private string Uid { get; set; } = string.Empty;
    /// <summary>
    /// True only while Load copies data into the properties, so MarkDirty ignores those assignments
    /// and they don't count as typing.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Raising IsNew also raises ShowsBookChoice, because the book choice is offered only for a new
    /// card.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsBookChoice))] private bool _isNew;
    [ObservableProperty] private BookViewModel _book;
    /// <summary>
    /// IsViewing and EditLabel are worked out from this, so they are raised along with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsViewing), nameof(EditLabel))] private bool _isEditing;
    [ObservableProperty] private bool _isDirty;
    /// <summary>
    /// Null or empty means there is nothing to show; HasError follows it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _error;
    [ObservableProperty] private bool _isSaving;

    #region What's in it

    /// <summary>
    /// Load copies each field in this region in and ToData reads it back. Assigning any of the text
    /// fields or IsCompany outside Load marks the card dirty through OnPropertyChanged.
    /// </summary>
    [ObservableProperty] private bool _isCompany;
    [ObservableProperty] private string _prefix = string.Empty;
    [ObservableProperty] private string _firstName = string.Empty;
    [ObservableProperty] private string _middleName = string.Empty;
    [ObservableProperty] private string _lastName = string.Empty;
    [ObservableProperty] private string _suffix = string.Empty;
    [ObservableProperty] private string _nickname = string.Empty;
    [ObservableProperty] private string _phoneticFirstName = string.Empty;
    [ObservableProperty] private string _phoneticLastName = string.Empty;
    [ObservableProperty] private string _maidenName = string.Empty;
    [ObservableProperty] private string _company = string.Empty;
    [ObservableProperty] private string _department = string.Empty;
    [ObservableProperty] private string _jobTitle = string.Empty;
    [ObservableProperty] private string _note = string.Empty;
    /// <summary>
    /// The birthday as typed. ToData parses it with Fmt.TryParseDate and won't save while it can't
    /// be read.
    /// </summary>
    [ObservableProperty] private string _birthdayText = string.Empty;

    // These choose which optional boxes appear.

    [ObservableProperty] private bool _showPrefix;
    /// <summary>
    /// Load sets each of these from whether the loaded data has that value, and HiddenFields offers
    /// the ones still false.
    /// </summary>
    [ObservableProperty] private bool _showMiddleName;
    [ObservableProperty] private bool _showSuffix;
    [ObservableProperty] private bool _showNickname;
    [ObservableProperty] private bool _showPhonetic;
    [ObservableProperty] private bool _showMaidenName;
    [ObservableProperty] private bool _showJobTitle;
    [ObservableProperty] private bool _showDepartment;
    [ObservableProperty] private bool _showBirthday;

    /// <summary>The fields which are shown while viewing and editing.</summary>
    public ObservableCollection<LabeledFieldEditor> Phones { get; } = new();

    /// <summary>
    /// In these label-and-value lists, ToData keeps only lines whose value is not blank after
    /// trimming.
    /// </summary>
    public ObservableCollection<LabeledFieldEditor> Emails { get; } = new();

    public ObservableCollection<LabeledFieldEditor> Urls { get; } = new();

    /// <summary>
    /// ToData drops an address that reads as empty.
    /// </summary>
    public ObservableCollection<AddressEditor> Addresses { get; } = new();

    /// <summary>
    /// ToData skips a date line with blank text; any other date it can't parse stops the save.
    /// </summary>
    public ObservableCollection<DateEditor> Dates { get; } = new();

    public ObservableCollection<LabeledFieldEditor> RelatedNames { get; } = new();

    public ObservableCollection<LabeledFieldEditor> SocialProfiles { get; } = new();

    public ObservableCollection<LabeledFieldEditor> InstantMessages { get; } = new();

    /// <summary>
    /// The picture's raw bytes and media type, which ToData saves as they are held.
    /// </summary>
    private byte[]?         _photo;
    private string?         _photoType;
    /// <summary>
    /// Decoded from _photo on first read by the Photo getter. It is cleared whenever _photo
    /// changes, so the next read decodes again.
    /// </summary>
    private Bitmap?         _photoBitmap;
    /// <summary>
    /// Set by SetPhoto and cleared by Saved and Cancel. PhotoArrived checks it so a picture the
    /// user picked while editing is not replaced.
    /// </summary>
    private bool            _photoChanged;
    #endregion

    #region How the card is shown

    /// <summary>
    /// These four are written only by RefreshDisplay.
    /// </summary>
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _subtitle = string.Empty;
    [ObservableProperty] private string _initials = string.Empty;
    /// <summary>
    /// The lines shown while viewing, replaced with a new list on each RefreshDisplay.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<CardField> _fields = Array.Empty<CardField>();
    #endregion

    /// <param name="item">The contact the card is bound to. It is null while the card is new.</param>
    /// <param name="book">The book the card is in, or is to be saved into when this is a new contact.</param>
    /// <param name="data">What the card shows when it opens.</param>
    /// <param name="isNew">True when the card is not bound to a contact yet.</param>
    public ContactCardViewModel(MainWindowViewModel main,
            ContactItem? item,
            BookViewModel? book,
            ContactData? data,
            bool isNew)
        {
        // The constructor stores the card's links first, because Load ends in RefreshDisplay,
        // which reads _main and IsNew.
        _main = main;
        Item = item;
        _book = book!;
        _isNew = isNew;

        // data is used here without a null check, so a value must be passed. _original starts as a
        // clone of it, and Load fills the properties from data.
        _original = data!.Clone();
        Load(data);

        // Set through the fields rather than the properties, so no change notice or MarkDirty runs
        // here.
        _isEditing = isNew;
        // A new card opens in edit mode. It counts as dirty only when it opens with something in
        // it, such as a card that starts with a name filled in.
        if (isNew)
            _isDirty = !data.IsEmpty;
        }

    /// <summary>The contact this card shows. It is null while the contact doesn't exist yet.</summary>
    public ContactItem? Item { get; private set; }

    /// <summary>True when this card is marked as the user's own.</summary>
    public bool IsMe => Item != null && !IsNew && _main.IsMyCard(Item);

    /// <summary>Called when the card marked as the user's own changes.</summary>
    public void NotifyIsMe() => OnPropertyChanged(nameof(IsMe));

    /// <summary>The group a contact saved from here is put into.</summary>
    public ContactItem? TargetGroup { get; init; }

    /// <summary>True when the book can't be written to.</summary>
    public bool IsReadOnly => Book.IsReadOnly;

    /// <summary>True when there is anything a card's Edit button should do.</summary>
    public bool CanEdit => !IsReadOnly;

    /// <summary>Says why a read-only card can't be changed.</summary>
    public string ReadOnlyNote =>
        $"“{Book.FullName}” is read-only, so this card can't be changed here.";

    public bool IsViewing => !IsEditing;

    /// <summary>
    /// While editing the button reads "Done", because pressing it then runs the save in ToggleEdit.
    /// </summary>
    public string EditLabel => IsEditing ? "Done" : "Edit";

    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>The user has typed something, which is now different from the saved card.</summary>
    public void MarkDirty()
        {
        // Returns early during Load so that copying saved values in doesn't look like typing.
        if (_loading) return;

        IsDirty = true;
        // Typing clears any earlier message, so a parse error from a failed save doesn't linger.
        Error   = null;
        }

    /// <summary>
    /// Runs for every property change this class raises, the generated properties' included. The
    /// listed text fields and IsCompany mark the card dirty, and a new Book re-raises IsReadOnly
    /// and CanEdit, which read from it.
    /// </summary>
    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
        // The base call comes first, so listeners see the change itself before MarkDirty raises
        // IsDirty and Error.
        base.OnPropertyChanged(e);

        switch (e.PropertyName)
            {
            case nameof(Prefix):
            case nameof(FirstName):
            case nameof(MiddleName):
            case nameof(LastName):
            case nameof(Suffix):
            case nameof(Nickname):
            case nameof(PhoneticFirstName):
            case nameof(PhoneticLastName):
            case nameof(MaidenName):
            case nameof(Company):
            case nameof(Department):
            case nameof(JobTitle):
            case nameof(IsCompany):
            case nameof(Note):
            case nameof(BirthdayText):
                // The line collections and the photo are not seen here; Remove and SetPhoto call
                // MarkDirty themselves.
                MarkDirty();
                break;

            case nameof(Book):
                OnPropertyChanged(nameof(IsReadOnly));
                OnPropertyChanged(nameof(CanEdit));
                break;
            }
        }

    #region Loading and saving

    /// <summary>
    /// Replaces everything shown with d, then refreshes the heading. The constructor, Saved, Cancel
    /// and SaveAsync use it when nothing has changed.
    /// </summary>
    private void Load(ContactData d)
        {
        // Each assignment below raises its change, and this flag keeps those from marking the card
        // dirty.
        _loading = true;
        try
            {
            Prefix             = d.Prefix;
            FirstName          = d.FirstName;
            MiddleName         = d.MiddleName;
            LastName           = d.LastName;
            Suffix             = d.Suffix;
            Nickname           = d.Nickname;
            PhoneticFirstName  = d.PhoneticFirstName;
            PhoneticLastName   = d.PhoneticLastName;
            MaidenName         = d.MaidenName;
            Company            = d.Company;
            Department         = d.Department;
            JobTitle           = d.JobTitle;
            IsCompany          = d.IsCompany;
            Note               = d.Note;
            // The birthday as editable text, which ToData parses back.
            BirthdayText       = Fmt.EditableDate(d.Birthday);

            // Fill clears each list and rebuilds it, so editors from earlier data are dropped.
            Fill(Phones,
                 d.Phones,
                 FieldKind.Phone,
                 ContactLabels.Phone);

            Fill(Emails,
                 d.Emails,
                 FieldKind.Email,
                 ContactLabels.Email);

            Fill(Urls,
                 d.Urls,
                 FieldKind.Url,
                 ContactLabels.Url);

            Fill(RelatedNames,
                 d.RelatedNames,
                 FieldKind.Related,
                 ContactLabels.Related);

            // Addresses and dates use their own editor types, so they are rebuilt here rather than
            // through Fill.
            Addresses.Clear();
            foreach (PostalAddress address in d.Addresses)
                Addresses.Add(new AddressEditor(this, address));

            Dates.Clear();
            foreach (LabeledDate date in d.Dates)
                Dates.Add(new DateEditor(this, date.Label, date.Date));

            Fill(SocialProfiles,
                 d.SocialProfiles,
                 FieldKind.SocialProfile,
                 ContactLabels.SocialProfile);

            Fill(InstantMessages,
                 d.InstantMessages,
                 FieldKind.InstantMessage,
                 ContactLabels.InstantMessage);

            // The bitmap is cleared so Photo decodes these bytes on its next read.
            _photo               = d.Photo;
            _photoType           = d.PhotoType;
            _photoBitmap         = null;
            // An optional box shows only when the loaded data has something for it. For example, a
            // contact with a middle name opens with that box visible.
            ShowPrefix           = d.Prefix.Length > 0;
            ShowMiddleName       = d.MiddleName.Length > 0;
            ShowSuffix           = d.Suffix.Length > 0;
            ShowNickname         = d.Nickname.Length > 0;
            ShowPhonetic         = d.PhoneticFirstName.Length > 0 || d.PhoneticLastName.Length > 0;
            ShowMaidenName       = d.MaidenName.Length > 0;
            // The job title box is always shown, which is why HiddenFields never offers it.
            ShowJobTitle         = true;
            ShowDepartment       = d.Department.Length > 0;
            ShowBirthday         = d.Birthday != null;
            Uid                  = d.Uid;
            }
        finally
            {
            // Cleared in finally, so a throw while loading can't leave MarkDirty switched off.
            _loading = false;
            }

        // Runs after _loading is cleared. It calls ToData, whose Error it puts back.
        RefreshDisplay();
        }

    /// <summary>
    /// Each editor gets this card, the kind, and the full label list to choose from, along with the
    /// saved label and value.
    /// </summary>
    private void Fill(ObservableCollection<LabeledFieldEditor> list,
            IEnumerable<LabeledValue> values,
            FieldKind kind,
            IReadOnlyList<string> labels)
        {
        list.Clear();
        foreach (LabeledValue field in values)
            list.Add(new LabeledFieldEditor(this, kind, labels, field.Label, field.Value));
        }

    /// <summary>
    /// Gathers what the card is showing into a <see cref="ContactData" />.
    /// Returns null when something can't be read, with <see cref="Error" /> saying what.
    /// </summary>
    public ContactData? ToData()
        {
        // A birthday that parses to null is stored as no birthday, unlike a date line below. On
        // failure, Error is set and null is returned with nothing changed.
        if (!Fmt.TryParseDate(BirthdayText, out PartialDate? birthday))
            {
            Error = $"Contacts couldn't read the birthday “{BirthdayText.Trim()}”. " +
                    $"Type it like {Fmt.DateHint}, or without the year.";
            return null;
            }

        var dates = new List<LabeledDate>();
        foreach (DateEditor date in Dates)
            {
            // A blank date line is skipped rather than treated as an error.
            if (date.Text.Trim().Length == 0) continue;

            // Here a null result counts as unreadable, because a date line has to hold a date.
            if (!Fmt.TryParseDate(date.Text, out PartialDate? value) || value == null)
                {
                Error = $"Contacts couldn't read the date “{date.Text.Trim()}”. " +
                        $"Type it like {Fmt.DateHint}, or without the year.";
                return null;
                }

            dates.Add(new LabeledDate(date.Label, value));
            }

        // Everything the card doesn't show comes back exactly as it was read.

        var data = _original.Clone();
        // The fields the card shows are then written over the clone, one by one.
        data.Uid           = Uid;
        // Single-line texts are trimmed at both ends.
        data.Prefix        = Prefix.Trim();
        data.FirstName     = FirstName.Trim();
        data.MiddleName    = MiddleName.Trim();
        data.LastName      = LastName.Trim();
        data.Suffix        = Suffix.Trim();
        data.Nickname      = Nickname.Trim();
        data.PhoneticFirstName = PhoneticFirstName.Trim();
        data.PhoneticLastName  = PhoneticLastName.Trim();
        data.MaidenName    = MaidenName.Trim();
        data.Company       = Company.Trim();
        data.Department    = Department.Trim();
        data.JobTitle      = JobTitle.Trim();
        data.IsCompany     = IsCompany;
        // Only trailing whitespace is cut from the note, so its leading indentation stays.
        data.Note          = Note.TrimEnd();
        data.Birthday      = birthday;
        data.Phones        = Values(Phones);
        data.Emails        = Values(Emails);
        data.Urls          = Values(Urls);
        data.RelatedNames  = Values(RelatedNames);
        // Each address editor builds a PostalAddress, and ones with nothing filled in are left
        // out.
        data.Addresses     = Addresses.Select(a => a.ToAddress())
                                      .Where(a => !a.IsEmpty)
                                      .ToList();
        data.Dates         = dates;
        data.SocialProfiles = Values(SocialProfiles);
        data.InstantMessages = Values(InstantMessages);
        // Null bytes and type are saved as null when the picture was removed.
        data.Photo         = _photo;
        data.PhotoType     = _photoType;
        return data;

        // Keeps lines with a non-blank value and trims the value but not the label. For example, a
        // phone " 555 " is saved as "555", and a line of spaces is dropped.
        List<LabeledValue> Values(IEnumerable<LabeledFieldEditor> list) =>
                list.Where(g => g.Value.Trim().Length > 0)
                    .Select(f => new LabeledValue(f.Label, f.Value.Trim()))
                    .ToList();
        }

    /// <summary>The first label which isn't already used by this card, for a new line.</summary>
    private static string NextLabel(IEnumerable<string> used, IReadOnlyList<string> order)
        {
        // Labels compare without regard to case, so "Home" counts as taking "home".
        var taken = used.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Gives the first label in order not yet used. With "mobile" and "home" taken, a new phone
        // gets "work"; with all four taken, the last in order, "other", is used again.
        return order.FirstOrDefault(l => !taken.Contains(l)) ?? order[^1];
        }

    #region The commands behind the Add buttons

    /// <summary>
    /// Each Add command appends a line with a blank value and the next free label. ToData drops the
    /// line if it is still blank.
    /// </summary>
    [RelayCommand] private void AddPhone() =>
            Phones.Add(new LabeledFieldEditor(this,
                                              FieldKind.Phone,
                                              ContactLabels.Phone,
                                              NextLabel(Phones.Select(p => p.Label), ["mobile", "home", "work", "other"]),
                                              string.Empty));

    /// <summary>
    /// Email labels are tried in the order home, work, other.
    /// </summary>
    [RelayCommand] private void AddEmail() =>
            Emails.Add(new LabeledFieldEditor(this,
                                              FieldKind.Email,
                                              ContactLabels.Email,
                                              NextLabel(Emails.Select(p => p.Label), ["home", "work", "other"]),
                                              string.Empty));

    /// <summary>
    /// URL labels start with "homepage".
    /// </summary>
    [RelayCommand] private void AddUrl() =>
            Urls.Add(new LabeledFieldEditor(this,
                                            FieldKind.Url,
                                            ContactLabels.Url,
                                            NextLabel(Urls.Select(p => p.Label), ["homepage", "home", "work", "other"]),
                                            string.Empty));

    /// <summary>
    /// Adds an empty address with the next free label, which ToData leaves out if it stays empty.
    /// </summary>
    [RelayCommand] private void AddAddress() =>
            Addresses.Add(new AddressEditor(this,
                                            new PostalAddress(NextLabel(Addresses.Select(a => a.Label),
                                                                        ["home", "work", "other"]),
                                                              string.Empty,
                                                              string.Empty,
                                                              string.Empty,
                                                              string.Empty,
                                                              string.Empty)));

    /// <summary>
    /// The first date is labelled "anniversary" and later ones "other", counting lines rather than
    /// labels. For example, after the only date is removed, the next one added is "anniversary"
    /// again.
    /// </summary>
    [RelayCommand] private void AddDate() => Dates.Add(new DateEditor(this, Dates.Count == 0 ? "anniversary" : "other", null));

    /// <summary>
    /// These kinds take their label order straight from their full label list.
    /// </summary>
    [RelayCommand] private void AddRelated() =>
        RelatedNames.Add(new LabeledFieldEditor(this,
            FieldKind.Related,
            ContactLabels.Related,
            NextLabel(RelatedNames.Select(p => p.Label), ContactLabels.Related),
            string.Empty));

    [RelayCommand] private void AddSocialProfile() =>
            SocialProfiles.Add(new LabeledFieldEditor(this,
                                                      FieldKind.SocialProfile,
                                                      ContactLabels.SocialProfile,
                                                      NextLabel(SocialProfiles.Select(p => p.Label),
                                                                ContactLabels.SocialProfile),
                                                      string.Empty));

    [RelayCommand] private void AddInstantMessage() =>
            InstantMessages.Add(new LabeledFieldEditor(this,
                                                       FieldKind.InstantMessage,
                                                       ContactLabels.InstantMessage,
                                                       NextLabel(InstantMessages.Select(p => p.Label),
                                                                 ContactLabels.InstantMessage),
                                                       string.Empty));
    #endregion

    #region Taking a field away

    /// <summary>Takes one label-and-value line away.</summary>
    public void Remove(LabeledFieldEditor field)
        {
        // The editor doesn't say which list holds it, so it is removed from each. Removing it from
        // a list that lacks it does nothing.
        Phones.Remove(field);
        Emails.Remove(field);
        Urls.Remove(field);
        RelatedNames.Remove(field);
        SocialProfiles.Remove(field);
        InstantMessages.Remove(field);
        MarkDirty();
        }

    public void Remove(AddressEditor address)
        {
        Addresses.Remove(address);
        MarkDirty();
        }

    public void Remove(DateEditor date)
        {
        Dates.Remove(date);
        MarkDirty();
        }
    #endregion

    #region The things which can be added to the card

    /// <summary>The optional boxes which are not showing yet, and the kinds of line which can always be added.</summary>
    public IReadOnlyList<OptionalField> HiddenFields
        {
        // A new list is built on each read, so once an action sets a Show flag, the next read
        // leaves that box out.
        get
            {
            var fields = new List<OptionalField>();

            if (!ShowPrefix)
                fields.Add(new OptionalField("Prefix", () => ShowPrefix = true));

            if (!ShowPhonetic)
                fields.Add(new OptionalField("Phonetic First/Last Name", () => ShowPhonetic = true));

            if (!ShowMiddleName)
                fields.Add(new OptionalField("Middle Name", () => ShowMiddleName = true));

            if (!ShowSuffix)
                fields.Add(new OptionalField("Suffix", () => ShowSuffix = true));

            if (!ShowNickname)
                fields.Add(new OptionalField("Nickname", () => ShowNickname = true));

            if (!ShowMaidenName)
                fields.Add(new OptionalField("Maiden Name", () => ShowMaidenName = true));

            if (!ShowDepartment)
                fields.Add(new OptionalField("Department", () => ShowDepartment = true));

            if (!ShowBirthday)
                fields.Add(new OptionalField("Birthday", () => ShowBirthday = true));

            // These add a new line each time instead of showing a box, so they are offered on
            // every read.
            fields.Add(new OptionalField("Date", AddDate));
            fields.Add(new OptionalField("Related Name", AddRelated));
            fields.Add(new OptionalField("URL", AddUrl));
            fields.Add(new OptionalField("Social Profile", AddSocialProfile));
            fields.Add(new OptionalField("Instant Message", AddInstantMessage));
            return fields;
            }
        }

    /// <summary>Asks what a custom label should be called.</summary>
    public Task<string?> AskLabelAsync(string? current) => _main.AskCustomLabelAsync(current);
    #endregion

    #region The picture

    /// <summary>The picture on the card, or null when there is none.</summary>
    public Bitmap? Photo
        {
        get
            {
            // Decodes only when no bitmap is held and there are bytes. The bitmap is decoded to a
            // width of 240 pixels and kept until the bytes change.
            if (_photoBitmap == null && _photo is { Length: > 0 } bytes)
                try
                    {
                    using var stream = new MemoryStream(bytes);
                    _photoBitmap = Bitmap.DecodeToWidth(stream, 240);
                    }
                catch (Exception ex)
                    {
                    // A picture that can't be decoded is logged and Photo returns null, so
                    // HasPhoto is false. The bitmap stays null, so the next read tries again.
                    System.Diagnostics.Trace.WriteLine("Couldn't read the picture: " + ex.Message);
                    }

            return _photoBitmap;
            }
        }

    /// <summary>
    /// Reads Photo, so asking this may decode the picture.
    /// </summary>
    public bool HasPhoto => Photo != null;

    /// <summary>Puts another picture on the card. Passing nulls takes the picture away.</summary>
    public void SetPhoto(byte[]? bytes, string? mediaType)
        {
        // Marks the picture as the user's choice, which PhotoArrived and Cancel look at.
        _photoChanged = true;
        _photo        = bytes;
        _photoType    = mediaType;
        _photoBitmap  = null;
        // Raised so bindings read Photo again, which decodes the new bytes.
        OnPropertyChanged(nameof(Photo));
        OnPropertyChanged(nameof(HasPhoto));
        MarkDirty();
        }

    /// <summary>
    /// The choosing is done by the main view model, which is handed this card.
    /// </summary>
    [RelayCommand] private Task ChoosePhoto() => _main.ChoosePhotoAsync(this);

    [RelayCommand] private void RemovePhoto() => SetPhoto(null, null);
    #endregion

    #region What the card's heading shows

    /// <summary>
    /// These are worked out from the current text on each read. RefreshDisplay raises them so
    /// bindings read them again.
    /// </summary>
    public bool HasSubtitle => Subtitle.Length > 0;

    public bool HasNote => Note.Trim().Length > 0;

    /// <summary>
    /// The nickname and phonetic name are not shown in a company card's heading.
    /// </summary>
    public bool HasNickname => !IsCompany && Nickname.Trim().Length > 0;

    /// <summary>
    /// For example, a nickname of " Bob " shows as “Bob”.
    /// </summary>
    public string NicknameText => "“" + Nickname.Trim() + "”";

    public bool HasPhonetic => !IsCompany &&
                               (PhoneticFirstName.Trim().Length > 0 || PhoneticLastName.Trim().Length > 0);

    /// <summary>
    /// The non-blank parts are trimmed and joined with one space. A blank first name and a last
    /// name of "Lee" give "Lee".
    /// </summary>
    public string PhoneticText => string.Join(' ',
                                              new[] {PhoneticFirstName, PhoneticLastName}
                                                  .Where(s => s.Trim().Length > 0)
                                                  .Select(s => s.Trim()));

    /// <summary>
    /// The first non-blank value, trimmed, or null when there is none, which turns CanEmail off.
    /// </summary>
    public string? FirstEmail => Emails.FirstOrDefault(e => e.Value.Trim().Length > 0)?.Value.Trim();

    public string? FirstPhone => Phones.FirstOrDefault(e => e.Value.Trim().Length > 0)?.Value.Trim();

    public bool CanEmail => FirstEmail != null;

    public bool CanCall => FirstPhone != null;
    #endregion

    /// <summary>The book the card is in, shown in the top bar.</summary>
    public string BookName => Book.FullName;
    #endregion

    #region Showing, saving and cancelling

    /// <summary>
    /// Re-reads the card's text so the display names, the summary line and the
    /// things to act on show what they should.
    /// </summary>
    public void RefreshDisplay()
        {
        // Builds the display from what the card would save now, falling back to _original when the
        // text can't be read.
        ContactData data = ToDataForDisplay();

        string name = ContactNames.Display(data, _main.NameOrder);
        // The prefix is put in front only for a person who has a name, not for a company.
        if (!data.IsCompany && data.HasPersonName && data.Prefix.Trim().Length > 0)
            name = data.Prefix.Trim() + " " + name;

        // A new card whose name comes out as "No Name" is headed "New Contact" instead.
        DisplayName = name == "No Name" && IsNew ? "New Contact" : name;
        // For example, job title "Engineer" and department "Sales" give "Engineer — Sales". A
        // blank part is left out along with the dash.
        string titleLine = string.Join(" — ", new[] {data.JobTitle, data.Department}
                .Where(s => s.Length > 0));

        // A company card shows only the title line; a person's card adds the company on its own
        // line below it.
        Subtitle = data.IsCompany
                ? titleLine
                : string.Join('\n', new[] {titleLine, data.Company}.Where(s => s.Length > 0));

        Initials = ContactNames.Initials(data);

        // Lines come in a fixed order: phones, emails, URLs, addresses, birthday, other dates,
        // related names, social profiles, then instant messages.
        var fields = new List<CardField>();

        fields.AddRange(data.Phones.Select(p => new CardField
            {
            Label = p.Label,
            Value = p.Value,
            Kind  = FieldKind.Phone
            }));

        fields.AddRange(data.Emails.Select(p => new CardField
            {
            Label = p.Label,
            Value = p.Value,
            Kind  = FieldKind.Email
            }));

        fields.AddRange(data.Urls.Select(p => new CardField
            {
            Label = p.Label,
            Value = p.Value,
            Kind  = FieldKind.Url
            }));

        // An address is shown as its lines joined with newlines.
        fields.AddRange(data.Addresses.Select(a => new CardField
            {
            Label = a.Label,
            Value = string.Join('\n', a.Lines),
            Kind  = FieldKind.Address
            }));

        // The birthday comes before the other dates and carries an age worked out against today.
        if (data.Birthday != null)
            fields.Add(new CardField
                {
                Label  = "birthday",
                Value  = Fmt.Date(data.Birthday),
                Kind   = FieldKind.Date,
                Detail = Fmt.Age(data.Birthday, DateTime.Today)
                });

        fields.AddRange(data.Dates.Select(d => new CardField
            {
            Label = d.Label,
            Value = Fmt.Date(d.Date),
            Kind  = FieldKind.Date
            }));

        fields.AddRange(data.RelatedNames.Select(r => new CardField
            {
            Label = r.Label,
            Value = r.Value,
            Kind  = FieldKind.Related
            }));

        // A social profile also gets a link made from its label and value.
        fields.AddRange(data.SocialProfiles.Select(r => new CardField
            {
            Label = r.Label,
            Value = r.Value,
            Kind  = FieldKind.SocialProfile,
            Link  = ContactLabels.SocialProfileUrl(r.Label, r.Value)
            }));

        fields.AddRange(data.InstantMessages.Select(r => new CardField
            {
            Label = r.Label,
            Value = r.Value,
            Kind  = FieldKind.InstantMessage
            }));

        // A new list is assigned each time, so the Fields property raises its change.
        Fields = fields;

        // The summary line shows or hides the nickname, the phonetic name and the
        // things to call or to email, so they update as those fields change.

        foreach (string property in new[]
            {
            nameof(HasSubtitle), nameof(HasNote), nameof(HasNickname), nameof(NicknameText),
            nameof(HasPhonetic), nameof(PhoneticText), nameof(CanEmail), nameof(CanCall),
            nameof(FirstEmail), nameof(FirstPhone), nameof(Photo), nameof(HasPhoto), nameof(BookName)
            })
            OnPropertyChanged(property);
        }

    /// <summary>
    /// What the card would save as right now, without the consequence of
    /// <see cref="ToData" /> when it can't be read. Used to set the card's own text.
    /// </summary>
    private ContactData ToDataForDisplay()
        {
        // ToData sets Error when it fails. The old value is saved and put back, so refreshing the
        // display never shows an error on its own.
        string? saved = Error;
        ContactData? data = ToData();
        if (data == null)
            {
            // Falls back to the last agreed data, so the heading keeps showing that until the text
            // can be read.
            data  = _original;
            Error = saved;
            }

        return data;
        }

    [RelayCommand]
    private async Task ToggleEdit()
        {
        // From viewing, the card goes into edit mode unless its book is read-only; from editing,
        // the button saves.
        if (!IsEditing)
            {
            if (IsReadOnly) return;

            IsEditing = true;
            // Tells the main view model that this card's editing state changed.
            _main.NotifyEditingChanged();
            return;
            }

        await SaveAsync();
        }

    [RelayCommand]
    private Task Save() => SaveAsync();

    /// <summary>
    /// Writes the card. Returns true when the card is finished with, and false when it
    /// is still waiting, as when something on it can't be read.
    /// </summary>
    public async Task<bool> SaveAsync(bool reselect = true)
        {
        // A card that isn't being edited has nothing to save, so it counts as finished.
        if (!IsEditing) return true;

        // An existing card with no changes leaves edit mode without writing anything.
        if (!IsDirty && !IsNew)
            {
            IsEditing = false;
            Load(_original); // Puts back any mess the typing left in the entry fields.
            _main.NotifyEditingChanged();
            return true;
            }

        ContactData? data = ToData();
        // Unreadable text keeps the card in edit mode with Error set.
        if (data == null) return false;

        // A new card left empty is closed instead of being saved as an empty contact.
        if (IsNew && data.IsEmpty)
            {
            _main.CloseCard();
            return true;
            }

        // The main view model writes the data and its answer is returned. reselect is passed
        // through unchanged.
        return await _main.SaveCardAsync(this, data, reselect);
        }

    /// <summary>Called once the contact has been written, with what it now holds.</summary>
    public void Saved(ContactItem item)
        {
        // The written data becomes the new baseline, so a later Cancel returns to it, and the
        // picture no longer counts as the user's choice.
        Item      = item;
        _original = item.Data.Clone();
        Book      = item.Book;
        _photoChanged = false;

        // The flags are cleared before Load, which then shows the written data.
        IsNew     = false;
        IsEditing = false;
        IsDirty   = false;
        Error     = null;
        Load(item.Data);
        }

    [RelayCommand]
    private void Cancel()
        {
        // Cancelling a new card closes it, because there is nothing to go back to.
        if (IsNew)
            {
            _main.CloseCard();
            return;
            }

        IsEditing = false;
        IsDirty   = false;
        Error     = null;
        // A picture chosen while editing is dropped, so a picture arriving later shows again.
        _photoChanged = false;
        // Reloading the baseline throws away typed changes and added or removed lines.
        Load(_original);
        _main.NotifyEditingChanged();
        }

    /// <summary>
    /// The contact's picture has arrived after the card was opened.
    /// </summary>
    public void PhotoArrived(ContactItem item)
        {
        // Only an update that brings a picture counts.
        if (item.Data.Photo == null) return; // This is not the change which was being waited for.

        Item = item;

        // Holding the bytes in the original makes Cancel keep the picture, too.

        byte[] photo = item.Data.Photo;
        // Changes _original in place, so ToData's clone and later reloads both carry the picture.
        _original.Photo     = photo;
        _original.PhotoType = item.Data.PhotoType;

        // A picture the user has chosen while editing is kept.

        if (IsEditing && _photoChanged) return;

        // The picture is shown unless the user chose one while editing. The bitmap is cleared so
        // Photo decodes the new bytes.
        _photo       = photo;
        _photoType   = item.Data.PhotoType;
        _photoBitmap = null;
        OnPropertyChanged(nameof(Photo));
        OnPropertyChanged(nameof(HasPhoto));
        }

    [RelayCommand]
    private Task Delete()
        {
        // An unbound card has nothing to delete, so a completed task is returned.
        ContactItem? item = Item;
        return item == null ? Task.CompletedTask : _main.DeleteContactsAsync([item]);
        }
    #endregion

    #region Things to do with a contact

    /// <summary>
    /// A null field does nothing; otherwise the main view model opens it.
    /// </summary>
    [RelayCommand]
    private Task OpenField(CardField? field) => field == null ? Task.CompletedTask : _main.OpenFieldAsync(field);

    [RelayCommand]
    private Task EmailFirst()
        {
        // Builds a field with an empty label around the first email, so it opens the same way as
        // an email line on the card.
        string? email = FirstEmail;
        return email == null
                ? Task.CompletedTask
                : _main.OpenFieldAsync(new CardField { Label = "", Value = email, Kind = FieldKind.Email });
        }

    [RelayCommand]
    private Task CallFirst()
        {
        // The same as EmailFirst, for the first phone number.
        string? phone = FirstPhone;
        return phone == null
                ? Task.CompletedTask
                : _main.OpenFieldAsync(new CardField { Label = "", Value = phone, Kind = FieldKind.Phone });
        }
    #endregion

    #region Picking which book a new contact is saved into

    /// <summary>The books a new contact can be put in.</summary>
    public IReadOnlyList<BookViewModel> WritableBooks => _main.WritableBooks().ToList();

    /// <summary>True when the card is for a contact which doesn't exist yet, and more than one book is open.</summary>
    public bool ShowsBookChoice => IsNew && WritableBooks.Count > 1;
    #endregion
    }
