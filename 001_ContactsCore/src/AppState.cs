/*
 * Stores the app's settings as one JSON file and each account's address books as a folder tree of
 * vCard files, with an account.json index per account. LoadAccount reads the index, then each card
 * file it lists, and caches both the index and every file's text. SaveAccount reuses earlier
 * folder and file names, matched by book Id and card Href. It rewrites only cards whose text
 * changed, then deletes files and emptied folders the new index no longer lists. Account
 * operations run under one lock that also guards both caches, and an account still in the old
 * single-file layout is converted on its first load.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Contacts.Core;

public sealed class AppState {
  public int Version { get; set; } = 1;
  public List<AccountSettings> Accounts { get; set; } = [];
  public bool NavCollapsed { get; set; }
  public SortOrder SortOrder { get; set; }
  public NameOrder NameOrder { get; set; }
  public bool CheckForUpdates { get; set; } = true;
  public int SyncIntervalMinutes { get; set; } = 15;
  public string? DefaultBook { get; set; }
  public string? SelectedSource { get; set; }
  public string? MyCard { get; set; }
  public string? MyCardUid { get; set; }
  public List<SmartGroupDefinition> SmartGroups { get; set; } = [];
}

public sealed class AppDataStore {
  /// <summary>
  /// Serialized as account.json; maps each book to its folder and each card Href to a file name
  /// inside that folder.
  /// </summary>
  private sealed class AccountIndex {
    public int Version { get; set; } = 2;
    public DateTime? LastSyncUtc { get; set; }
    public List<BookIndex> Books { get; set; } = [];
  }
  private sealed class BookIndex {
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Folder { get; set; } = "";
    public bool ReadOnly { get; set; }
    public bool IsDefault { get; set; }
    public string? CTag { get; set; }
    public int Order { get; set; }
    public List<CardIndex> Cards { get; set; } = [];
  }
  private sealed class CardIndex {
    public string Href { get; set; } = "";
    public string? ETag { get; set; }
    public string File { get; set; } = "";
    public string? PhotoETag { get; set; }
  }
  private const string IndexName = "account.json";
  private static readonly JsonSerializerOptions JsonOptions = new() {
    WriteIndented = true,
    Converters = { new JsonStringEnumConverter() },
  };
  private static readonly JsonSerializerOptions CompactOptions = new() {
    Converters = { new JsonStringEnumConverter() },
  };

  public string Directory { get; }
  public string FilePath => Path.Combine(Directory, "state.json");
  public string AccountDirectory(Guid accountId) => Path.Combine(Directory, "accounts", accountId.ToString("N"));
  /// <summary>
  /// Older layout: a single JSON file per account, next to the per-account directory.
  /// </summary>
  private string LegacyAccountFile(Guid accountId) => Path.Combine(Directory, "accounts", accountId.ToString("N") + ".json");

  /// <summary>
  /// With no directory given, ApplicationData is created if missing; the Contacts subfolder itself
  /// is only created later, by Write.
  /// </summary>
  public AppDataStore(string? directory = null) {
    Directory = directory ?? Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
      "Contacts");
  }

  /// <summary>
  /// A missing or unreadable state.json yields defaults, and a Local account is inserted first
  /// whenever none is present.
  /// </summary>
  public AppState Load() {
    var state = Read<AppState>(FilePath, JsonOptions) ?? new AppState();
    if (!state.Accounts.Any(a => a.Kind == AccountKind.Local))
      state.Accounts.Insert(0, new AccountSettings { Kind = AccountKind.Local });
    return state;
  }

  public void Save(AppState state) => Write(FilePath, JsonSerializer.Serialize(state, JsonOptions));

  public AccountData LoadAccount(Guid accountId) {

    using var _ = _gate.EnterScope();
    var directory = AccountDirectory(accountId);
    var indexPath = Path.Combine(directory, IndexName);
    // Conversion happens only while the new index is absent, so a converted account is not
    // converted again.
    if (!File.Exists(indexPath) && File.Exists(LegacyAccountFile(accountId)))
      return ConvertLegacy(accountId);
    var index = Read<AccountIndex>(indexPath, JsonOptions);
    if (index == null)
      return new();
    // Cached so SaveAccount can reuse folder and file names without rereading the index.
    _indexes[accountId] = index;
    var data = new AccountData { LastSyncUtc = index.LastSyncUtc };
    foreach (var bookIndex in index.Books) {
      var book = new AddressBookInfo {
        Id = bookIndex.Id,
        Name = bookIndex.Name,
        ReadOnly = bookIndex.ReadOnly,
        IsDefault = bookIndex.IsDefault,
        CTag = bookIndex.CTag,
        Order = bookIndex.Order,
      };
      foreach (var cardIndex in bookIndex.Cards) {
        var path = Path.Combine(directory, bookIndex.Folder, cardIndex.File);
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { book.CTag = null; continue; }


        // Recording the text lets SaveAccount skip rewriting a card that hasn't changed.
        _onDisk[path] = text;
        book.Cards.Add(new StoredCard {
          Href = cardIndex.Href,
          ETag = cardIndex.ETag,
          PhotoETag = cardIndex.PhotoETag,
          Vcf = text,
        });
      }
      data.Books.Add(book);
    }
    return data;
  }

  public void SaveAccount(Guid accountId, AccountData data) {
    using var _ = _gate.EnterScope();
    var directory = AccountDirectory(accountId);
    var indexPath = Path.Combine(directory, IndexName);
    // keepBackup is false here, so a corrupt index is not copied to .bak during a save.
    var previous = _indexes.GetValueOrDefault(accountId) ?? Read<AccountIndex>(indexPath, JsonOptions, keepBackup: false);
    var previousByBookId = new Dictionary<string, BookIndex>(StringComparer.Ordinal);
    foreach (var b in previous?.Books ?? []) previousByBookId.TryAdd(b.Id, b);
    // Folders of books that survive this save are reserved up front, so a name generated for a new
    // book can't take a folder that a later book will reuse.
    var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var book in data.Books)
      if (previousByBookId.TryGetValue(book.Id, out var b)) taken.Add(b.Folder);

    var index = new AccountIndex { LastSyncUtc = data.LastSyncUtc };
    var writtenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var usedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var book in data.Books) {
      var previousBook = previousByBookId.GetValueOrDefault(book.Id);
      // For a duplicated Id, only the first book keeps the old folder: usedFolders.Add fails for
      // the second, which gets a new name. For example, two books with Id "a" stored in folder "a"
      // end up in "a" and "a-2".
      var folder = previousBook != null && usedFolders.Add(previousBook.Folder)
        ? previousBook.Folder : NewName(book.Id, "", taken);
      usedFolders.Add(folder);
      taken.Add(folder);
      var previousCards = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (var c in previousBook?.Cards ?? []) previousCards.TryAdd(c.Href, c.File);
      // Same reservation as for folders, scoped to this book's card files.
      var takenCards = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var card in book.Cards)
        if (previousCards.TryGetValue(card.Href, out var p)) takenCards.Add(p);
      var bookIndex = new BookIndex {
        Id = book.Id,
        Name = book.Name,
        Folder = folder,
        ReadOnly = book.ReadOnly,
        IsDefault = book.IsDefault,
        CTag = book.CTag,
        Order = book.Order,
      };
      var writtenInBook = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var card in book.Cards) {
        // A duplicated Href reuses the old file only once; later duplicates get fresh names.
        var file = previousCards.TryGetValue(card.Href, out var p) && writtenInBook.Add(p)
          ? p : NewName(card.Href, ".vcf", takenCards);
        writtenInBook.Add(file);
        takenCards.Add(file);
        var path = Path.Combine(directory, folder, file);
        writtenFiles.Add(path);
        // A file is written only when its cached text is missing or differs from the card's vCard
        // text.
        if (!_onDisk.TryGetValue(path, out var current) || current != card.Vcf) {
          Write(path, card.Vcf);
          _onDisk[path] = card.Vcf;
        }
        bookIndex.Cards.Add(new CardIndex { Href = card.Href, ETag = card.ETag, PhotoETag = card.PhotoETag, File = file });
      }
      index.Books.Add(bookIndex);
    }
    // The index is written only after every card write has succeeded. An exception from Write
    // leaves the old index on disk.
    Write(indexPath, JsonSerializer.Serialize(index, JsonOptions));
    _indexes[accountId] = index;


    // Cleanup runs only after the new index is saved. Old card files not written this time are
    // deleted, and folders no longer used are removed only if empty.
    foreach (var b in previous?.Books ?? []) {
      var bookDirectory = Path.Combine(directory, b.Folder);
      foreach (var c in b.Cards) {
        var path = Path.Combine(bookDirectory, c.File);
        if (!writtenFiles.Contains(path)) { TryDelete(path); _onDisk.Remove(path); }
      }
      if (!usedFolders.Contains(b.Folder))
        try {
          if (System.IO.Directory.Exists(bookDirectory) && !System.IO.Directory.EnumerateFileSystemEntries(bookDirectory).Any())
            System.IO.Directory.Delete(bookDirectory);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    // Once the new layout has been saved, the legacy file is no longer needed.
    TryDelete(LegacyAccountFile(accountId));
  }

  public void DeleteAccountData(Guid accountId) {
    using var _ = _gate.EnterScope();
    var directory = AccountDirectory(accountId);
    _indexes.Remove(accountId);
    // Cached texts are matched by an ordinal prefix test against the account directory path.
    foreach (var key in _onDisk.Keys.Where(p => p.StartsWith(directory, StringComparison.Ordinal)).ToList())
      _onDisk.Remove(key);
    try {
      if (System.IO.Directory.Exists(directory)) System.IO.Directory.Delete(directory, true);
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    TryDelete(LegacyAccountFile(accountId));
  }


  private AccountData ConvertLegacy(Guid accountId) {
    var data = Read<AccountData>(LegacyAccountFile(accountId), CompactOptions);
    if (data == null) return new();
    // If the save fails, the data is still returned. The index stays absent, so the next load
    // converts again.
    try { SaveAccount(accountId, data); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    return data;
  }

  internal static string NewName(string source, string extension, ISet<string> taken) {
    var name = source.TrimEnd('/');
    name = name[(name.LastIndexOf('/') + 1)..];
    try { name = Uri.UnescapeDataString(name); } catch (UriFormatException) { }

    if (extension.Length > 0 && name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
      name = name[..^extension.Length];
    var basis = IsPlainName(name) ? name : Hash(source);
    var candidate = basis + extension;
    for (var i = 2; taken.Contains(candidate); i++)
      candidate = $"{basis}-{i}{extension}";
    return candidate;
  }


  /// <summary>
  /// A plain name has 1 to 64 characters and no leading or trailing dot. It uses only ASCII
  /// letters, digits and - _ . @, and is not a reserved device name.
  /// </summary>
  private static bool IsPlainName(string name) =>
    name.Length is > 0 and <= 64 && name[0] != '.' && name[^1] != '.' &&
    name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '@') && !IsReservedOnWindows(name);


  /// <summary>
  /// Checks the part before the first dot against CON, PRN, AUX and NUL, and against COM or LPT
  /// followed by one digit. For example, "com1.vcf" gives stem "COM1", which is reserved.
  /// </summary>
  private static bool IsReservedOnWindows(string name) {
    var stem = name.Split('.')[0].ToUpperInvariant();
    return stem is "CON" or "PRN" or "AUX" or "NUL" ||
      stem is ['C', 'O', 'M', _] or ['L', 'P', 'T', _] && char.IsAsciiDigit(stem[3]);
  }
  /// <summary>
  /// Keeps 16 hex characters, which is the first 8 bytes of the SHA-256 digest.
  /// </summary>
  private static string Hash(string source) =>
    Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source)))[..16];

  private readonly Lock _gate = new();
  private readonly Dictionary<Guid, AccountIndex> _indexes = [];
  /// <summary>
  /// Keyed by full file path and compared ordinally; holds the text last read or written at that
  /// path.
  /// </summary>
  private readonly Dictionary<string, string> _onDisk = new(StringComparer.Ordinal);

  /// <summary>
  /// Returns null for a missing file or a failed read or parse. On failure the bad file is copied
  /// to .bak by default, so a later write over it doesn't lose the original.
  /// </summary>
  private static T? Read<T>(string path, JsonSerializerOptions options,
      bool keepBackup = true) where T : class {
    try {
      if (!File.Exists(path)) return null;
      using var stream = File.OpenRead(path);
      return JsonSerializer.Deserialize<T>(stream, options);
    } catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) {

      if (keepBackup) try { File.Copy(path, path + ".bak", true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
      return null;
    }
  }

  /// <summary>
  /// Writes to a .tmp file and then moves it over the target, so the target holds either the old
  /// text or the new text in full.
  /// </summary>
  private static void Write(string path, string text) {
    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    var temp = path + ".tmp";
    File.WriteAllText(temp, text);
    File.Move(temp, path, true);
  }
  /// <summary>
  /// IO and permission errors are ignored, so cleanup never aborts the caller.
  /// </summary>
  private static void TryDelete(string path) {
    try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
  }
}
