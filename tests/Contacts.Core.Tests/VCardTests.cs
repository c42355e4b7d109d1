/*
 * Checks the vCard layer end to end. VCardParser splits text into cards, ContactReader maps each
 * card to ContactData, and VCardWriter and ContactWriter turn the data back into text. Each round
 * trip is judged by reading the written text again and comparing. ContactWriter.Apply changes the
 * parsed card in place, so it runs only after the first reads and write-back of cards[0].
 * PartialDate and ContactLabels are checked apart from cards, with fixed inputs and expected
 * outputs.
 */
using System.Globalization;
using Contacts.Core.VCard;

namespace Contacts.Core.Tests;

public class VCardTests
{
    /// <summary>
    /// Holds two cards with CRLF line ends. The contact labels a grouped item1.TEL through its
    /// item1.X-ABLabel, marks a yearless birthday with X-APPLE-OMIT-YEAR and folds NOTE onto a line
    /// that starts with a space. It also carries an X-CUSTOM property that ContactData has no field
    /// for. The group card's member points at the contact's UID.
    /// </summary>
    const string File =
        "BEGIN:VCARD\r\nVERSION:3.0\r\nUID:A1B2C3D4\r\nN:Lee;Ann;;Dr;\r\nFN:Dr Ann Lee\r\nORG:Acme;Sales\r\n" +
        "TITLE:Engineer\r\nitem1.TEL:+1 555 0100\r\nitem1.X-ABLabel:_$!<HomeFax>!$_\r\nTEL;TYPE=CELL:0170 1234567\r\n" +
        "EMAIL;TYPE=INTERNET;TYPE=WORK:ann@acme.example\r\nADR;TYPE=HOME:;;1 Main St;Springfield;IL;62701;USA\r\n" +
        "BDAY;X-APPLE-OMIT-YEAR=1604:1604-03-15\r\nX-SOCIALPROFILE;TYPE=twitter:x-apple:annlee\r\n" +
        "IMPP;X-SERVICE-TYPE=Skype:x-apple:ann.lee\r\nNOTE:A long note that is folded across\r\n  two lines\r\n" +
        "X-CUSTOM:kept\r\nEND:VCARD\r\n" +
        "BEGIN:VCARD\r\nVERSION:3.0\r\nUID:G1\r\nX-ADDRESSBOOKSERVER-KIND:group\r\nN:Friends;;;;\r\nFN:Friends\r\n" +
        "X-ADDRESSBOOKSERVER-MEMBER:urn:uuid:A1B2C3D4\r\nEND:VCARD\r\n";

    [Fact]
    public void FileIsReadAndWrittenBack()
    {
        // The parsed cards are reused below, first by WriteAll and then by Apply, so later steps
        // depend on cards[0] still being the unedited card at that point.
        var cards = VCardParser.Parse(File);
        var ann = ContactReader.Read(cards[0]);
        var group = ContactReader.Read(cards[1]);
        Assert.Equal(("Ann", "Lee", "Dr", "Acme", "Sales"), (ann.FirstName, ann.LastName, ann.Prefix, ann.Company, ann.Department));
        // The item1 phone takes its label from the X-ABLabel in the same group, turned from its
        // Apple form into "home fax". TYPE=CELL becomes "mobile", and the list keeps the order of
        // the file.
        Assert.Equal([new LabeledValue("home fax", "+1 555 0100"), new LabeledValue("mobile", "0170 1234567")], ann.Phones);
        Assert.Equal(new LabeledValue("work", "ann@acme.example"), Assert.Single(ann.Emails));
        // The empty first two ADR parts are left out, and region and postal code are joined by a
        // space ("IL 62701").
        Assert.Equal("1 Main St, Springfield, IL 62701, USA", Assert.Single(ann.Addresses).OneLine);
        // The year 1604 equals the X-APPLE-OMIT-YEAR value, so it is dropped and Year is null.
        Assert.Equal(new PartialDate(null, 3, 15), ann.Birthday);
        Assert.Equal(new LabeledValue("Twitter", "annlee"), Assert.Single(ann.SocialProfiles));
        Assert.Equal(new LabeledValue("Skype", "ann.lee"), Assert.Single(ann.InstantMessages));
        // Unfolding removes the CRLF and one leading space, so "across" + " two lines" joins with
        // a single space.
        Assert.Equal("A long note that is folded across two lines", ann.Note);
        Assert.True(group.IsGroup);
        // The member value "urn:uuid:A1B2C3D4" is reduced to the bare UID.
        Assert.Equal(("Friends", "A1B2C3D4"), (group.GroupName, Assert.Single(group.MemberUids)));

        // Written back whole, the file reads the same.
        var again = VCardParser.Parse(VCardWriter.WriteAll(cards)).Select(ContactReader.Read).ToList();
        // Strict Equivalent compares every public member in both directions, so a field lost or
        // added by the write-back fails here.
        Assert.Equivalent(new[] { ann, group }, again, strict: true);

        // An unchanged card is not rewritten; a change rewrites only that field and keeps the rest.
        Assert.False(ContactWriter.Apply(cards[0], ann.Clone()));
        var edited = ann.Clone();
        edited.JobTitle = "Manager";
        edited.Emails.Add(new LabeledValue("home", "ann@home.example"));
        Assert.True(ContactWriter.Apply(cards[0], edited));
        var text = cards[0].Serialize();
        // X-CUSTOM is not mapped to ContactData, so finding it proves Apply edited the existing
        // card rather than writing a new one.
        Assert.Contains("X-CUSTOM:kept", text);
        Assert.Equivalent(edited, ContactReader.Read(VCardParser.ParseOne(text)), strict: true);

        // A new card and a new group made here read back the same.
        var made = new ContactData { FirstName = "Bo", LastName = "Ek", Birthday = new PartialDate(1990, 2, 28), Photo = [1, 2, 3], PhotoType = "image/png" };
        var made2 = ContactReader.Read(VCardParser.ParseOne(ContactWriter.Create(made).Serialize()));
        Assert.Equivalent(made, made2, strict: true);
        // The group refers to made by whatever Uid its ContactData holds.
        var newGroup = new ContactData { IsGroup = true, GroupName = "Team", MemberUids = [made.Uid] };
        Assert.Equivalent(newGroup, ContactReader.Read(VCardParser.ParseOne(ContactWriter.Create(newGroup).Serialize())), strict: true);
    }

