using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxvaRen;
using IxvaRen.Exchange;
using IxvaRen.Secrets;
using IxvaRen.SignIn;
using IxvaRen.UI;
using Mail.Core;

namespace Mail.ViewModels;

/// <summary>
/// Edits the settings for one mail account, before it's ever saved.
///
/// Aiming for the Mac Mail layout with the friendlier ends cut out: email address, then
/// password (or "Sign in with Google"). Server details only appear when a provider needs
/// them, or when you ask - Find Settings fills them in. Close reports whether to save.
/// </summary>
public sealed partial class AccountEditorViewModel : ObservableObject
{
    private readonly MailAccountFactory _factory;
    private readonly AccountSettings? _original;
    private CancellationTokenSource? _cts;
    private string _autoFilledFor = string.Empty;
    private ServerConfig? _config;
    private readonly Guid _id;
    private readonly bool _development;
    private OAuthSignIn? _oauthSignIn;
    private bool _signInChosen;

    public AccountEditorViewModel(
        MailAccountFactory factory, AccountSettings? original, bool? development = null)
    {
        _factory = factory;
        _original = original;
        _development = development ?? AppMode.IsDevelopment;
        var s = original ?? new AccountSettings { Kind = AccountKind.Imap };
        _kind = s.Kind;
        _description = s.Description;
        // The name people see in their mail: whatever the account was signed in with if we
        // know it, or the machine's login name for a new one.
        _fullName = s.FullName.Length > 0 ? s.FullName : original is null ? DefaultFullName() : string.Empty;
        _emailAddress = s.EmailAddress;
        _incomingHost = s.Incoming.Host;
        // A port of 0 shows as blank, which the port-follows-security rules treat as standard.
        _incomingPort = s.Incoming.Port > 0 ? s.Incoming.Port.ToString(CultureInfo.InvariantCulture) : string.Empty;
        _incomingSecurity = SecurityOption.For(s.Incoming.Security);
        _incomingUserName = s.Incoming.UserName;
        _outgoingHost = s.Outgoing.Host;
        _outgoingPort = s.Outgoing.Port > 0 ? s.Outgoing.Port.ToString(CultureInfo.InvariantCulture) : string.Empty;
        _outgoingSecurity = SecurityOption.For(
            original is null ? ConnectionSecurity.StartTls : s.Outgoing.Security);
        _outgoingUsesIncomingCredentials = s.OutgoingUsesIncomingCredentials;
        _outgoingUserName = s.Outgoing.UserName;
        _ewsUrl = s.EwsUrl;
        _graphClientId = s.GraphClientId.Length > 0 ? s.GraphClientId : factory.Graph.DefaultClientId;
        _graphAccountId = s.GraphAccountId;
        _signedInAs = s.GraphAccountId.Length > 0 ? s.EmailAddress : string.Empty;
        _pop3LeaveOnServer = s.Pop3LeaveOnServer;
        _signature = s.Signature;
        // When editing, the server settings are usually what people came here to see.
        _showServerSettings = original is not null;
        // An account whose settings go missing doesn't know its own address yet, so the
        // first address someone types into it is treated as a fresh account: Find
        // Settings runs, and the account takes on the new address's domain.
        if (original is not null) _autoFilledFor = original.EmailAddress;
        _id = s.Id;
        // A saved provider this build doesn't know falls back to password.
        _signInMethod = s.Auth is AuthMethod.OAuth2 &&
            MailOAuthProvider.ById(s.OAuthProvider) is { } known ? known.Id : PasswordMethod;
        // This reads SignInMethod, so it has to run after _signInMethod is set.
        LoadOAuthClient(s);
        // The account counts as signed in only while a refresh token is stored for it.
        _oAuthSignedInAs = s.Auth is AuthMethod.OAuth2 &&
            factory.Secrets.Get(SecretKeys.OAuthRefreshToken(s.Id)) is { Length: > 0 } ?
                s.Incoming.UserName.Length > 0 ? s.Incoming.UserName : s.EmailAddress :
                string.Empty;
        // An existing account's method counts as chosen, so SuggestSignIn never overrides it.
        _signInChosen = original is not null;
    }

    /// <summary>
    /// The name used when a new account doesn't have one of its own: the machine's user
    /// name, with its letters capitalised, the way most apps pre-fill it.
    /// </summary>
    static string DefaultFullName()
    {
        var name = Environment.UserName;
        return name.Length > 0 ? CultureInfo.CurrentCulture.TextInfo.ToTitleCase(name) : string.Empty;
    }

