/*
 * Keeps a POP3 account's mail on disk as one raw MIME file per message, plus a single JSON index
 * that holds each message's folder, flags and list details and the server ids already downloaded.
 * The index is read lazily once and cached; each change edits that cached copy under a lock and
 * then rewrites the whole file by way of a temporary file. Folder counts, paging and search read
 * only the index, while opening a message reads its file. Moving a message only changes its index
 * entry's folder, never the file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MimeKit;
using MimeKit.Utils;
using IxvaRen;

namespace Mail.Core.Protocols;

/// <summary>
/// A small store on disk for POP3 accounts. Downloaded mail goes to the Inbox folder; sent
/// messages and drafts are kept in their own folders, and messages can be moved between them.
/// Messages are the raw MIME, one file each, kept under an opaque id.
/// </summary>
internal sealed class LocalMailStore
{
    /// <summary>
    /// The ids are what Entry.Folder stores and what GetMessages and Search filter on. An entry
    /// whose folder is not one of these six ids is counted by no folder in GetFolders.
    /// </summary>
    public static readonly (string Id, string Name, FolderRole Role)[] Folders =
    [
        ("inbox",   "Inbox",    FolderRole.Inbox),
        ("drafts",  "Drafts",   FolderRole.Drafts),
        ("sent",    "Sent",     FolderRole.Sent),
        ("archive", "Archive",  FolderRole.Archive),
        ("junk",    "Junk",     FolderRole.Junk),
        ("trash",   "Trash",    FolderRole.Trash),
    ];

    /// <summary>
    /// Load and Save share these options so the index written by one is read back by the other.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        Converters    = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Nothing touches the disk here; the index is first read on the first call that needs it.
    /// </summary>
    public LocalMailStore(string directory, Guid accountId)
    {
        _directory = directory;
        _accountId = accountId;
    }

    private string IndexPath => Path.Combine(_directory, "index.json");
    /// <summary>
    /// Ids made by Add are 32 hex digits from a Guid, so the file name is the id with ".eml" added.
    /// </summary>
    private string FilePath(string id) => Path.Combine(_directory, "messages", id + ".eml");

    /// <summary>
    /// Callers hold _gate. After the first call the cached object is returned even if index.json
    /// changes on disk. A missing file, or JSON that is the literal null, gives an empty index.
    /// </summary>
    private Index Load()
    {
        if (_index is not null)
            return _index;

        try
        {
            _index = File.Exists(IndexPath)
                   ? JsonSerializer.Deserialize<Index>(File.ReadAllText(IndexPath), JsonOptions) ?? new Index()
                   : new Index();
        }
        catch (JsonException)
        {
            // Better to start fresh than to refuse to open the account; the broken index
            // is kept as a backup and the message files themselves are untouched.
            File.Copy(IndexPath, IndexPath + ".bak", overwrite: true);
            _index = new Index();
        }
        return _index;
    }

    // Always written to a name nothing reads, followed by a rename — so an interrupted
    // save leaves the previous index intact rather than half a file.
    private void Save()
    {
        // Creates the directory so that the first save for a new account can write the temporary
        // file.
        Directory.CreateDirectory(_directory);
        var tmp = IndexPath + ".tmp";
        // Serializes the cached _index, so Load must already have run under the same lock.
        File.WriteAllText(tmp, JsonSerializer.Serialize(_index, JsonOptions));
        File.Move(tmp, IndexPath, overwrite: true);
    }

    public bool WasDownloaded(string uidl)
    {
        lock (_gate)
            return Load().Downloaded.Contains(uidl);
    }

    /// <summary>Forget anything no longer on the server.</summary>
    public void KeepDownloaded(IReadOnlyCollection<string> onServer)
    {
        lock (_gate)
        {
            // RemoveWhere returns how many entries it dropped, so the file is only rewritten when
            // something changed. For example, Downloaded {a, b, c} with {b, c, d} on the server
            // drops a and saves; d is not added here.
            var gone = Load().Downloaded.RemoveWhere(u => !onServer.Contains(u));
            if (gone > 0) Save();
        }
    }

    /// <summary>The id under which the message was kept.</summary>
    public string Add(MimeMessage message, string folder, bool read, string? uidl = null)
    {
        // Each call gets a fresh id, so adding the same message twice gives two entries.
        var id = Guid.NewGuid().ToString("N");

        // The file is written before the lock is taken and before the entry exists. If writing
        // fails, no entry is added.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath(id))!);
        message.WriteTo(FilePath(id));

        // With no From mailbox, FromName and FromAddress are stored as empty strings.
        var from = message.From.Mailboxes.FirstOrDefault();

        lock (_gate)
        {
            var index = Load();
            index.Messages.Add(new Entry
            {
                Id          = id,
                Folder      = folder,
                Subject     = message.Subject ?? string.Empty,
                FromName    = from?.Name ?? string.Empty,
                FromAddress = from?.Address ?? string.Empty,
                To          = string.Join(", ", message.To.Mailboxes.Select(m => string.IsNullOrEmpty(m.Name) ? m.Address : m.Name)),
                Date        = message.Date == DateTimeOffset.MinValue ? DateTimeOffset.Now : message.Date,
                Preview     = Preview.FromMessage(message, 200),
                Read        = read,
                Attachments = message.Attachments.Any(),
                MessageId   = message.MessageId ?? string.Empty,
            });
            // The UIDL is recorded in the same save as its entry, so a server message counts as
            // downloaded only once it is listed locally. Sent mail and drafts pass no UIDL.
            if (uidl is not null)
                index.Downloaded.Add(uidl);
            Save();
        }
        return id;
    }

    public IReadOnlyList<MailFolder> GetFolders()
    {
        lock (_gate)
        {
            var index = Load();
            // Counts are found by scanning every entry once per folder, and they are taken while
            // the lock is held.
            return Folders.Select(f => new MailFolder
            {
                Id          = f.Id,
                Name        = f.Name,
                Path        = f.Name,
                Role        = f.Role,
                UnreadCount = index.Messages.Count(m => m.Folder == f.Id && !m.Read),
                TotalCount  = index.Messages.Count(m => m.Folder == f.Id),
            }).ToList();
        }
    }

    public MessagePage GetMessages(string folder, int offset, int count)
    {
        lock (_gate)
        {
            // Newest first, then paged. For example, with 25 messages in the folder, offset 20 and
            // count 10 give 5 summaries and a total of 25.
            var inFolder = Load().Messages.Where(m => m.Folder == folder).OrderByDescending(m => m.Date).ToList();
            return new MessagePage(inFolder.Skip(offset).Take(count).Select(ToSummary).ToList(), inFolder.Count);
        }
    }

    public IReadOnlyList<MessageSummary> Search(string folder, string query, int max)
    {
        // Every word must occur in at least one field, ignoring case under the current culture.
        // Body text is matched only as far as the stored preview. An empty query gives no words,
        // so All is true and the newest max messages in the folder come back.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (_gate)
            return Load().Messages
                         .Where(m => m.Folder == folder)
                         .Where(m => words.All(w => m.Subject.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                                                 || m.FromName.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                                                 || m.FromAddress.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                                                 || m.To.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                                                 || m.Preview.Contains(w, StringComparison.CurrentCultureIgnoreCase)))
                         .OrderByDescending(m => m.Date)
                         .Take(max)
                         .Select(ToSummary)
                         .ToList();
    }

    /// <summary>
    /// Flagged and Answered are only ever set through Update; Add leaves them false.
    /// </summary>
    private MessageSummary ToSummary(Entry m) => new()
    {
        AccountId     = _accountId,
        FolderId      = m.Folder,
        Id            = m.Id,
        Subject       = m.Subject,
        FromName      = m.FromName,
        FromAddress   = m.FromAddress,
        To            = m.To,
        Date          = m.Date,
        Preview       = m.Preview,
        IsRead        = m.Read,
        IsFlagged     = m.Flagged,
        IsAnswered    = m.Answered,
        HasAttachments = m.Attachments,
        MessageId     = m.MessageId,
    };

    /// <summary>
    /// Reads the file without the lock and without checking the index, so a file removed by Delete
    /// surfaces as this AppException.
    /// </summary>
    public MimeMessage GetMessage(string id)
    {
        var path = FilePath(id);
        if (!File.Exists(path))
            throw new AppException("This message is no longer on this device.");
        return MimeMessage.Load(path);
    }

    /// <summary>
    /// Ids not in the index are ignored, and the index is saved even when nothing matched. The
    /// change runs while the lock is held.
    /// </summary>
    public void Update(IReadOnlyList<string> ids, Action<Entry> change)
    {
        lock (_gate)
        {
            var set = ids.ToHashSet();
            foreach (var m in Load().Messages.Where(m => set.Contains(m.Id)))
                change(m);
            Save();
        }
    }

    /// <summary>
    /// Entries are removed and saved first, and the files are deleted afterwards outside the lock.
    /// An IOException on one file is swallowed, so the remaining ids are still processed.
    /// </summary>
    public void Delete(IReadOnlyList<string> ids)
    {
        lock (_gate)
        {
            var set = ids.ToHashSet();
            Load().Messages.RemoveAll(m => set.Contains(m.Id));
            Save();
        }
        foreach (var id in ids)
            try { File.Delete(FilePath(id)); } catch (IOException) { }
    }

    private readonly string _directory;
    private readonly Guid _accountId;
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first Load; after that the same instance is kept for the life of this store.
    /// </summary>
    private Index? _index;

    internal sealed class Index
    {
        public List<Entry> Messages { get; set; } = [];
        /// <summary>
        /// Kept apart from Messages, so deleting or moving a local copy does not remove its UIDL,
        /// and that message is not downloaded again.
        /// </summary>
        public HashSet<string> Downloaded { get; set; } = [];
    }

    internal sealed class Entry
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// This default applies when an entry read from JSON has no Folder.
        /// </summary>
        public string Folder { get; set; } = "inbox";
        public string Subject { get; set; } = string.Empty;
        public string FromName { get; set; } = string.Empty;
        public string FromAddress { get; set; } = string.Empty;
        public string To { get; set; } = string.Empty;
        public DateTimeOffset Date { get; set; }
        public string Preview { get; set; } = string.Empty;
        public bool Read { get; set; }
        public bool Flagged { get; set; }
        public bool Answered { get; set; }
        public bool Attachments { get; set; }
        public string MessageId { get; set; } = string.Empty;
    }
}
