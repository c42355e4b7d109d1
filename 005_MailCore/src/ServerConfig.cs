namespace Mail.Core
{
    /// <summary>
    /// Connection settings worked out for an address: hostnames, ports and encryption for IMAP, POP3 and SMTP.
    /// </summary>
    public sealed record ServerConfig
    {
        /// <summary>The recommended account type, when one is known.</summary>
        public AccountKind? Recommended { get; init; }

        /// <summary>
        /// Being a record, two configs compare equal only when all these settings, the note and the
        /// source match.
        /// </summary>
        public ServerSettings Imap { get; init; }
        public ServerSettings Pop3 { get; init; }
        public ServerSettings Smtp { get; init; }

        /// <summary>A shown caveat.</summary>
        public string Note { get; init; }

        /// <summary>Where this result came from, eg "guess".</summary>
        public string Source { get; init; } = "guess";
    }
}
