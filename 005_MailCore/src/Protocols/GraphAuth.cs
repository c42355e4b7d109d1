using IxvaRen;
using IxvaRen.SignIn;
using Microsoft.Identity.Client;

namespace Mail.Core.Protocols;

/// <summary>
/// The one Microsoft sign-in shared by every Graph mailbox on the PC.
/// An account with its own client ID signs in and caches separately.
/// </summary>
public sealed class GraphAuth
{
	/// <summary>Graph scopes: read/write mail, send mail, and the signed-in user's profile.</summary>
	public static readonly string[] Scopes =
	[
		"https://graph.microsoft.com/Mail.ReadWrite",
		"https://graph.microsoft.com/Mail.Send",
		"https://graph.microsoft.com/User.Read",
	];

	private readonly MicrosoftSignIn _signIn;

	/// <summary>
	/// <paramref name="defaultClientId"/> is the client ID every mailbox uses unless it has its own.
	/// </summary>
	public GraphAuth(string cacheDirectory, string defaultClientId) =>
		_signIn = new MicrosoftSignIn(cacheDirectory, defaultClientId, Scopes, MailApp.Identity);

	public string DefaultClientId => _signIn.ClientId;

	/// <summary>The client ID a given Graph mailbox should use (its own override, else the app default).</summary>
	public string ClientIdFor(AccountSettings account) => _signIn.ClientIdFor(account.GraphClientId);

	/// <summary>Interactive sign-in against the given client ID.</summary>
	public Task<(string, string)> SignInAsync(string clientId, string? loginHint, CancellationToken ct) =>
		_signIn.SignInAsync(clientId, loginHint, ct);

	/// <summary>Silent token for a Graph account, re-running interactive sign-in against its client ID when silent sign-in fails.</summary>
	public async Task<string> GetTokenAsync(AccountSettings account, CancellationToken ct)
	{
		try
		{
			// The account is built on each call, so any GraphAccountId change takes effect at
			// once.
			return await _signIn.GetTokenAsync(Of(account), ct);
		}
		catch (MsalUiRequiredException)
		{
			// Only the sign-in-again failure starts interactive sign-in; the mailbox address is
			// passed as the login hint.
			var (homeAccountId, _) = await SignInAsync(ClientIdFor(account), account.EmailAddress, ct);
			// Saves the signed-in account ID on the settings so the retry and later silent calls
			// use the account just signed in.
			account.GraphAccountId = homeAccountId;
			// A second authentication failure here is not caught and reaches the caller.
			return await _signIn.GetTokenAsync(Of(account), ct);
		}
	}

	/// <summary>Removes the Graph mailbox's cached account so the next use signs in fresh.</summary>
	public Task SignOutAsync(AccountSettings account) =>
		_signIn.SignOutAsync(Of(account));

	/// <summary>
	/// Accounts with their own client ID get a different identity and so cache separately from the
	/// shared sign-in.
	/// </summary>
	private MicrosoftAccount Of(AccountSettings account) =>
		new(ClientIdFor(account), account.GraphAccountId, account.EmailAddress);
}
