/*
 * Connects the mail-account operations to the Microsoft Graph REST API: it walks the folder tree,
 * pages and searches messages, downloads raw MIME, changes read, flag and location one message at
 * a time, and sends or saves drafts. Folder roles are found first by asking for the well-known
 * folder names, then matched by id while the tree is walked. Every request goes through SendAsync,
 * which gets a fresh bearer token on each attempt, retries throttling responses, and turns any
 * other failure into an AppException. Batch changes go through ForEachAsync, which runs at most
 * four requests at once.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxvaRen;
using MimeKit;

namespace Mail.Core.Protocols;

/// <summary>Microsoft 365 mail via the Graph REST API.</summary>
internal sealed class GraphAccount : IMailAccount, IAsyncDisposable
{
	/// <summary>
	/// Each well-known name is looked up once per folder listing. A name the mailbox lacks makes
	/// that lookup fail, and the failure is swallowed, so no folder gets that role.
	/// </summary>
	private static readonly (string WellKnown, FolderRole Role)[] WellKnownFolders =
	[
		("inbox", FolderRole.Inbox), ("drafts", FolderRole.Drafts), ("sentitems", FolderRole.Sent),
		("archive", FolderRole.Archive), ("junkemail", FolderRole.Junk), ("deleteditems", FolderRole.Trash)
	];

	/// <summary>
	/// Relative request paths are appended to this value, so an overriding GraphRoot setting must
	/// end with a slash.
	/// </summary>
	private readonly string Base = (AppMode.Setting(MailApp.Identity, typeof(GraphAccount).Assembly, "GraphRoot") ?? "https://graph.microsoft.com/v1.0/") + "me/";

	public AccountSettings Settings { get; }
	private readonly GraphAuth _auth;
	private readonly HttpClient _http;
	/// <summary>
	/// These are the fields ToSummary reads, so a new summary field must also be added here.
	/// </summary>
	private const string MessageFields = "id,subject,from,toRecipients,receivedDateTime,bodyPreview,isRead,flag,hasAttachments,internetMessageId";

	public GraphAccount(AccountSettings settings, GraphAuth auth, HttpClient http)
	{
		_auth = auth;
		_http = http;
		Settings = settings;
	}

	/// <summary>
	/// A cheap request whose only purpose is to surface auth or network errors as an AppException.
	/// </summary>
	public async Task TestAsync(CancellationToken ct) =>
		await SendJsonAsync(HttpMethod.Get, "mailFolders/inbox?$select=id", null, ct);

	public async Task<IReadOnlyList<MailFolder>> GetFoldersAsync(CancellationToken ct)
	{
		// This dictionary is keyed by folder id. It is written from the concurrent lookups below,
		// so each write takes a lock on it.
		var roles = new Dictionary<string, FolderRole>();
		// The lookups run in parallel. Only AppException is swallowed, so cancellation still
		// propagates.
		await Task.WhenAll(WellKnownFolders.Select(async wk =>
		{
			try
			{
				var node = await SendJsonAsync(HttpMethod.Get, $"mailFolders/{wk.WellKnown}?$select=id", null, ct);
				if (node?["id"]?.GetValue<string>() is { } id) { lock (roles) roles[id] = wk.Role; }
			}
			catch (AppException) { }
		}));

		var folders = new List<MailFolder>();
		// An empty parentPath marks the top level, so top-level paths have no leading slash.
		await AddFoldersAsync("mailFolders", string.Empty, 0, roles, folders, ct);
		return MailCommon.Order(folders);
	}

	private async Task AddFoldersAsync(string path, string parentPath, int depth,
		Dictionary<string, FolderRole> roles, List<MailFolder> into, CancellationToken ct)
	{
		// The first request asks for pages of 250. Later pages come from @odata.nextLink, an
		// absolute URL that SendAsync passes through unchanged.
		var next = path + "?$top=250&$select=id,displayName,childFolderCount,unreadItemCount,totalItemCount";
		while (next != null)
		{
			var page = await SendJsonAsync(HttpMethod.Get, next, null, ct);
			foreach (var node in page?["value"]?.AsArray() ?? [])
			{
				if (node == null) continue;
				var id = node["id"]!.GetValue<string>();
				var name = node["displayName"]?.GetValue<string>() ?? "Folder";
				// For example, parent "Inbox" and name "Clients" give the path "Inbox/Clients".
				var folderPath = parentPath.Length > 0 ? parentPath + "/" + name : name;
				into.Add(new MailFolder
				{
					Id = id,
					Name = name,
					Path = folderPath,
					Depth = depth,
					Role = roles.GetValueOrDefault(id, FolderRole.Other),
					UnreadCount = node["unreadItemCount"]?.GetValue<int>() ?? 0,
					TotalCount = node["totalItemCount"]?.GetValue<int>() ?? 0,
				});
				// Recursion happens inside the page loop, so children are listed right after their
				// parent. Folders deeper than depth 8 are never fetched.
				if ((node["childFolderCount"]?.GetValue<int>() ?? 0) > 0 && depth < 8)
				{
					await AddFoldersAsync($"mailFolders/{Uri.EscapeDataString(id)}/childFolders",
						folderPath, depth + 1, roles, into, ct);
				}
			}
			next = page?["@odata.nextLink"]?.GetValue<string>();
		}
	}

	public async Task<MessagePage> GetMessagesAsync(MailFolder folder, int offset, int count, CancellationToken ct)
	{
		// offset and count map to $skip and $top. $count=true asks the server for the folder
		// total.
		var page = await SendJsonAsync(HttpMethod.Get,
			$"mailFolders/{Uri.EscapeDataString(folder.Id)}/messages?$top={count}&$skip={offset}" +
			$"&$orderby=receivedDateTime desc&$count=true&$select={MessageFields}", null, ct);
		var messages = (page?["value"]?.AsArray() ?? [])
			.OfType<JsonNode>().Select(m => ToSummary(m, folder.Id)).ToList();
		// When the server returns no count, the total falls back to the folder's last known total.
		var total = page?["@odata.count"]?.GetValue<int>() ?? folder.TotalCount;
		return new MessagePage(messages, total);
	}

	public async Task<IReadOnlyList<MessageSummary>> SearchAsync(MailFolder folder, string query, int max, CancellationToken ct)
	{
		// Quotes are removed and the query is wrapped in quotes, so it is sent as one phrase. For
		// example, say "hi" becomes "say hi" before URL escaping.
		var search = Uri.EscapeDataString("\"" + query.Replace("\"", string.Empty) + "\"");
		// The server is asked for at most 250 results, and they are sorted newest first locally.
		var page = await SendJsonAsync(HttpMethod.Get,
			$"mailFolders/{Uri.EscapeDataString(folder.Id)}/messages?$search={search}&$top={Math.Min(max, 250)}" +
			$"&$select={MessageFields}", null, ct);
		return (page?["value"]?.AsArray() ?? [])
			.OfType<JsonNode>().Select(m => ToSummary(m, folder.Id)).OrderByDescending(m => m.Date).ToList();
	}

	private MessageSummary ToSummary(JsonNode m, string folderId)
	{
		var from = m["from"]?["emailAddress"];
		var to = m["toRecipients"]?.AsArray() ?? [];
		// Missing JSON fields fall back to defaults: isRead to true and an unparsable date to the
		// current time. Each recipient shows its name, or its address when the name is empty, and
		// recipients with neither are dropped.
		return new MessageSummary
		{
			AccountId = Settings.Id,
			FolderId = folderId,
			Id = m["id"]!.GetValue<string>(),
			Subject = m["subject"]?.GetValue<string>() ?? string.Empty,
			FromName = from?["name"]?.GetValue<string>() ?? string.Empty,
			FromAddress = from?["address"]?.GetValue<string>() ?? string.Empty,
			To = string.Join(", ", to.Select(r => r?["emailAddress"]?["name"]?.GetValue<string>()
				is { Length: > 0 } n ? n : r?["emailAddress"]?["address"]?.GetValue<string>()).Where(t => t != null)),
			Date = DateTimeOffset.TryParse(m["receivedDateTime"]?.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : DateTimeOffset.Now,
			Preview = Preview.FromText(m["bodyPreview"]?.GetValue<string>() ?? string.Empty, 200),
			IsRead = m["isRead"]?.GetValue<bool>() ?? true,
			IsFlagged = m["flag"]?["flagStatus"]?.GetValue<string>() == "flagged",
			HasAttachments = m["hasAttachments"]?.GetValue<bool>() ?? false,
			MessageId = m["internetMessageId"]?.GetValue<string>() ?? string.Empty,
		};
	}

	public async Task<MimeMessage> GetMessageAsync(MailFolder folder, string id, CancellationToken ct)
	{
		// The $value endpoint returns the message as raw MIME.
		using var response = await SendAsync(HttpMethod.Get, $"messages/{Uri.EscapeDataString(id)}/$value", null, ct);
		await using var stream = await response.Content.ReadAsStreamAsync(ct);
		// The body is copied into memory so MimeKit parses a seekable stream that stays valid
		// after the response is disposed.
		var memory = new MemoryStream(); await stream.CopyToAsync(memory, ct); memory.Position = 0;
		return await MimeMessage.LoadAsync(memory, ct);
	}

	public Task SetReadAsync(MailFolder folder, IReadOnlyList<string> ids, bool read, CancellationToken ct) =>
		ForEachAsync(ids, id => SendJsonAsync(HttpMethod.Patch, $"messages/{Uri.EscapeDataString(id)}",
			new JsonObject { ["isRead"] = read }, ct));

	public Task SetFlaggedAsync(MailFolder folder, IReadOnlyList<string> ids, bool flagged, CancellationToken ct) =>
		ForEachAsync(ids, id => SendJsonAsync(HttpMethod.Patch, $"messages/{Uri.EscapeDataString(id)}",
			new JsonObject { ["flag"] = new JsonObject { ["flagStatus"] = flagged ? "flagged" : "notFlagged" } }, ct));

	public Task MoveAsync(MailFolder folder, IReadOnlyList<string> ids, MailFolder destination, CancellationToken ct) =>
		ForEachAsync(ids, id => SendJsonAsync(HttpMethod.Post, $"messages/{Uri.EscapeDataString(id)}/move",
			new JsonObject { ["destinationId"] = destination.Id }, ct));

	public Task DeleteAsync(MailFolder folder, IReadOnlyList<string> ids, CancellationToken ct) =>
		ForEachAsync(ids, id => SendJsonAsync(HttpMethod.Delete, $"messages/{Uri.EscapeDataString(id)}", null, ct));

	/// <summary>Batch mutations over a small bounded pool (concurrency 4), to keep Graph throttling sane.</summary>
	private static async Task ForEachAsync(IReadOnlyList<string> ids, Func<string, Task> action)
	{
		// All tasks start at once, but only four pass the semaphore at a time. WhenAll waits for
		// every id and then rethrows a failure. An empty list completes at once.
		using var limit = new SemaphoreSlim(4);
		await Task.WhenAll(ids.Select(async id =>
		{
			await limit.WaitAsync();
			try { await action(id); }
			finally { limit.Release(); }
		}));
	}

	/// <summary>
	/// The response holds nothing useful. Errors have already been thrown by SendAsync, so the
	/// response is only disposed.
	/// </summary>
	public async Task SendAsync(MimeMessage message, CancellationToken ct) =>
		(await SendAsync(HttpMethod.Post, "sendMail", MimeContent(message), ct)).Dispose();

	public async Task<string?> SaveDraftAsync(MimeMessage message, string? replacesId, CancellationToken ct)
	{
		string? id;
		// The new draft is created before the old one is deleted, so a failed save never loses the
		// previous draft.
		using (var response = await SendAsync(HttpMethod.Post, "messages", MimeContent(message), ct))
		{
			var node = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
			id = node?["id"]?.GetValue<string>();
		}
		if (replacesId != null)
		{
			// A failed delete is ignored, so the new id is still returned and the old draft may
			// remain.
			try { await SendJsonAsync(HttpMethod.Delete, $"messages/{Uri.EscapeDataString(replacesId)}", null, ct); }
			catch (AppException) { }
		}
		return id;
	}

	/// <summary>The body of sendMail/messages is the message as base64 MIME with Content-Type: text/plain.</summary>
	private static HttpContent MimeContent(MimeMessage message)
	{
		using var stream = new MemoryStream();
		message.WriteTo(stream);
		// GetBuffer avoids a copy, but only its first Length bytes are message data.
		return new StringContent(Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length),
			Encoding.ASCII) { Headers = { ContentType = new MediaTypeHeaderValue("text/plain") } };
	}

	private async Task<JsonNode?> SendJsonAsync(HttpMethod method, string path, JsonNode? body, CancellationToken ct)
	{
		var content = body == null ? null : new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
		using var response = await SendAsync(method, path, content, ct);
		// A 204 response or an empty body yields null, which is what the PATCH and DELETE callers
		// receive. A body of unknown length is read and checked as text.
		if (response.StatusCode == HttpStatusCode.NoContent ||
			response.Content.Headers.ContentLength == 0) return null;
		var text = await response.Content.ReadAsStringAsync(ct);
		return text.Length == 0 ? null : JsonNode.Parse(text);
	}

	/// <summary>Graph round trip with bearer auth and backoff on 429/503.</summary>
	private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
	{
		// Buffer the body once (Graph bodies are small) so a retry resends it byte-exact.
		var bodyBytes = content == null ? null : await content.ReadAsByteArrayAsync(ct);
		// The content type is kept so that each retry's fresh ByteArrayContent carries it.
		var contentType = content?.Headers.ContentType;
		// The loop ends only by returning a success or by throwing.
		for (var attempt = 0; ; attempt++)
		{
			// A token is fetched on every attempt, so a retry uses a refreshed token. This call
			// may start interactive sign-in.
			var token = await _auth.GetTokenAsync(Settings, ct);
			using var request = new HttpRequestMessage(method,
				path.StartsWith("https://", StringComparison.Ordinal) ? path : Base + path);
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			if (bodyBytes != null)
			{
				request.Content = new ByteArrayContent(bodyBytes);
				request.Content.Headers.ContentType = contentType;
			}

			// With ResponseHeadersRead the body is still streaming, and the caller owns the
			// returned response and must dispose it.
			var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
			if (response.IsSuccessStatusCode) return response;

			// Attempts 0 and 1 may retry, so one call sends at most three requests.
			if ((response.StatusCode == HttpStatusCode.TooManyRequests ||
				response.StatusCode == HttpStatusCode.ServiceUnavailable) && attempt < 2)
			{
				// The delay uses Retry-After when it is present, otherwise 2 seconds and then 4
				// seconds, and is capped at 30 seconds.
				var delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2 * (attempt + 1));
				response.Dispose();
				await Task.Delay(delay < TimeSpan.FromSeconds(30) ? delay : TimeSpan.FromSeconds(30), ct);
				continue;
			}

			var body = await response.Content.ReadAsStringAsync(ct);
			response.Dispose();
			string? detail = null;
			// The error body may not be JSON, so a parse failure just leaves detail null and the
			// reason phrase is used instead.
			try { detail = JsonNode.Parse(body)?["error"]?["message"]?.GetValue<string>(); }
			catch (JsonException) { }
			throw new AppException(response.StatusCode switch
			{
				HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
					$"Microsoft 365 refused access: {detail ?? response.ReasonPhrase}",
				HttpStatusCode.NotFound => detail ?? "The item wasn't found; it may have been moved or deleted.",
				_ => $"Microsoft 365: {detail ?? response.ReasonPhrase}",
			});
		}
	}

	/// <summary>
	/// There is nothing to release here. The HttpClient is supplied from outside and is not
	/// disposed by this class.
	/// </summary>
	public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
