/*
 * Holds each icon as a constant string of SVG-style path data, where M starts a new subpath, L
 * draws a line, C draws a curve, A draws an arc and Z closes the shape. Because each M begins a
 * new stroke, one string can hold several separate strokes. ForRole maps a folder role to one of
 * these strings and falls back to the folder outline.
 */
using Mail.Core;

namespace Mail.ViewModels;

/// <summary>
/// Path data for the thin-line UI icons, in a 24x24 viewbox for stroked drawing.
/// </summary>
public static class Icons
{
	/// <summary>
	/// Three separate subpaths, each one a single line segment.
	/// </summary>
	public const string Menu = "M4,6.5 L20,6.5 M4,12 L20,12 M4,17.5 L20,17.5";
	/// <summary>
	/// The circle is an arc that ends a hundredth short of its start point and is then closed with
	/// Z, because SVG skips an arc whose two endpoints are the same. The final very short segment
	/// shows up as a dot only once it is stroked.
	/// </summary>
	public const string Info = "M12,3 A9,9 0 1 1 11.99,3 Z M12,11 L12,16.5 M12,7.6 L12,7.9";
	public const string Add = "M12,5 L12,19 M5,12 L19,12";
	public const string Close = "M6,6 L18,18 M18,6 L6,18";
	/// <summary>
	/// ForRole also returns this shape for the Trash role.
	/// </summary>
	public const string Delete = "M5,7 L19,7 M10,7 L10,4.5 L14,4.5 L14,7 M7,7 L8,20 L16,20 L17,7 M10.5,10.5 L10.5,16.5 M13.5,10.5 L13.5,16.5";
	public const string Edit = "M4,20 L4,16.5 L15.5,5 C16.3,4.2 17.7,4.2 18.5,5 L19,5.5 C19.8,6.3 19.8,7.7 19,8.5 L7.5,20 Z M13.5,7 L17,10.5";
	public const string Settings = "M4,7 L14,7 M18,7 L20,7 M4,17 L6,17 M10,17 L20,17 M14,5 L14,9 M18,5 L18,9 M6,15 L6,19 M10,15 L10,19 M4,12 L20,12";
	public const string Folder = "M3,7.5 C3,6.1 4.1,5 5.5,5 L9.5,5 L11.5,7 L18.5,7 C19.9,7 21,8.1 21,9.5 L21,17.5 C21,18.9 19.9,20 18.5,20 L5.5,20 C4.1,20 3,18.9 3,17.5 Z";
	public const string Inbox = "M3,13 L3,18.5 C3,19.3 3.7,20 4.5,20 L19.5,20 C20.3,20 21,19.3 21,18.5 L21,13 L18,5 L6,5 Z M3,13 L8,13 L9.5,15.5 L14.5,15.5 L16,13 L21,13";
	public const string AllInboxes = "M3,11 L3,16.5 C3,17.3 3.7,18 4.5,18 L19.5,18 C20.3,18 21,17.3 21,16.5 L21,11 L18,4 L6,4 Z M3,11 L8,11 L9.5,13.5 L14.5,13.5 L16,11 L21,11 M5,21 L19,21";
	public const string Drafts = "M7,3 L14,3 L19,8 L19,21 L7,21 Z M14,3 L14,8 L19,8 M10,13 L16,13 M10,16.5 L14,16.5";
	public const string Sent = "M21,3 L10,14 M21,3 L14.5,21 L10,14 L3,9.5 Z";
	public const string Archive = "M3,4 L21,4 L21,8 L3,8 Z M5,8 L5,19 C5,19.6 5.4,20 6,20 L18,20 C18.6,20 19,19.6 19,19 L19,8 M10,12 L14,12";
	/// <summary>
	/// Uses the same circle construction as Info, with one added line segment.
	/// </summary>
	public const string Junk = "M12,3 A9,9 0 1 1 11.99,3 Z M5.6,5.6 L18.4,18.4";
	public const string Flag = "M5,21 L5,4 M5,4 L17,4 L14.5,8.5 L17,13 L5,13";
	public const string Reply = "M9,7 L4,12 L9,17 M4,12 L14,12 C17.3,12 20,14.7 20,18 L20,19";
	public const string ReplyAll = "M11,7 L6,12 L11,17 M7,7 L2,12 L7,17 M6,12 L15,12 C18.3,12 21,14.7 21,18 L21,19";
	public const string Forward = "M15,7 L20,12 L15,17 M20,12 L10,12 C6.7,12 4,14.7 4,18 L4,19";
	public const string Compose = "M12,4 L5.5,4 C4.7,4 4,4.7 4,5.5 L4,18.5 C4,19.3 4.7,20 5.5,20 L18.5,20 C19.3,20 20,19.3 20,18.5 L20,12 M18,3 L21,6 L12,15 L8.5,15.5 L9,12 Z";
	public const string Refresh = "M19.5,12 A7.5,7.5 0 1 1 17.3,6.7 M18,2.8 L17.6,6.9 L13.5,6.5";
	public const string Search = "M10.5,4 A6.5,6.5 0 1 1 10.49,4 Z M15.5,15.5 L20,20";
	public const string Attachment = "M20,11.5 L12.2,19.3 C10.3,21.2 7.2,21.2 5.3,19.3 C3.4,17.4 3.4,14.3 5.3,12.4 L13.1,4.6 C14.4,3.3 16.5,3.3 17.8,4.6 C19.1,5.9 19.1,8 17.8,9.3 L10.1,17 C9.4,17.7 8.3,17.7 7.6,17 C6.9,16.3 6.9,15.2 7.6,14.5 L14.6,7.5";
	public const string Envelope = "M3,6.5 C3,5.7 3.7,5 4.5,5 L19.5,5 C20.3,5 21,5.7 21,6.5 L21,17.5 C21,18.3 20.3,19 19.5,19 L4.5,19 C3.7,19 3,18.3 3,17.5 Z M3.5,6 L12,12.5 L20.5,6";
	/// <summary>
	/// Starts with exactly the same outline as Folder, then adds extra strokes after it.
	/// </summary>
	public const string Move = "M3,7.5 C3,6.1 4.1,5 5.5,5 L9.5,5 L11.5,7 L18.5,7 C19.9,7 21,8.1 21,9.5 L21,17.5 C21,18.9 19.9,20 18.5,20 L5.5,20 C4.1,20 3,18.9 3,17.5 Z M9,13.5 L15,13.5 M12.5,11 L15,13.5 L12.5,16";
	public const string Account = "M12,4 A4,4 0 1 1 11.99,4 Z M4,20 C4,16.7 7.6,14 12,14 C16.4,14 20,16.7 20,20";
	public const string ChevronDown = "M6,9 L12,15 L18,9";
	public const string ChevronLeft = "M15,6 L9,12 L15,18";
	/// <summary>
	/// Three small circles, each built with the same near-closed arc method used in Info.
	/// </summary>
	public const string More = "M5.5,12 A1,1 0 1 1 5.49,12 Z M12,12 A1,1 0 1 1 11.99,12 Z M18.5,12 A1,1 0 1 1 18.49,12 Z";
	public const string Print = "M7,9 L7,3 L17,3 L17,9 M7,17 L4,17 L4,9 L20,9 L20,17 L17,17 M7,14 L17,14 L17,21 L7,21 Z";
	public const string Image = "M4,5 L20,5 L20,19 L4,19 Z M4,16 L9,11 L13,15 L15.5,12.5 L20,17 M15.5,8.5 L15.5,8.6";
	/// <summary>
	/// Like Info, it ends with a very short segment that shows as a dot only when stroked.
	/// </summary>
	public const string Warning = "M12,3 L22,20 L2,20 Z M12,9.5 L12,14 M12,17 L12,17.2";
	public const string Save = "M5,4 L16,4 L20,8 L20,20 L5,20 Z M8,4 L8,9 L15,9 L15,4 M8,20 L8,14 L17,14 L17,20";

	/// <summary>
	/// The icon for a mailbox role; any other mailbox gets the plain folder.
	/// </summary>
	public static string ForRole(FolderRole role) => role switch
	{
		FolderRole.Inbox => Inbox,
		FolderRole.Drafts => Drafts,
		FolderRole.Sent => Sent,
		FolderRole.Archive => Archive,
		FolderRole.Junk => Junk,
		FolderRole.Trash => Delete,
		_ => Folder
	};
}
