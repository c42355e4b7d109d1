using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mail.Core
{
    /// <summary>State file schema. New fields need defaults so an old state file still loads.</summary>
    public sealed class AppState
    {
        public int Version { get; set; } = 1;
        public List<AccountSettings> Accounts { get; set; } = new();
        public bool CheckForUpdates { get; set; } = true;

        /// <summary>Minutes between background mailbox checks.</summary>
        public int CheckIntervalMinutes { get; set; } = 5;

        public bool MarkReadOnOpen { get; set; } = true;

        /// <summary>Folder selected when the app starts.</summary>
        public string SelectedMailbox { get; set; }

        public bool NavCollapsed { get; set; }
        public RemoteContentPolicy RemoteContent { get; set; }
        public List<string> TrustedSenders { get; set; } = new();

        /// <summary>Most recently used addresses, for the compose autocomplete.</summary>
        public List<string> RecentAddresses { get; set; } = new();

        /// <summary>Width of the message-list pane, in pixels.</summary>
        public double MessageListWidth { get; set; } = 360;
    }

    /// <summary>
    /// Reads and writes the app state on disk. The file lives in the user's own data directory.
    /// </summary>
    public sealed class AppDataStore
    {
        /// <summary>
        /// Enums are stored as their names, so renaming a RemoteContentPolicy member makes older
        /// files fail to load and be reset.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public AppDataStore(string directory = null)
        {
            // Without a directory, state goes to a Mail folder under the roaming application data;
            // Create makes that base folder if it is missing.
            Directory = directory ?? Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData, System.Environment.SpecialFolderOption.Create),
                "Mail");
        }

        public string Directory { get; }
        public string FilePath => Path.Combine(Directory, "state.json");

        /// <summary>Per-account folder, where that account keeps its local mail.</summary>
        public string AccountDirectory(System.Guid accountId) => Path.Combine(Directory, "accounts", accountId.ToString("N"));

        public AppState Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new AppState();
                }

                using (FileStream stream = File.OpenRead(FilePath))
                {
                    // A file holding only JSON null deserializes to null, and fields missing from
                    // the file keep the defaults set in AppState.
                    return JsonSerializer.Deserialize<AppState>(stream, JsonOptions) ?? new AppState();
                }
            }
            catch (Exception exception) when (exception is JsonException || exception is IOException || exception is UnauthorizedAccessException)
            {
                // A corrupt or unreadable state file must not stop the program from starting. Set the
                // bad file aside (it may still be useful to look at) and start with clean settings.
                try { File.Copy(FilePath, FilePath + ".bak", true); } catch (Exception copyException) when (copyException is IOException || copyException is UnauthorizedAccessException) { }
                // The damaged file stays in place until the next Save replaces it.
                return new AppState();
            }
        }

        public void Save(AppState state)
        {
            System.IO.Directory.CreateDirectory(Directory);

            // Write to a temp file and move it into place, so a crash mid-write cannot leave a half-written state file.
            string tempPath = FilePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(state, JsonOptions));
            // Overwrite must be true because state.json already exists after the first save.
            File.Move(tempPath, FilePath, true);
        }

        /// <summary>Remove an account's local mail folder, for when the account is deleted.</summary>
        public void DeleteAccountData(System.Guid accountId)
        {
            string path = AccountDirectory(accountId);
            try
            {
                if (System.IO.Directory.Exists(path))
                {
                    // Recursive, so every file under the account folder goes; an IO failure leaves
                    // whatever remains in place instead of throwing.
                    System.IO.Directory.Delete(path, true);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