    public bool IsNew => _original is null;
    public string Title => IsNew ? "Add Account" : "Account Settings";

    /// <summary>
    /// The cases are checked in order. Provider is non-null here because UsesOAuth requires it.
    /// </summary>
    public string SaveLabel => Kind switch
    {
        AccountKind.ExchangeOnline when SignedInAs.Length == 0 => "Sign In",
        _ when UsesOAuth && OAuthSignedInAs.Length == 0 => "Sign In with " + Provider!.Name,
        _ when !IsNew => "Save",
        _ => "Add Account",
    };
    public Action<bool>? Close { get; set; }
    public AccountSettings? Result { get; private set; }
    public IReadOnlyList<SecurityOption> SecurityOptions => SecurityOption.All;

    // MARK: Which fields are shown

    /// <summary>Autodiscover-style setups ask for a password instead of sending you to a browser.</summary>
    public bool UsesPassword => IsExchangeServer || (UsesServers && !UsesOAuth);
    /// <summary>IMAP and POP3 have server details, including the providers that sign in with OAuth.</summary>
    public bool UsesServers => Kind is AccountKind.Imap or AccountKind.Pop3;
    public bool IsPop3 => Kind == AccountKind.Pop3;
    public bool IsExchangeOnline => Kind == AccountKind.ExchangeOnline;
    public bool IsExchangeServer => Kind == AccountKind.ExchangeServer;
    public string IncomingLabel => IsPop3 ? "Incoming (POP3)" : "Incoming (IMAP)";
    public string KindHelp => Kind switch
    {
        AccountKind.Imap =>
            "Mail stays on the server and is the same on all your devices. Best for most providers.",
        AccountKind.Pop3 =>
            "New mail is downloaded to this computer. Use when your provider doesn't offer IMAP.",
        AccountKind.ExchangeOnline =>
            "Microsoft 365, Outlook.com and Hotmail. You sign in with Microsoft in your browser; "
                + "Mail never sees your password.",
        _ =>
            "An Exchange Server run by your organization (Exchange Web Services). Use your Windows sign-in; "
                + "the server is found from your email address.",
    };

    // MARK: Sign-in method

