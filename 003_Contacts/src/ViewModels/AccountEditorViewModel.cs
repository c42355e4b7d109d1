using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Contacts.Core;
using Contacts.Core.Accounts;
using IxvaRen;
using IxvaRen.Exchange;
using IxvaRen.SignIn;

namespace Contacts.ViewModels;

/// <summary>
/// What the account screen is asking for: a CardDAV provider, Exchange, or one
/// of the providers that use OAuth.
/// </summary>
public enum AccountChoice
{
    ICloud,
    Google,
    Microsoft,
    Exchange,
    Fastmail,
    Yahoo,
    Other
}

/// <summary>
/// Adding or editing one contacts account.
/// </summary>
/// <remarks>
/// Signing in to Google or Microsoft opens a browser, and the account page
/// waits until someone finishes there or the wait runs out.
///
/// The account page stays usable meanwhile, and the wait can be called off with
/// <see cref="StopWaiting"/>.
/// </remarks>
public sealed partial class AccountEditorViewModel : ObservableObject
{
    readonly ContactAccountFactory _factory;
    readonly bool _development;
    CancellationTokenSource? _cts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCardDav), nameof(Title), nameof(Help))]
    private AccountKind _kind;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Provider), nameof(Help),
        nameof(IsOtherProvider), nameof(HasPasswordLink), nameof(IsCardDav), nameof(IsGoogle), nameof(IsMicrosoft), nameof(IsExchange),
        nameof(IsOAuth), nameof(UsesPassword), nameof(ShowsServer), nameof(ServerPlaceholder),
        nameof(SaveLabel), nameof(Unavailable), nameof(IsUnavailable), nameof(ShowsSignedIn),
        nameof(ShowsClient), nameof(ShowsClientSecret), nameof(ClientIdLabel), nameof(ClientHelp))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private AccountChoice _choice;

    [ObservableProperty] private string _userName = string.Empty;
    [ObservableProperty] private string _serverUrl = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    /// <summary>Shown at the client-ID and client-secret boxes. Development only.</summary>
    [ObservableProperty] private string _clientId = string.Empty;
    [ObservableProperty] private string _clientSecret = string.Empty;
    [ObservableProperty] private string _password = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SignInAgainCommand))] private bool _isWorking;
    [ObservableProperty] private string _progress = string.Empty;

    /// <summary>
    /// The problem wasn't the password (the server didn't answer, say), so the
    /// account may be kept anyway.
    /// </summary>
    [ObservableProperty] private bool _canSaveAnyway;

    public AccountEditorViewModel(ContactAccountFactory factory, AccountSettings? existing, bool? development = null)
    {
        _factory = factory;
        _development = development ?? IxvaRen.AppMode.IsDevelopment;
        IsNew = existing == null;
        // Edits go into a copy, so the caller's settings stay untouched until ApplyTo runs after a
        // successful sign-in or check.
        Settings = existing == null ? new AccountSettings { Kind = AccountKind.CardDav } : Copy(existing);
        _kind = Settings.Kind;
        _choice = Settings.Kind switch
        {
            AccountKind.OAuthGoogle => AccountChoice.Google,
            AccountKind.OAuthMicrosoft => AccountChoice.Microsoft,
            AccountKind.Exchange => AccountChoice.Exchange,
            _ => CardDavProvider.ById(Settings.Provider ?? (IsNew ? CardDavProvider.ICloud.Id : null)) switch
            {
                { Id: "icloud" } => AccountChoice.ICloud,
                { Id: "fastmail" } => AccountChoice.Fastmail,
                { Id: "yahoo" } => AccountChoice.Yahoo,
                _ => AccountChoice.Other
            }
        };
        _userName = Settings.UserName;
        // The server box is filled only for Exchange and "Other"; a fixed provider's address stays
        // out of it so it isn't taken for one the user typed.
        _serverUrl = Settings.Kind == AccountKind.Exchange || Settings.Provider == CardDavProvider.Other.Id ? Settings.ServerUrl : string.Empty;
        _name = Settings.Name;
        LoadClient();
    }

    /// <summary>
    /// True when the account doesn't exist yet.
    /// </summary>
    public bool IsNew { get; }

    /// <summary>
    /// The account being edited. Nothing is written to it until the page is saved.
    /// </summary>
    public AccountSettings Settings { get; }

    /// <summary>
    /// The password already stored for this account, used when the box is left
    /// empty.
    ///
    /// Passed in rather than read here, so this class has no knowledge of how or
    /// where passwords are stored.
    /// </summary>
    public string? SavedPassword { get; init; }

    /// <summary>Closes the screen: true when the account was added or saved.</summary>
    public Action<bool>? Close { get; set; }

    public string Title => IsNew ? "Add Account" : Settings.DisplayName ?? string.Empty;

    /// <summary>What each provider signs in with.</summary>
    static AccountKind KindOf(AccountChoice choice) => choice switch
    {
        AccountChoice.Google => AccountKind.OAuthGoogle,
        AccountChoice.Microsoft => AccountKind.OAuthMicrosoft,
        AccountChoice.Exchange => AccountKind.Exchange,
        _ => AccountKind.CardDav
    };

    /// <summary>Every CardDAV provider, so the page doesn't have to check <see cref="Kind"/> too.</summary>
    public bool IsCardDav => KindOf(Choice) == AccountKind.CardDav;
    public bool IsGoogle => Choice == AccountChoice.Google;
    public bool IsMicrosoft => Choice == AccountChoice.Microsoft;
    public bool IsExchange => Choice == AccountChoice.Exchange;
    public bool IsOAuth => IsGoogle || IsMicrosoft;
    public bool UsesPassword => IsCardDav || IsExchange;

    /// <summary>
    /// Only Exchange and "Other" use the server box: every other CardDAV provider
    /// has the address fixed (<see cref="CardDavProvider.ServerUrl"/>).
    /// </summary>
    public bool ShowsServer => IsExchange || (IsCardDav && IsOtherProvider);

    /// <summary>
    /// "Signed in", rather than a sign-in box that can't be edited and does
    /// nothing with what's already there.
    /// </summary>
    public bool ShowsSignedIn => IsOAuth && !IsNew;

    public string ServerPlaceholder => IsExchange ? "Found automatically from your email address" : "carddav.example.com";

    /// <summary>The provider the CardDAV choices stand for. <see cref="IsOtherProvider"/> means "use <see cref="ServerUrl"/>".</summary>
    public CardDavProvider Provider => Choice switch
    {
        AccountChoice.ICloud => CardDavProvider.ICloud,
        AccountChoice.Fastmail => CardDavProvider.Fastmail,
        AccountChoice.Yahoo => CardDavProvider.Yahoo,
        _ => CardDavProvider.Other
    };

    // One RadioButton per provider, all bound to the same Choice. Writing a
    // property sets Choice once, rather than once per button that's unchecked.

    public bool IsICloud
    {
        get => Choice == AccountChoice.ICloud;
        set { if (value) Choice = AccountChoice.ICloud; }
    }
    public bool IsGoogleChoice
    {
        get => Choice == AccountChoice.Google;
        set { if (value) Choice = AccountChoice.Google; }
    }
    public bool IsMicrosoftChoice
    {
        get => Choice == AccountChoice.Microsoft;
        set { if (value) Choice = AccountChoice.Microsoft; }
    }
    public bool IsExchangeChoice
    {
        get => Choice == AccountChoice.Exchange;
        set { if (value) Choice = AccountChoice.Exchange; }
    }
    public bool IsFastmail
    {
        get => Choice == AccountChoice.Fastmail;
        set { if (value) Choice = AccountChoice.Fastmail; }
    }
    public bool IsYahoo
    {
        get => Choice == AccountChoice.Yahoo;
        set { if (value) Choice = AccountChoice.Yahoo; }
    }
    public bool IsOther
    {
        get => Choice == AccountChoice.Other;
        set { if (value) Choice = AccountChoice.Other; }
    }

    /// <summary>"Other server" has no fixed address.</summary>
    public bool IsOtherProvider => Choice == AccountChoice.Other;

    /// <summary>The provider has a page for making an app-specific password.</summary>
    public bool HasPasswordLink => IsCardDav && Provider.PasswordHelpUrl != null;

    public string Help => Choice switch
    {
        AccountChoice.Google => IsNew
            ? "Google's sign-in page opens in your browser, so Contacts never sees your password."
            : "Google's sign-in page opens in your browser. Sign in again if Contacts says your sign-in has expired.",
        AccountChoice.Microsoft => IsNew
            ? "For Outlook.com, Hotmail and Microsoft 365 (Exchange Online). Microsoft's sign-in page opens in your browser, so Contacts never sees your password."
            : "Microsoft's sign-in page opens in your browser. Sign in again if Contacts says your sign-in has expired.",
        AccountChoice.Exchange =>
            "An Exchange Server your organization runs (Exchange Web Services). Use your email address (or DOMAIN\\user) and your network password; with an email address the server is found automatically. For Exchange Online, choose Microsoft 365 instead.",
        _ => Provider.Help
    };

    public bool IsDevelopment => _development;

    // The Google and Microsoft client boxes are for development builds only. A
    // development build offers the client it was built with by default, and
    // keeps a different one with the account.

    bool HasOwnClient => Settings.Kind == Kind && !string.IsNullOrEmpty(Settings.ClientId);

    bool IsGoogleAvailable => _factory.OAuth != null && (_development || _factory.CanUseGoogle || HasOwnClient);
    bool IsMicrosoftAvailable => _factory.Microsoft != null && (_development || _factory.CanUseMicrosoft || HasOwnClient);

    /// <summary>
    /// The client box is shown for development builds only.
    /// </summary>
    public bool ShowsClient => IsOAuth && _development;

    /// <summary>Only Google's client has a secret; Microsoft's has none.</summary>
    public bool ShowsClientSecret => IsGoogle && _development;

    public string ClientIdLabel => IsMicrosoft ? "Application ID" : "Client ID";

    public string ClientHelp => IsMicrosoft
        ? "Filled in from CONTACTS_MICROSOFT_CLIENT_ID. A different value is kept with this account. Release builds don't show this."
        : "Filled in from the configured values (build settings, or CONTACTS_GOOGLE_CLIENT_ID and CONTACTS_GOOGLE_CLIENT_SECRET). A different value is kept with this account. Release builds don't show this.";

    void LoadClient()
    {
        if (IsGoogle)
        {
            var built = _factory.OAuth?.BuiltInClient(SignInProviders.Google);
            // The account's own client ID wins over the build's, but only while the chosen kind
            // still matches the saved one (see HasOwnClient).
            ClientId = HasOwnClient ? Settings.ClientId! : built?.ClientId ?? string.Empty;
            // An account with its own client reads its secret from the secret store by account ID;
            // otherwise the build's secret is shown, and an empty string stands for none.
            ClientSecret = (HasOwnClient
                ? _factory.Secrets.Get(SecretKeys.ClientSecret(Settings.Id))
                : built?.ClientSecret) ?? string.Empty;
        }
        else
        {
            ClientId = HasOwnClient ? Settings.ClientId! : (IsMicrosoft ? _factory.Microsoft?.ClientId : null) ?? string.Empty;
            ClientSecret = string.Empty;
        }
    }

    /// <summary>The client box's value, or <c>null</c> when sign-in should use the build's client.</summary>
    string? EnteredClientId()
    {
        var entered = ClientId.Trim();
        if (IsGoogle)
        {
            var built = _factory.OAuth?.BuiltInClient(SignInProviders.Google);
            // The build's client counts as "not entered" only when both the ID and the secret
            // match it, so the built-in ID with a different secret is still kept with the account.
            return entered.Length == 0 || (entered == built?.ClientId && ClientSecret == (built.ClientSecret ?? string.Empty))
                ? null : entered;
        }
        return entered.Length == 0 || entered == _factory.Microsoft?.ClientId ? null : entered;
    }

    /// <summary>
    /// The client secret to save with this account, or <c>null</c> when it's the
    /// build's own (and so would only be stored to be left unused).
    /// </summary>
    public string? ClientSecretToSave =>
        _development && Settings.Kind == AccountKind.OAuthGoogle && Settings.ClientId is { Length: > 0 }
            ? ClientSecret
            : null;


    public string? Unavailable
    {
        get
        {
            if (IsGoogle && !IsGoogleAvailable)
            {
                // Release builds don't show the client box, so say what's missing.
                return "This copy of Contacts was built without a Google client ID, so it can't sign in to Google yet. The README explains how to add one.";
            }
            if (IsMicrosoft && !IsMicrosoftAvailable)
            {
                return "This copy of Contacts was built without a Microsoft application ID, so it can't sign in to Microsoft yet. The README explains how to add one.";
            }
            return null;
        }
    }

    public bool IsUnavailable => Unavailable != null;

    /// <summary>
    /// The refresh token from signing in, for the caller to keep with the account.
    ///
    /// Set by <see cref="SaveCore"/> once a Google account has signed in (or
    /// signed in again), and never cleared.
    /// </summary>
    public string? RefreshToken { get; private set; }

    public string PasswordPlaceholder => IsNew ? "Required" : "Unchanged";

    public bool HasError => !string.IsNullOrEmpty(Error);

    public string SaveLabel => !IsNew
        ? "Save"
        : IsGoogle ? "Sign In with Google"
        : IsMicrosoft ? "Sign In with Microsoft"
        : "Sign In";

    bool CanSave => !IsWorking && !IsUnavailable;

    bool CanSignInAgain => !IsWorking && !IsUnavailable;

    partial void OnChoiceChanged(AccountChoice value)
    {
        // The radio-button properties are computed from Choice, so each one is raised by hand to
        // keep every button's checked state in step.
        foreach (var name in new[] { nameof(IsICloud), nameof(IsGoogleChoice), nameof(IsMicrosoftChoice), nameof(IsExchangeChoice), nameof(IsFastmail), nameof(IsYahoo), nameof(IsOther) })
            OnPropertyChanged(name);
        Kind = KindOf(value);
        // Reloads the client boxes for the new provider, which replaces anything typed in them.
        LoadClient();
        // An error or keep-anyway offer from the previous provider no longer applies.
        Error = null;
        CanSaveAnyway = false;
    }

    /// <summary>Asks for a CardDAV account's server, user name and password. Doesn't touch the network.</summary>
    bool Validate()
    {
        try
        {
            // Checks run in order and stop at the first problem; OAuth accounts skip the user name
            // and password checks because the browser supplies them.
            if (IsUnavailable) Error = Unavailable;
            else if (IsOAuth && _development && ClientId.Trim().Length == 0)
                Error = IsGoogle ? "Enter the Google client ID (see README)." : "Enter the Microsoft application ID (see README).";
            else if (IsGoogle && _development && EnteredClientId() != null && ClientSecret.Length == 0)
                Error = "Enter the Google client secret.";
            else if (IsOAuth) Error = null;
            else if (string.IsNullOrWhiteSpace(UserName)) Error = "Enter your user name or email address.";
            else if (string.IsNullOrEmpty(EffectivePassword)) Error = "Enter your password.";
            else if (IsExchange && string.IsNullOrWhiteSpace(ServerUrl) && ExchangeAutodiscover.Domain(UserName) == null)
                Error = "Enter the Exchange server's address: it can only be found automatically from an email address.";
            else if (IsExchange && !string.IsNullOrWhiteSpace(ServerUrl)) { EwsContactAccount.NormalizeUrl(ServerUrl); Error = null; }
            else if (ShowsServer && !IsExchange && string.IsNullOrWhiteSpace(ServerUrl)) Error = "Enter the server's address.";
            else if (IsOtherProvider) { CardDavAccount.NormalizeServer(ServerUrl); Error = null; }
            else Error = null;
        }
        catch (AppException exception)
        {
            Error = exception.Message;
        }
        return Error == null;
    }

    /// <summary>
    /// Signs in again and checks that the server works before the account is
    /// saved.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSignInAgain))]
    private Task SignInAgain() => SaveCore(true);

    /// <summary>Saves the account, signing in first when it's new.</summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task Save() => SaveCore(IsNew);

    /// <param name="signIn">
    /// Whether to open the browser. A new account always does; editing one
    /// doesn't, unless asked to.
    /// </param>
    async Task SaveCore(bool signIn)
    {
        Error = null;
        CanSaveAnyway = false;
        if (!Validate())
            return;

        // The candidate is built before deciding whether to sign in, because whether the client
        // changed is read from it.
        var candidate = BuildSettings();

        // Changing which client an existing account signs in with, or turning it into a Google or
        // Microsoft account, has to sign in again with it, or the account's refresh token (issued
        // for the old client, or none at all) can't be refreshed with the new one.
        if (candidate.Kind is AccountKind.OAuthGoogle or AccountKind.OAuthMicrosoft
            && (candidate.ClientId != Settings.ClientId || candidate.Kind != Settings.Kind))
            signIn = true;

        // An OAuth account edited without signing in has nothing to check over the network, so it
        // is kept as it stands and the screen closes at once.
        if (candidate.Kind is AccountKind.OAuthGoogle or AccountKind.OAuthMicrosoft && !signIn)
        {
            ApplyTo(Settings, candidate);
            Close?.Invoke(true);
            return;
        }

        IsWorking = true;
        // The browser wait gets six minutes because a person has to finish signing in; a server
        // check gets sixty seconds. Either running out lands in the OperationCanceledException
        // handler below.
        _cts?.Dispose();
        _cts = new CancellationTokenSource(candidate.Kind is AccountKind.OAuthGoogle or AccountKind.OAuthMicrosoft
            ? TimeSpan.FromMinutes(6) : TimeSpan.FromSeconds(60));
        try
        {
            if (candidate.Kind == AccountKind.OAuthGoogle)
            {
                var oauth = _factory.OAuth!;
                Progress = "Waiting for you to sign in with Google in your browser…";
                var configured = candidate.ClientId;
                var client = configured is { Length: > 0 } ? new OAuthClient(configured, ClientSecret) : oauth.BuiltInClient(SignInProviders.Google);
                // The current user name, when there is one, is passed as a hint for which account
                // to sign in with.
                var signInResult = await oauth.SignInAsync(SignInProviders.Google, client, string.IsNullOrWhiteSpace(candidate.UserName) ? null : candidate.UserName, _cts.Token);

                // OAuth says which account signed in, and that's the user name
                // from now on.
                var email = signInResult.Email ?? throw new AppException("Google didn't say which account signed in. Try again.");
                candidate.UserName = email;
                candidate.ServerUrl = CardDavAccount.GoogleServerUrl(email);
                // The Google server is derived from the email, so any home URL found for a
                // previous account is dropped.
                candidate.HomeUrl = null;
                if (string.IsNullOrWhiteSpace(candidate.Name))
                    candidate.Name = "Google";

                Progress = "Finding your address books…";
                var account = _factory.CreateGoogle(candidate, signInResult, ClientSecret);
                IReadOnlyList<RemoteAddressBook> books = await Task.Run(
                    () => account.VerifyAsync(_cts.Token));
                // Google can sign in without the CardDAV API being enabled for the client, so an
                // empty list is reported rather than saving an account that can't sync.
                if (books.Count == 0)
                {
                    Error = "Signed in, but Google didn't list any address books. Check that the CardDAV API is turned on for this app.";
                    CanSaveAnyway = false;
                    return;
                }
                // The refresh token is exposed only after the address books have been found, so a
                // failed check leaves the caller nothing to store.
                RefreshToken = signInResult.RefreshToken;
            }
            else if (candidate.Kind == AccountKind.OAuthMicrosoft)
            {
                Progress = "Waiting for you to sign in with Microsoft in your browser…";
                var (id, email) = await _factory.Microsoft!.SignInAsync(_factory.Microsoft.ClientIdFor(candidate), string.IsNullOrWhiteSpace(candidate.UserName) ? null : candidate.UserName, _cts.Token);
                candidate.MicrosoftAccountId = id;
                candidate.UserName = email;
                if (string.IsNullOrWhiteSpace(candidate.Name))
                    candidate.Name = email.EndsWith("@outlook.com", StringComparison.OrdinalIgnoreCase) || email.EndsWith("@hotmail.com", StringComparison.OrdinalIgnoreCase) ? "Outlook.com" : "Microsoft 365";

                Progress = "Finding your address books…";
                var account = (GraphContactAccount)_factory.Create(candidate);
                int books = await Task.Run(() => account.VerifyAsync(_cts.Token));
                if (books == 0)
                {
                    Error = "Signed in, but this account has no contact folders.";
                    CanSaveAnyway = false;
                    return;
                }
            }
            else if (candidate.Kind == AccountKind.Exchange)
            {
                // Exchange can work a server out from the email address's domain.
                // One that's been entered isn't looked up.
                bool found = false;
                if (string.IsNullOrWhiteSpace(ServerUrl))
                {
                    Progress = "Looking up your Exchange server…";
                    var password = EffectivePassword;
                    var token = _cts.Token;
                    // The user name is passed as both the address to look up and the login name.
                    var discovered = await Task.Run(() => ExchangeAutodiscover.FindAsync(candidate.UserName, candidate.UserName, password, token));
                    if (discovered != null)
                    {
                        candidate.ServerUrl = discovered.AbsoluteUri;
                        found = true;
                        // Shows the server that was found in the box.
                        ServerUrl = candidate.ServerUrl;
                    }
                }

                var url = EwsContactAccount.NormalizeUrl(candidate.ServerUrl);
                Progress = "Signing in to " + url.Host + "…";
                var account = (EwsContactAccount)_factory.CreateWithPassword(candidate, EffectivePassword);
                try
                {
                    int folders = await Task.Run(() => account.VerifyAsync(_cts.Token));
                    if (folders == 0)
                    {
                        Error = "Signed in, but this mailbox has no contact folders.";
                        return;
                    }
                }
                catch (AppException exception) when (!found && !exception.IsAuthentication
                    && candidate.ServerUrl == EwsContactAccount.NormalizeUrl(EwsContactAccount.GuessUrl(candidate.UserName!)).AbsoluteUri)
                {
                    // Contacts guessed the server from the email address, and that
                    // one didn't answer, rather than the user having typed anything.
                    throw new AppException("Contacts couldn't find your Exchange server automatically, and " + url.Host + " didn't answer as one. Enter the server's address (ask your IT department, or look in Outlook's account settings).", exception);
                }
            }
            else if (candidate.Kind == AccountKind.CardDav)
            {
                Progress = "Signing in to " + CardDavAccount.NormalizeServer(candidate.ServerUrl).Host + "…";
                var account = (CardDavAccount)_factory.CreateWithPassword(candidate, EffectivePassword);
                IReadOnlyList<RemoteAddressBook> books = await Task.Run(
                    () => account.VerifyAsync(_cts.Token));
                if (books.Count == 0)
                {
                    Error = "Signed in, but this account has no address books.";
                    CanSaveAnyway = false;
                    return;
                }
            }

            // Only reached when every check passed; each early return above leaves Settings
            // unchanged.
            ApplyTo(Settings, candidate);
            Close?.Invoke(true);
        }
        catch (AppException exception)
        {
            Error = exception.Message;
            // Keeping the account anyway is offered only for password-based accounts and only when
            // the failure wasn't authentication; a wrong password can't be kept.
            CanSaveAnyway = exception.IsAuthentication == false && UsesPassword;
        }
        catch (OperationCanceledException)
        {
            Error = IsOAuth
                ? "Signing in took too long. Try again."
                : "The server took too long to answer.";
            // A timeout is treated as a connection problem, so password accounts may still be
            // kept; OAuth accounts have no stored password to keep them by.
            CanSaveAnyway = UsesPassword;
        }
        finally
        {
            // Runs on every way out, including the early returns, so the buttons come back and the
            // progress line clears.
            IsWorking = false;
            Progress = string.Empty;
        }
    }

    /// <summary>Keeps an account that couldn't sign in this time, for signing in or checking again when there's a connection.</summary>
    [RelayCommand]
    private void SaveAnyway()
    {
        // Keeping anyway still needs valid input, but skips the network entirely.
        if (!Validate())
            return;
        ApplyTo(Settings, BuildSettings());
        Close?.Invoke(true);
    }

    /// <summary>
    /// Leaves without keeping anything, and stops a sign-in that's still waiting.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // Stops a browser wait or server check before the screen closes, so a late result is never
        // applied.
        _cts?.Cancel();
        Close?.Invoke(false);
    }

    public void StopWaiting() => _cts?.Cancel();

    /// <summary>What was typed, or the password already stored when that's left alone.</summary>
    string EffectivePassword => string.IsNullOrEmpty(Password) ? SavedPassword ?? string.Empty : Password;

    /// <summary>What's on the page, as an account. The stored password is left for the caller.</summary>
    AccountSettings BuildSettings()
    {
        var candidate = Copy(Settings);
        candidate.Kind = Kind;
        // Name can be null through binding even though it starts empty, hence the fallback.
        candidate.Name = (Name ?? string.Empty).Trim();

        if (Kind is not AccountKind.OAuthGoogle and not AccountKind.OAuthMicrosoft)
            candidate.ClientId = null;

        if (Kind is AccountKind.OAuthGoogle or AccountKind.OAuthMicrosoft)
        {
            candidate.Provider = null;
            // Switching providers picks a different account to use, so the user
            // name from the one that was chosen before doesn't apply any more.
            if (Settings.Kind != Kind)
                candidate.UserName = string.Empty;

            // A development build shows the client box and keeps whatever's in it.
            // A release build has no box, so an account keeps the client it was
            // added with (or the build's, if it never had one).
            candidate.ClientId = _development ? EnteredClientId() : (Settings.Kind == Kind ? Settings.ClientId : null);
        }
        else if (Kind == AccountKind.Exchange)
        {
            candidate.Provider = null;
            candidate.UserName = UserName.Trim();
            // An empty server box is filled with the address guessed from the user name, and that
            // is what the Exchange catch in SaveCore compares against.
            candidate.ServerUrl = EwsContactAccount.NormalizeUrl(
                string.IsNullOrWhiteSpace(ServerUrl) ? EwsContactAccount.GuessUrl(candidate.UserName) : ServerUrl).AbsoluteUri;
            if (string.IsNullOrWhiteSpace(candidate.Name))
                candidate.Name = "Exchange";
        }
        else if (Kind == AccountKind.CardDav)
        {
            candidate.Provider = Provider.Id;
            candidate.UserName = UserName.Trim();
            var url = IsOtherProvider ? ServerUrl.Trim() : Provider.ServerUrl;
            // The home URL is where a previous sync found the user's address books:
            // about the server and user name, not about the password.
            if (url != Settings.ServerUrl || candidate.UserName != Settings.UserName)
                candidate.HomeUrl = null;
            candidate.ServerUrl = url;
            if (string.IsNullOrWhiteSpace(candidate.Name) && !IsOtherProvider)
                candidate.Name = Provider.Name;
        }

        return candidate;
    }

    /// <summary>Copies the result of signing in back into the caller's account.</summary>
    public void ApplyTo(AccountSettings target) => ApplyTo(target, Settings);

    /// <summary>
    /// Copies every field but Id, so the caller's account keeps its identity and stored secrets
    /// stay keyed by it.
    /// </summary>
    static void ApplyTo(AccountSettings target, AccountSettings source)
    {
        target.Kind = source.Kind;
        target.Name = source.Name;
        target.UserName = source.UserName;
        target.ServerUrl = source.ServerUrl;
        target.HomeUrl = source.HomeUrl;
        target.Provider = source.Provider;
        target.MicrosoftAccountId = source.MicrosoftAccountId;
        target.ClientId = source.ClientId;
    }

    static AccountSettings Copy(AccountSettings s) => new()
    {
        Id = s.Id,
        Kind = s.Kind,
        Name = s.Name,
        UserName = s.UserName,
        ServerUrl = s.ServerUrl,
        HomeUrl = s.HomeUrl,
        Provider = s.Provider,
        MicrosoftAccountId = s.MicrosoftAccountId,
        ClientId = s.ClientId
    };

    [RelayCommand]
    private void OpenPasswordHelp()
    {
        if (Provider.PasswordHelpUrl is { } url) OpenUrlRequested?.Invoke(new Uri(url));
    }

    public event Action<Uri>? OpenUrlRequested;
}
