/*
 * Holds vector path data for the app's icon glyphs as string constants in SVG path syntax, plus
 * three small enums naming source kinds, narrow-window pages and contact field kinds. Each icon
 * string uses M to move, L, H and V for straight lines, C for cubic curves, A for elliptical arcs
 * and Z to close a shape, with every coordinate between 2 and 22.5. Many glyphs are open polylines
 * with no enclosed area, so they only show when the path is stroked rather than just filled.
 */
namespace Contacts.ViewModels;

/// <summary>
/// Path data for icon glyphs, kept as strings.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Three strokes from x 4 to 20, spaced 5.5 apart at y 6.5, 12 and 17.5.
    /// </summary>
    public const string Menu = "M4,6.5 L20,6.5 M4,12 L20,12 M4,17.5 L20,17.5";
    /// <summary>
    /// The full circle is one arc ending at 11.99,3 instead of 12,3, because an SVG arc whose end
    /// equals its start draws nothing. The large-arc and sweep flags of 1 make it go the long way
    /// round, with radius 9 around 12,12. The final 0.3-unit segment is the dot above the bar.
    /// </summary>
    public const string Info = "M12,3 A9,9 0 1 1 11.99,3 Z M12,11 L12,16.5 M12,7.6 L12,7.9";
    public const string Add = "M12,5 L12,19 M5,12 L19,12";
    public const string Close = "M6,6 L18,18 M18,6 L6,18";
    public const string Delete = "M5,7 L19,7 M10,7 L10,4.5 L14,4.5 L14,7 M7,7 L8,20 L16,20 L17,7 M10.5,10.5 L10.5,16.5 M13.5,10.5 L13.5,16.5";
    public const string Edit = "M4,20 L4,16.5 L15.5,5 C16.3,4.2 17.7,4.2 18.5,5 L19,5.5 C19.8,6.3 19.8,7.7 19,8.5 L7.5,20 Z M13.5,7 L17,10.5";
    public const string Settings = "M4,7 L14,7 M18,7 L20,7 M4,17 L6,17 M10,17 L20,17 M14,5 L14,9 M18,5 L18,9 M6,15 L6,19 M10,15 L10,19 M4,12 L20,12";
    /// <summary>
    /// The arc from 19.5,12 to 17.3,6.7 takes the long way round a radius of 7.5. This leaves a gap
    /// near the top right, where the arrowhead segments end at 13.5,6.5.
    /// </summary>
    public const string Refresh = "M19.5,12 A7.5,7.5 0 1 1 17.3,6.7 M18,2.8 L17.6,6.9 L13.5,6.5";
    public const string Search = "M10.5,4 A6.5,6.5 0 1 1 10.49,4 Z M15.5,15.5 L20,20";
    public const string Account = "M12,4 A4,4 0 1 1 11.99,4 Z M4,20 C4,16.7 7.6,14 12,14 C16.4,14 20,16.7 20,20";
    public const string ChevronDown = "M6,9 L12,15 L18,9";
    public const string More = "M5.5,12 A1,1 0 1 1 5.49,12 Z M12,12 A1,1 0 1 1 11.99,12 Z M18.5,12 A1,1 0 1 1 18.49,12 Z";
    public const string ChevronLeft = "M15,6 L9,12 L15,18";
    public const string ChevronRight = "M9,6 L15,12 L9,18";
    public const string Warning = "M12,3 L22,20 L2,20 Z M12,9.5 L12,14 M12,17 L12,17.2";

    /// <summary>
    /// Ends with Z, so unlike most glyphs here it encloses an area that a fill can cover.
    /// </summary>
    public const string Cloud = "M7,18 C4.8,18 3,16.2 3,14 C3,11.9 4.6,10.2 6.7,10 C7.3,7.2 9.4,5 12.5,5 C15.5,5 18,7.4 18.3,10.3 C20.3,10.7 21.5,12.3 21.5,14.2 C21.5,16.3 19.8,18 17.7,18 Z";
    public const string Computer = "M3,5 L21,5 L21,16 L3,16 Z M9,20 L15,20 M12,16 L12,20";
    public const string Import = "M12,4 L12,15 M7.5,10.5 L12,15 L16.5,10.5 M4,15 L4,19 C4,19.6 4.4,20 5,20 L19,20 C19.6,20 20,19.6 20,19 L20,15";
    public const string Export = "M12,15 L12,4 M7.5,8.5 L12,4 L16.5,8.5 M4,15 L4,19 C4,19.6 4.4,20 5,20 L19,20 C19.6,20 20,19.6 20,19 L20,15";
    public const string Check = "M5,12.5 L10,17.5 L19,7";
    public const string Notes = "M6,3 L15,3 L19,7 L19,21 L6,21 Z M15,3 L15,7 L19,7 M9,11 L16,11 M9,14.5 L16,14.5 M9,18 L13,18";

    /// <summary>
    /// Same string as Group below, so a change to one does not carry over to the other.
    /// </summary>
    public const string People = "M9,5 A3.5,3.5 0 1 1 8.99,5 Z M3,19.5 C3,16.5 5.7,14 9,14 C12.3,14 15,16.5 15,19.5 M16,5.2 A3.2,3.2 0 0 1 16,11.4 M17.5,14.2 C19.6,14.8 21,16.9 21,19.5";
    public const string Link = "M10,14 C11.2,15.2 13,15.2 14.2,14 L18,10.2 C19.2,9 19.2,7.1 18,5.9 C16.8,4.7 14.9,4.7 13.7,5.9 L12.5,7.1 M14,10 C12.8,8.8 11,8.8 9.8,10 L6,13.8 C4.8,15 4.8,16.9 6,18.1 C7.2,19.3 9.1,19.3 10.3,18.1 L11.5,16.9";
    public const string Location = "M12,21 C12,21 5,14.5 5,9.5 C5,5.6 8.1,3 12,3 C15.9,3 19,5.6 19,9.5 C19,14.5 12,21 12,21 Z M12,7 A2.5,2.5 0 1 1 11.99,7 Z";
    public const string Person = "M12,3.5 A4,4 0 1 1 11.99,3.5 Z M4.5,20.5 C4.5,16.9 7.9,14 12,14 C16.1,14 19.5,16.9 19.5,20.5";
    public const string NewContact = "M10,4 A4,4 0 1 1 9.99,4 Z M3,20 C3,16.4 6.1,14 10,14 C11.4,14 12.7,14.3 13.8,14.9 M18,13.5 L18,20.5 M14.5,17 L21.5,17";
    public const string Group = "M9,5 A3.5,3.5 0 1 1 8.99,5 Z M3,19.5 C3,16.5 5.7,14 9,14 C12.3,14 15,16.5 15,19.5 M16,5.2 A3.2,3.2 0 0 1 16,11.4 M17.5,14.2 C19.6,14.8 21,16.9 21,19.5";
    public const string NewGroup = "M8,5 A3.2,3.2 0 1 1 7.99,5 Z M2.5,19 C2.5,16.2 5,14 8,14 C9.6,14 11,14.6 12,15.6 M15,5.2 A3,3 0 0 1 15,11.2 M19,13.5 L19,20.5 M15.5,17 L22.5,17";
    /// <summary>
    /// Same string as Book below.
    /// </summary>
    public const string AllContacts = "M5,4 L17,4 C18.1,4 19,4.9 19,6 L19,18 C19,19.1 18.1,20 17,20 L5,20 Z M5,4 L5,20 M21,7 L19,7 M21,12 L19,12 M21,17 L19,17 M12,8.5 A2.3,2.3 0 1 1 11.99,8.5 Z M8.3,16.5 C8.3,14.6 10,13.3 12,13.3 C14,13.3 15.7,14.6 15.7,16.5";
    public const string Book = "M5,4 L17,4 C18.1,4 19,4.9 19,6 L19,18 C19,19.1 18.1,20 17,20 L5,20 Z M5,4 L5,20 M21,7 L19,7 M21,12 L19,12 M21,17 L19,17 M12,8.5 A2.3,2.3 0 1 1 11.99,8.5 Z M8.3,16.5 C8.3,14.6 10,13.3 12,13.3 C14,13.3 15.7,14.6 15.7,16.5";
    public const string Phone = "M7.5,3.5 L10,3.5 L11.5,8 L9.5,9.5 C10.5,11.6 12.4,13.5 14.5,14.5 L16,12.5 L20.5,14 L20.5,16.5 C20.5,18.4 18.9,20 17,20 C9.8,19.6 4.4,14.2 4,7 C4,5.1 5.6,3.5 7.5,3.5 Z";
    public const string Mail = "M3.5,6.5 C3.5,5.7 4.2,5 5,5 L19,5 C19.8,5 20.5,5.7 20.5,6.5 L20.5,17.5 C20.5,18.3 19.8,19 19,19 L5,19 C4.2,19 3.5,18.3 3.5,17.5 Z M4,6.5 L12,12.5 L20,6.5";
    public const string Message = "M4,6 C4,4.9 4.9,4 6,4 L18,4 C19.1,4 20,4.9 20,6 L20,14 C20,15.1 19.1,16 18,16 L10,16 L6,20 L6,16 C4.9,16 4,15.1 4,14 Z";
    public const string Map = "M9,4.5 L15,6.5 L20.5,4.5 L20.5,18.5 L15,20.5 L9,18.5 L3.5,20.5 L3.5,6.5 Z M9,4.5 L9,18.5 M15,6.5 L15,20.5";
    public const string Cake = "M5,20 L19,20 M5.5,20 L5.5,13 C5.5,12.2 6.2,11.5 7,11.5 L17,11.5 C17.8,11.5 18.5,12.2 18.5,13 L18.5,20 M5.5,15.5 C7.3,16.7 8.9,16.7 10.5,15.5 C12.1,16.7 13.7,16.7 15.3,15.5 C16.4,16.3 17.4,16.5 18.5,16 M12,11.5 L12,8 M12,4.5 C12.8,5.4 12.8,6.4 12,7 C11.2,6.4 11.2,5.4 12,4.5 Z";
    public const string Camera = "M4,8.5 C4,7.7 4.7,7 5.5,7 L8,7 L9.5,5 L14.5,5 L16,7 L18.5,7 C19.3,7 20,7.7 20,8.5 L20,17.5 C20,18.3 19.3,19 18.5,19 L5.5,19 C4.7,19 4,18.3 4,17.5 Z M12,9.5 A3.3,3.3 0 1 1 11.99,9.5 Z";

    /// <summary>
    /// A radius 9 circle built with the same near-closed arc as Info, plus a horizontal bar from x
    /// 7.5 to 16.5.
    /// </summary>
    public const string Minus = "M12,3 A9,9 0 1 1 11.99,3 Z M7.5,12 L16.5,12";
    public const string Star = "M12,3.5 L14.6,8.9 L20.5,9.6 L16.1,13.6 L17.3,19.5 L12,16.6 L6.7,19.5 L7.9,13.6 L3.5,9.6 L9.4,8.9 Z";
    /// <summary>
    /// H20 and V18 are absolute horizontal and vertical lines. The funnel narrows from a 16-unit
    /// top edge to a stem 4 units wide, between x 10 and 14.
    /// </summary>
    public const string SmartGroup = "M4,5 H20 L14,12.5 V18 L10,20 V12.5 Z";
    /// <summary>
    /// Two arms start at y 4, join at 12,13 and continue down to an arrowhead at 12,20.
    /// </summary>
    public const string Merge = "M6,4 L6,9 C6,12 9,13 12,13 C15,13 18,12 18,9 L18,4 M12,13 L12,20 M9,17 L12,20 L15,17";
}

/// <summary>
/// The kind of source being shown: All Contacts, a header, a book, a group, a smart group.
/// </summary>
public enum SourceKind { All, Header, Book, Group, SmartGroup }

/// <summary>Which page a narrow window is showing.</summary>
public enum CompactPage { Sources, List, Card }

/// <summary>
/// Nine members with default values 0 to 8, from Phone first to Text last.
/// </summary>
public enum FieldKind { Phone, Email, Url, Address, Date, Related, InstantMessage, SocialProfile, Text }