    /// <summary>How the account signs in: by password, or through one of the known OAuth providers.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(Provider), nameof(UsesOAuth), nameof(UsesPassword), nameof(SaveLabel), nameof(ShowOAuthClient),
        nameof(ShowOAuthClientSecret), nameof(OAuthHelp),
        nameof(IsPasswordSignIn), nameof(IsGoogleSignIn), nameof(IsMicrosoftSignIn),
        nameof(ShowOutgoingCredentials))]
    string _signInMethod;

    /// <summary>The <see cref="OAuthProvider.Id"/> the password option stands for.</summary>
    const string PasswordMethod = "password";

    public bool IsPasswordSignIn
    {
        get => SignInMethod == PasswordMethod;
        // Setting false is ignored: only the option being selected acts.
        set { if (value) ChooseSignIn(PasswordMethod); }
    }

    public bool IsGoogleSignIn
    {
        get => SignInMethod == MailOAuthProvider.Google.Id;
        set { if (value) ChooseSignIn(MailOAuthProvider.Google.Id); }
    }

    public bool IsMicrosoftSignIn
    {
        get => SignInMethod == MailOAuthProvider.Microsoft.Id;
        set { if (value) ChooseSignIn(MailOAuthProvider.Microsoft.Id); }
    }

    void ChooseSignIn(string method)
    {
        _signInChosen = true;
        SignInMethod = method;
    }

    /// <summary>The chosen provider's endpoints, or null when signing in by password.</summary>
    public MailOAuthProvider? Provider => MailOAuthProvider.ById(SignInMethod);

    public bool IsDevelopment => _development;

    // MARK: OAuth sign-in

    /// <summary>The client id Mail ships for a provider, or null when this copy was built without one.</summary>
    OAuthClient? BuiltIn(OAuthProvider? provider) => provider is null ? null : _factory.OAuth?.BuiltInClient(provider);

    public bool IsGoogleAvailable =>
        _factory.OAuth is not null && (_development || BuiltIn(MailOAuthProvider.Google) is not null);
    public bool IsMicrosoftAvailable =>
        _factory.OAuth is not null && (_development || BuiltIn(MailOAuthProvider.Microsoft) is not null);

    /// <summary>The sign-in choice only appears when there is something to choose between.</summary>
    public bool ShowSignInChoice => UsesServers && (IsGoogleAvailable || IsMicrosoftAvailable);

    /// <summary>
    /// An existing Exchange Online account stays selectable even when this build has no default
    /// client ID.
    /// </summary>
    public bool IsExchangeOnlineAvailable =>
        _development || _factory.Graph.DefaultClientId.Length > 0 ||
            _original?.Kind is AccountKind.ExchangeOnline;
    public bool ShowGraphClientId => _development;

    void LoadOAuthClient(AccountSettings s)
    {
        var provider = MailOAuthProvider.ById(SignInMethod);
        // The account's own client is used only if it was saved with this same provider and has an
        // ID.
        var own = s.Auth is AuthMethod.OAuth2 && s.OAuthProvider == provider?.Id &&
            s.OAuthClientId.Length > 0;
        OAuthClientId = own ? s.OAuthClientId : BuiltIn(provider)?.ClientId ?? string.Empty;
        OAuthClientSecret = (own ? _factory.Secrets.Get(SecretKeys.OAuthClientSecret(s.Id))
            : BuiltIn(provider)?.ClientSecret) ?? string.Empty;
    }

    public bool UsesOAuth => UsesServers && Provider is not null;

    /// <summary>What opens in the browser, for the sign-in pane's caption.</summary>
    public string OAuthHelp
    {
        get
        {
            var provider = Provider;
            return provider is null ? string.Empty :
                "Your browser opens " + provider.Name + "'s sign-in page. Mail gets permission to " +
                "read and send your mail, and never sees your password. App passwords aren't needed.";
        }
    }

    /// <summary>Fills in where the servers are, for the provider that was just chosen.</summary>
    void ApplyProviderServers()
    {
        if (Provider is not { } provider) return;
        var incoming = Kind == AccountKind.Pop3 ? provider.Pop3 : provider.Imap;
        IncomingHost = incoming.Host;
        IncomingPort = incoming.Port.ToString(CultureInfo.InvariantCulture);
        IncomingSecurity = SecurityOption.For(incoming.Security);
        OutgoingHost = provider.Smtp.Host;
        OutgoingPort = provider.Smtp.Port.ToString(CultureInfo.InvariantCulture);
        OutgoingSecurity = SecurityOption.For(provider.Smtp.Security);
        // One link, so one password: the one signed in with.
        OutgoingUsesIncomingCredentials = true;
    }

    /// <summary>A new account whose address is at a provider we know about is signed in for.</summary>
    void SuggestSignIn()
    {
        // This only applies to new accounts with no method picked by hand.
        if (_signInChosen || !IsNew) return;
        var provider = MailOAuthProvider.ForAddress(EmailAddress);
        // Providers other than Google and Microsoft are never available here.
        var available = provider == MailOAuthProvider.Google ? IsGoogleAvailable :
            provider == MailOAuthProvider.Microsoft && IsMicrosoftAvailable;
        SignInMethod = provider is not null && available && (BuiltIn(provider) is not null || _development)
            ? provider.Id : PasswordMethod;
    }

    /// <summary>Only the developer build puts the OAuth client ID where it can be seen and changed.</summary>
    public bool ShowOAuthClient => UsesOAuth && _development;
    /// <summary>Google issues a secret no other provider asks for; Microsoft issues none at all.</summary>
    public bool ShowOAuthClientSecret => ShowOAuthClient && Provider == MailOAuthProvider.Google;

    public bool IsOAuthSignedIn => OAuthSignedInAs.Length > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOAuthSignedIn), nameof(SaveLabel))]
    string _oAuthSignedInAs;

    [RelayCommand]
    void SignInAgain()
    {
        // With no sign-in and no sign-in result, the next save opens the browser and the stored
        // token is not carried over.
        OAuthSignedInAs = string.Empty;
        _oauthSignIn = null;
    }

    // MARK: Fields

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsesPassword), nameof(UsesServers), nameof(UsesOAuth), nameof(IsPop3),
        nameof(IsExchangeOnline), nameof(IsExchangeServer), nameof(IncomingLabel), nameof(SaveLabel),
        nameof(KindHelp), nameof(ShowOAuthClient), nameof(ShowOAuthClientSecret), nameof(ShowSignInChoice))]
    AccountKind _kind;

    [ObservableProperty] string _description;
    [ObservableProperty] string _fullName;
    [ObservableProperty] string _emailAddress;
    [ObservableProperty] string _password = string.Empty;
    [ObservableProperty] string _incomingHost;
    [ObservableProperty] string _incomingPort;
    [ObservableProperty] SecurityOption _incomingSecurity;
    [ObservableProperty] string _incomingUserName;
    [ObservableProperty] string _outgoingHost;
    [ObservableProperty] string _outgoingPort;
    [ObservableProperty] SecurityOption _outgoingSecurity;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(OutgoingHasOwnCredentials), nameof(ShowOutgoingCredentials))]
    bool _outgoingUsesIncomingCredentials;

    [ObservableProperty] string _outgoingUserName;
    [ObservableProperty] string _outgoingPassword = string.Empty;
    [ObservableProperty] string _ewsUrl;
    [ObservableProperty] string _graphClientId;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSignedIn), nameof(SaveLabel))] string _signedInAs;
    [ObservableProperty] string _oAuthClientId = string.Empty;
    [ObservableProperty] string _oAuthClientSecret = string.Empty;
    string _graphAccountId;

    [ObservableProperty] bool _pop3LeaveOnServer;
    [ObservableProperty] string _signature;
    [ObservableProperty] bool _showServerSettings;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNote))]
    string? _note;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    string? _error;

    [ObservableProperty] bool _canSaveAnyway;
    [ObservableProperty, NotifyCanExecuteChangedFor(
        nameof(SaveCommand), nameof(FindSettingsCommand), nameof(SaveAnywayCommand))]
    bool _isWorking;
    [ObservableProperty] string _progress = string.Empty;

    public string PasswordPlaceholder => IsNew ? "Password" : "Unchanged";
    public string GraphClientIdPlaceholder => "Application (client) ID";

    public bool OutgoingHasOwnCredentials => !OutgoingUsesIncomingCredentials;
    public bool ShowOutgoingCredentials => OutgoingHasOwnCredentials && UsesPassword;

    public bool IsSignedIn => SignedInAs.Length > 0;
    public bool HasNote => !string.IsNullOrEmpty(Note);
    public bool HasError => !string.IsNullOrEmpty(Error);
    bool NotWorking => !IsWorking;

    partial void OnKindChanged(AccountKind value)
    {
        Error = null;
        CanSaveAnyway = false;
        ShowNoteFor(_config);
        // Move between the kinds the same way the address auto-detection does, filling in
        // the servers for the new kind.
        if (UsesServers && _autoFilledFor.Length > 0)
            ApplyConfig(AutoConfig.Offline(EmailAddress), true);
        if (UsesServers)
            SuggestSignIn();
    }
    partial void OnSignInMethodChanged(string value)
    {
        Error = null;
        CanSaveAnyway = false;
        // A sign-in is kept only while editing and only when the method is switched back to the
        // one the account was saved with. Any other choice forgets it, so the next save opens the
        // browser again.
        if (_original is null || value != (_original.Auth is AuthMethod.OAuth2 ? _original.OAuthProvider : PasswordMethod))
        {
            OAuthSignedInAs = string.Empty;
            _oauthSignIn = null;
        }
        if (Provider is not null)
            ApplyProviderServers();
        // A new account has no saved client of its own, so the chosen provider's built-in client
        // is loaded.
        LoadOAuthClient(_original ?? new AccountSettings());
        ShowNoteFor(_config);
    }

    partial void OnIncomingSecurityChanged(SecurityOption value)
    {
        // A port that was left alone follows the security: 993 to 143, and the POP3 pair likewise.
        var wasStandard = IncomingPort is "" or "993" or "143" or "995" or "110";
        if (!wasStandard) return;
        IncomingPort = Kind == AccountKind.Pop3
            ? (value.Value == ConnectionSecurity.SslTls ? "995" : "110")
            : (value.Value == ConnectionSecurity.SslTls ? "993" : "143");
    }

    partial void OnOutgoingSecurityChanged(SecurityOption value)
    {
        // 465 for TLS straight away, 587 for STARTTLS - the ports those ranges were chosen for.
        if (OutgoingPort is "" or "465" or "587" or "25")
            OutgoingPort = value.Value == ConnectionSecurity.SslTls ? "465" : "587";
    }

    // MARK: Commands

    /// <summary>
    /// Picks the address up by itself, the way Mac Mail and Thunderbird do: once you have
    /// typed one complete - you have left the field, or carried on to enter a password -
    /// Mail looks up the servers your provider publishes and fills them in. You can still
    /// press Find Settings to run it again, or expand Settings and do it all by hand.
    /// </summary>
    public async Task EmailCommittedAsync()
    {
        var address = EmailAddress.Trim();
        // The same address, ignoring case, isn't looked up twice.
        if (!address.Contains('@') || address.Equals(_autoFilledFor, StringComparison.OrdinalIgnoreCase))
            return;

        // The name the list shows for it starts out as the domain. It's a sensible
        // starting point, and anything typed by hand is left alone.
        if (Description.Length is 0 || Description == AutoConfig.Domain(_autoFilledFor))
            Description = AutoConfig.Domain(address);

        await FindSettings();
    }

    [RelayCommand(CanExecute = nameof(NotWorking))]
    async Task FindSettings()
    {
        var address = EmailAddress.Trim();
        if (!address.Contains('@')) return;

        IsWorking = true;
        Progress = "Looking up server settings…";
        try
        {
            var config = await AutoConfig.FindAsync(address, _factory.Http, CancellationToken.None);
            ApplyConfig(config, force: true);
            // This is set only after a successful lookup. If FindAsync throws, the next commit of
            // the same address tries again.
            _autoFilledFor = address;
            // A provider that runs email inside its own account still needs Exchange rather than IMAP.
            if (config.Recommended is AccountKind.ExchangeOnline && IsNew && IsExchangeOnlineAvailable)
                Kind = AccountKind.ExchangeOnline;
            // A guess is worth showing - it's less likely than a looked-up setting to be right.
            if (config.Source is "guess" && UsesServers) ShowServerSettings = true;
        }
        finally
        {
            // The progress is cleared even when the lookup throws. The exception still reaches the
            // caller.
            IsWorking = false;
            Progress = string.Empty;
        }
    }

    /// <summary>
    /// The note is hidden for OAuth. It shows when the lookup recommends this kind, or another
    /// server kind while this one uses servers.
    /// </summary>
    void ShowNoteFor(ServerConfig? config) =>
        Note = config?.Note is { } note && !UsesOAuth &&
            (config.Recommended == Kind || (UsesServers && config.Recommended is AccountKind.Imap or AccountKind.Pop3))
                ? note : null;

    /// <summary>Puts found server settings into the fields, for the kind being used.</summary>
    void ApplyConfig(ServerConfig config, bool force)
    {
        _config = config;
        ShowNoteFor(config);
        var incoming = Kind == AccountKind.Pop3 ? config.Pop3 : config.Imap;
        if (incoming is not null && (force || IncomingHost.Length == 0))
        {
            IncomingHost = incoming.Host;
            IncomingPort = incoming.Port.ToString(CultureInfo.InvariantCulture);
            IncomingSecurity = SecurityOption.For(incoming.Security);
            IncomingUserName = incoming.UserName;
        }
        if (config.Smtp is { } smtp && (force || OutgoingHost.Length == 0))
        {
            OutgoingHost = smtp.Host;
            OutgoingPort = smtp.Port.ToString(CultureInfo.InvariantCulture);
            OutgoingSecurity = SecurityOption.For(smtp.Security);
        }
        // SuggestSignIn may change SignInMethod, and that change applies the provider's servers
        // itself. The call below covers the case where the method didn't change, so a chosen
        // provider's servers still win over the ones just looked up.
        SuggestSignIn();
        ApplyProviderServers();
    }

    // MARK: Save

    AccountSettings Build()
    {
        // Cloning keeps the settings this form doesn't edit. A new account keeps the ID chosen in
        // the constructor, so its secret keys stay the same.
        var s = _original?.Clone() ?? new AccountSettings { Id = _id };
        s.Kind = Kind;
        s.Description = Description.Trim();
        s.FullName = FullName.Trim();
        s.EmailAddress = EmailAddress.Trim();
        s.Incoming = new ServerSettings
        {
            Host = IncomingHost.Trim(),
            Port = int.TryParse(IncomingPort, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 0,
            Security = IncomingSecurity.Value,
            UserName = IncomingUserName.Trim(),
        };
        s.Outgoing = new ServerSettings
        {
            Host = OutgoingHost.Trim(),
            Port = int.TryParse(OutgoingPort, NumberStyles.Integer, CultureInfo.InvariantCulture, out var o) ? o : 0,
            Security = OutgoingSecurity.Value,
            UserName = OutgoingUserName.Trim(),
        };
        s.OutgoingUsesIncomingCredentials = OutgoingUsesIncomingCredentials;
        s.EwsUrl = EwsUrl.Trim();
        // A client ID equal to the default is stored blank, so it follows the build's default.
        if (_development)
            s.GraphClientId = GraphClientId.Trim() == _factory.Graph.DefaultClientId ? string.Empty : GraphClientId.Trim();
        s.GraphAccountId = _graphAccountId;
        s.Pop3LeaveOnServer = Pop3LeaveOnServer;
        s.Signature = Signature.TrimEnd();
        s.Auth = UsesOAuth ? AuthMethod.OAuth2 : AuthMethod.Password;
        s.OAuthProvider = UsesOAuth ? Provider!.Id : string.Empty;
        // A client ID belongs to the provider it was minted for, so changing provider, or
        // signing in without one, clears it.
        if (!UsesOAuth || _original?.OAuthProvider is { } previous && previous != s.OAuthProvider)
            s.OAuthClientId = string.Empty;
        // In a development copy the OAuth credentials are typed where the provider is chosen, and
        // they belong to the account that was saved. Blank means this build's default.
        if (UsesOAuth && _development)
        {
            var id = OAuthClientId.Trim();
            var builtIn = BuiltIn(Provider);
            // If the ID and secret match the built-in client, they are stored blank, so the
            // account follows whatever this build ships.
            s.OAuthClientId = id == builtIn?.ClientId && OAuthClientSecret == (builtIn?.ClientSecret ?? string.Empty)
                ? string.Empty : id;
        }
        // One link, so one password: whatever was signed in with is the outgoing credential too.
        if (UsesOAuth) s.OutgoingUsesIncomingCredentials = true;
        return s;
    }

    string? Validate(AccountSettings s)
    {
        // This is a minimal check: "a@b" passes, while "@b" and "a@" don't.
        if (!s.EmailAddress.Contains('@') || s.EmailAddress.StartsWith('@') || s.EmailAddress.EndsWith('@'))
            return "Enter your email address.";
        if (UsesServers)
        {
            if (s.Incoming.Host.Length is 0) return "Enter the incoming mail server, or choose Find Settings.";
            if (s.Outgoing.Host.Length is 0) return "Enter the outgoing (SMTP) server.";
        }
        if (Kind is AccountKind.ExchangeServer && s.EwsUrl.Length > 0 && !Uri.TryCreate(s.EwsUrl, UriKind.Absolute, out _))
            return "Enter the Exchange server's EWS address.";
        // The password field is blank when editing an account whose password hasn't been
        // typed this time - the stored one stays in force.
        var needsPassword = _original is null || _original.Auth is not AuthMethod.Password;
        if (UsesPassword && Password.Length is 0 && needsPassword)
            return "Enter your password.";
        // OAuth needs the sign-in service plus either the account's own client ID or a built-in
        // one.
        if (UsesOAuth && (_factory.OAuth is null
            || s.OAuthClientId.Length == 0 && BuiltIn(Provider) is null))
            return !_development ? "Sign in with " + Provider!.Name + " isn't available in this copy of Mail."
                : "Enter the " + Provider!.Name + " client ID (see README).";
        if (UsesOAuth && s.OAuthClientId.Length > 0 && Provider == MailOAuthProvider.Google && OAuthClientSecret.Length == 0)
            return "Enter the Google client secret.";
        if (Kind is AccountKind.ExchangeOnline && _factory.Graph.ClientIdFor(s).Length == 0)
            return !_development ? "Microsoft 365 sign-in isn't available in this copy of Mail."
                : "Enter the Microsoft application ID (see README).";
        return null;
    }

    MemorySecretStore Secrets(AccountSettings s)
    {
        var memory = new MemorySecretStore();
        // Nothing is written to the real store here. The test connection runs against this
        // in-memory copy, and only Commit persists it. A blank field means the stored secret is
        // kept.
        memory.Set(SecretKeys.Incoming(s.Id), Password.Length > 0 ? Password : _factory.Secrets.Get(SecretKeys.Incoming(s.Id)));
        // Stored against the outgoing server when it isn't signing in with the same
        // credentials; the factory falls back to the incoming one when it is.
        memory.Set(SecretKeys.Outgoing(s.Id), OutgoingPassword.Length > 0 ? OutgoingPassword : _factory.Secrets.Get(SecretKeys.Outgoing(s.Id)));
        // Moving between sign-in methods drops the other kind of credential rather than
        // leaving it behind to be used again.
        memory.Set(SecretKeys.OAuthRefreshToken(s.Id), _oauthSignIn?.RefreshToken ??
            (IsOAuthSignedIn ? _factory.Secrets.Get(SecretKeys.OAuthRefreshToken(s.Id)) : null));
        // A client secret is kept only for an account with its own client ID. With a built-in
        // client it is dropped.
        memory.Set(SecretKeys.OAuthClientSecret(s.Id), s.OAuthClientId.Length == 0 ? null :
            OAuthClientSecret.Length > 0 ? OAuthClientSecret :
                _factory.Secrets.Get(SecretKeys.OAuthClientSecret(s.Id)));
        return memory;
    }

    /// <summary>
    /// Save the account: first prove it can sign in (where it can ask for a password), then keep it.
    /// Where it can't be reached - outside the network, say - offer to keep the settings anyway.
    /// </summary>
    [RelayCommand(CanExecute = nameof(NotWorking))]
    async Task Save()
    {
        Error = null;
        CanSaveAnyway = false;
        var s = Build();
        if (Validate(s) is { } problem)
        {
            Error = problem;
            // This relies on the wording of the Validate messages. Only server problems contain
            // "server" while UsesServers is true.
            if (UsesServers && problem.Contains("server", StringComparison.Ordinal)) ShowServerSettings = true;
            return;
        }
        // Each save gets its own cancellation source, so StopWaiting only cancels the save that is
        // running now.
        _cts = new CancellationTokenSource();
        IsWorking = true;
        try
        {
            if (Kind == AccountKind.ExchangeOnline && (SignedInAs.Length is 0 || _graphAccountId.Length is 0))
            {
                Progress = "Waiting for you to sign in with Microsoft in your browser…";
                var (id, who) = await _factory.Graph.SignInAsync(_factory.Graph.ClientIdFor(s), s.EmailAddress, _cts.Token);
                _graphAccountId = id;
                s.GraphAccountId = id;
                SignedInAs = who;
                if (!who.Equals(s.EmailAddress, StringComparison.OrdinalIgnoreCase) && s.EmailAddress.Length is 0)
                    s.EmailAddress = who;
            }
            var secrets = Secrets(s);
            if (UsesOAuth)
            {
                // The browser opens only when there is no sign-in or no refresh token in the
                // in-memory store.
                if (OAuthSignedInAs.Length == 0 ||
                    secrets.Get(SecretKeys.OAuthRefreshToken(s.Id)) is null)
                {
                    var provider = Provider!;
                    var client = OAuthAccounts.ClientFor(_factory.OAuth!, s, secrets)
                        ?? throw new AppException("No " + provider.Name + " OAuth client is set up.");
                    Progress = "Waiting for you to sign in with " + provider.Name + " in your browser…";
                    _oauthSignIn = await _factory.OAuth!.SignInAsync(provider, client, s.EmailAddress, _cts.Token);
                    // The token goes into the in-memory store so that the test below and Commit
                    // both see it.
                    secrets.Set(SecretKeys.OAuthRefreshToken(s.Id), _oauthSignIn.RefreshToken);
                    _factory.OAuth.Remember(s.Id, _oauthSignIn);
                    OAuthSignedInAs = _oauthSignIn.Email ?? s.EmailAddress;
                }
                // Google and Microsoft both put the address signed in with in the token, which
                // is the login the servers expect for IMAP when it isn't the email the account
                // was entered with.
                if (_oauthSignIn?.Email is { Length: > 0 } email)
                {
                    // If the token's address matches the entered one, ignoring case, the user name
                    // is left blank. Otherwise the token's address becomes the IMAP login.
                    s.Incoming.UserName = email.Equals(s.EmailAddress, StringComparison.OrdinalIgnoreCase) ? string.Empty : email;
                    IncomingUserName = s.Incoming.UserName;
                }
            }
            var autodiscovered = false;
            if (Kind == AccountKind.ExchangeServer && s.EwsUrl.Length == 0)
            {
                Progress = "Looking up your Exchange server…";
                var password = secrets.Get(SecretKeys.Incoming(s.Id)) ?? string.Empty;
                var token = _cts.Token;
                // This runs on the thread pool. The token is copied first so the lambda doesn't
                // read _cts later.
                var discovered = await Task.Run(() => ExchangeAutodiscover.FindAsync(
                    s.EmailAddress, s.IncomingUserName, password, token));
                // If Autodiscover finds nothing, a guessed URL is used but not put in the field,
                // so the filter below can still tell it was a guess.
                s.EwsUrl = discovered?.AbsoluteUri ?? AutoConfig.GuessEwsUrl(s.EmailAddress);
                autodiscovered = discovered is not null;
                if (autodiscovered) EwsUrl = s.EwsUrl;
            }
            Progress = "Signing in…";
            await using (var account = _factory.Create(s, secrets))
            {
                try
                {
                    await account.TestAsync(_cts.Token);
                }
                catch (Exception error) when (
                    Kind == AccountKind.ExchangeServer && !autodiscovered && EwsUrl.Trim().Length == 0 &&
                    error is not OperationCanceledException and not AuthenticationException)
                {
                    // Neither the Autodiscover service nor the guess answered: say which address was
                    // tried, and how to find the real one, rather than surfacing the raw failure.
                    throw new AppException("Mail couldn't find your Exchange server automatically, and " +
                        new Uri(s.EwsUrl).Host + " didn't answer as one. Enter its EWS address (ask your IT " +
                        "department, or look in Outlook's account settings).", error);
                }
            }
            // Commit runs only after the test has passed and the test account has been disposed.
            Commit(s, secrets);
        }
        catch (OperationCanceledException)
        {
            // Cancelled plainly - leave the form as it was.
        }
        catch (Exception error)
        {
            Error = MailErrors.Describe(error);
            // Saving anyway is offered only once credentials exist: an account ID for Exchange
            // Online, or a completed sign-in for OAuth.
            CanSaveAnyway = Kind is AccountKind.ExchangeOnline
                ? _graphAccountId.Length > 0 : !UsesOAuth || IsOAuthSignedIn;
        }
        finally
        {
            IsWorking = false;
            Progress = string.Empty;
        }
    }

    /// <summary>Stop waiting: on a dialogue behind the sign-in page, or on the server.</summary>
    public void StopWaiting() => _cts?.Cancel();

    /// <summary>Keep the settings without proving they work - for when the server can't be reached yet.</summary>
    [RelayCommand(CanExecute = nameof(NotWorking))]
    void SaveAnyway()
    {
        var s = Build();
        // This guesses without a lookup, and the settings are saved without a test.
        if (Kind is AccountKind.ExchangeServer && s.EwsUrl.Length == 0) s.EwsUrl = AutoConfig.GuessEwsUrl(s.EmailAddress);
        if (Validate(s) is { } problem)
        {
            Error = problem;
            return;
        }
        Commit(s, Secrets(s));
    }

    void Commit(AccountSettings s, MemorySecretStore secrets)
    {
        // This follows the settings being saved, not the form's current state.
        var oauth = s.Auth is AuthMethod.OAuth2 && s.Kind is AccountKind.Imap or AccountKind.Pop3;
        // Saved before the result is reported so that reconnecting the account picks the new secrets up.
        _factory.Secrets.Set(SecretKeys.Incoming(s.Id), oauth ? null : secrets.Get(SecretKeys.Incoming(s.Id)));
        _factory.Secrets.Set(SecretKeys.Outgoing(s.Id), oauth || s.OutgoingUsesIncomingCredentials ? null : secrets.Get(SecretKeys.Outgoing(s.Id)));
        _factory.Secrets.Set(SecretKeys.OAuthRefreshToken(s.Id), oauth ? secrets.Get(SecretKeys.OAuthRefreshToken(s.Id)) : null);
        _factory.Secrets.Set(SecretKeys.OAuthClientSecret(s.Id), oauth && s.OAuthClientId.Length > 0 ? secrets.Get(SecretKeys.OAuthClientSecret(s.Id)) : null);
        // Remembered sign-ins for the account are dropped once it no longer uses OAuth.
        if (!oauth) _factory.OAuth?.Forget(s.Id);
        if (s.Description.Length is 0) s.Description = AutoConfig.Domain(s.EmailAddress);
        Result = s;
        Close?.Invoke(true);
    }

    [RelayCommand]
    void Cancel()
    {
        // A browser sign-in still waiting is cancelled before the form closes.
        StopWaiting();
        Close?.Invoke(false);
    }
}
