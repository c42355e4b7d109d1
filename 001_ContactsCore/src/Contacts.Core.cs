/*
 * Declares the core enumerations: the kinds of account, the sort order of the list and the display
 * order of names. It also declares the fields and operators that smart conditions are built from.
 */
using Contacts.Core.Accounts;

namespace Contacts.Core;

public enum AccountKind { Local, CardDav, OAuthGoogle, OAuthMicrosoft, Exchange }
public enum SortOrder { LastName, FirstName }
public enum NameOrder { FirstLast, LastFirst }

public enum SmartField
{
    AnyField, Name, FirstName, LastName, Nickname, Company, JobTitle, Department,
    Email, Phone, Address, City, Region, Country, Url, RelatedName, SocialProfile,
    InstantMessage, Note, Birthday, Group, AddressBook, CardType, Picture,
}

public enum SmartOperator
{
    Contains, DoesNotContain, Is, IsNot, BeginsWith, EndsWith,
    IsSet, IsNotSet, IsToday, IsThisMonth, IsInNextDays, IsMemberOf, IsNotMemberOf,
}
