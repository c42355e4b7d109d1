/*
 * Enumerations the mail core shares for account kind, connection security, sign-in method, folder
 * role, remote-content policy and compose mode.
 */
namespace Mail.Core;

public enum AccountKind { Imap, Pop3, ExchangeOnline, ExchangeServer }
public enum ConnectionSecurity { SslTls, StartTls, None }
public enum AuthMethod { Password, OAuth2 }
public enum FolderRole { Inbox, Drafts, Sent, Archive, Junk, Trash, Other }
public enum RemoteContentPolicy { Ask, Always }
public enum ComposeMode { New, Reply, ReplyAll, Forward, Draft }