    [Fact]
    public void TextThatIsNoCardIsRefused() =>
        Assert.Throws<VCardFormatException>(() => VCardParser.ParseOne("hello\r\n"));

    /// <summary>
    /// The second argument drops the year only when the year text matches it. "--MMDD" and
    /// "--MM-DD" have no year, so 02-29 is accepted there. A time part after T is ignored.
    /// </summary>
    [Theory]
    [InlineData("1999-01-31", null, 1999, 1, 31)]
    [InlineData("--0315", null, null, 3, 15)]
    [InlineData("--02-29", null, null, 2, 29)]
    [InlineData("1604-03-15", "1604", null, 3, 15)]
    [InlineData("2001-02-03T10:00:00Z", null, 2001, 2, 3)]
    public void PartialDatesParse(string text, string? omit, int? year, int month, int day) =>
        Assert.Equal(new PartialDate(year, month, day), PartialDate.Parse(text, omit));

    /// <summary>
    /// 1999 is not a leap year, year 0 is refused, month 13 is out of range, and free text is not
    /// parsed.
    /// </summary>
    [Theory]
    [InlineData("1999-02-29")]
    [InlineData("0000-01-01")]
    [InlineData("--1301")]
    [InlineData("March 3")]
    public void BadDatesGiveNull(string text) => Assert.Null(PartialDate.Parse(text));

    [Fact]
    public void YearlessDatesWriteBothDialects()
    {
        var d = new PartialDate(null, 3, 5);
        // vCard 3 has no yearless form, so ToVCard3 writes the placeholder year 1604, the same
        // value the omit-year parameter in File carries.
        Assert.Equal(("--0305", "1604-03-05"), (d.ToVCard4(), d.ToVCard3()));
        Assert.Equal(new DateTime(2001, 3, 5), new PartialDate(2001, 3, 5).ToDateTime());
        // ToDateTime needs a year, so a yearless date gives null.
        Assert.Null(d.ToDateTime());
        Assert.Equal("March 05", d.Display(CultureInfo.InvariantCulture));
    }

    [Fact]
    public void LabelsTravelInTheirAppleForm()
    {
        // Known labels are wrapped in the Apple markers, with words joined in Pascal case.
        // "homepage" is matched regardless of case. Unknown labels such as "best friend" pass
        // through unchanged.
        Assert.Equal("_$!<HomeFax>!$_", ContactLabels.ToApple("Home Fax"));
        Assert.Equal("_$!<iPhone>!$_", ContactLabels.ToApple("iPhone"));
        Assert.Equal("_$!<HomePage>!$_", ContactLabels.ToApple("homepage"));
        Assert.Equal("best friend", ContactLabels.ToApple("best friend"));
        // FromApple trims, removes the markers and lowercases known labels, while "iPhone" keeps
        // its casing.
        Assert.Equal("home fax", ContactLabels.FromApple("_$!<HomeFax>!$_"));
        Assert.Equal("iPhone", ContactLabels.FromApple("_$!<iPhone>!$_"));
        Assert.Equal("homepage", ContactLabels.FromApple(" _$!<Homepage>!$_ "));
        Assert.False(ContactLabels.IsCustom("Mother"));
        Assert.True(ContactLabels.IsCustom("best friend"));
        // Service types lose their spaces: social ones are lowercased, and instant-message ones
        // get Pascal case.
        Assert.Equal("sinaweibo", ContactLabels.ServiceType("Sina Weibo", social: true));
        Assert.Equal("GaduGadu", ContactLabels.ServiceType("gadu gadu", social: false));
        Assert.Equal("https://mastodon.social/@ann", ContactLabels.SocialProfileUrl("Mastodon", "@ann@mastodon.social"));
    }
}
