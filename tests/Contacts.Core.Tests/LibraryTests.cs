/*
 * Tests the contacts core without a server: the data store's round trip and recovery, smart group
 * rules, search and duplicate handling. A fixed Today keeps the birthday rules stable from run to
 * run. Members compiles a group once and tests each card against one context, in which the address
 * book id is "book/1" and only the uid "friends" counts as a group the card belongs to.
 */
using Contacts.Core.Accounts;
using Contacts.Core.VCard;
using IxvaRen.Secrets;

namespace Contacts.Core.Tests;

public class LibraryTests
{
    static ContactData Person(string first, string last, Action<ContactData>? more = null)
    {
        var c = new ContactData { FirstName = first, LastName = last };
        more?.Invoke(c);
        return c;
    }

    [Fact]
    public async Task LocalBookKeepsACardAcrossReloads()
    {
        // Each test gets its own temporary folder, so no test starts from another's state.
        var dir = Directory.CreateTempSubdirectory("contactscore-").FullName;
        var store = new AppDataStore(dir);
        var state = store.Load();
        // A fresh store starts with exactly one account, the local one.
        var local = Assert.Single(state.Accounts);
        Assert.Equal(AccountKind.Local, local.Kind);
        state.SortOrder = SortOrder.FirstName;
        state.SmartGroups.Add(new SmartGroupDefinition { Name = "Acme", Rules = [new SmartRule { Field = SmartField.Company, Operator = SmartOperator.Is, Value = "Acme" }] });
        // A Google account is added so the saved file can be checked for the kind written as its
        // name.
        state.Accounts.Add(new AccountSettings { Kind = AccountKind.OAuthGoogle, UserName = "ann@example.com" });
        store.Save(state);

        var account = new ContactAccountFactory(new MemorySecretStore(), new HttpClient()).Create(local);
        var data = store.LoadAccount(local.Id);
        await account.SyncAsync(data, default);
        // Syncing twice must still leave a single book, not a second default one.
        await account.SyncAsync(data, default);
        var book = Assert.Single(data.Books);
        var card = ContactWriter.Create(Person("Ann", "Lee"));
        var saved = await account.PutAsync(book, account.NewHref(book, "ann-uid"), card.Serialize(), null, true, default);
        book.Cards.Add(new StoredCard { Href = saved.Href, ETag = saved.ETag, Vcf = saved.Vcf ?? card.Serialize() });
        store.SaveAccount(local.Id, data);

        // A new store on the same folder has to read everything back from disk.
        var reopened = new AppDataStore(dir);
        var again = reopened.Load();
        Assert.Equivalent(state, again, strict: true);
        Assert.Contains("\"OAuthGoogle\"", File.ReadAllText(store.FilePath));
        var loaded = Assert.Single(reopened.LoadAccount(local.Id).Books);
        // The local book is named "Contacts" and is the default.
        Assert.Equal((book.Id, "Contacts", true), (loaded.Id, loaded.Name, loaded.IsDefault));
        var stored = Assert.Single(loaded.Cards);
        // NewHref builds the href from the uid: "ann-uid" becomes "ann-uid.vcf".
        Assert.Equal(("ann-uid.vcf", saved.ETag), (stored.Href, stored.ETag));
        Assert.Equal("Ann", ContactReader.Read(VCardParser.ParseOne(stored.Vcf)).FirstName);
    }

    [Fact]
    public void UnreadableStateIsSetAsideAndStartsOver()
    {
        var dir = Directory.CreateTempSubdirectory("contactscore-").FullName;
        var store = new AppDataStore(dir);
        // A file that isn't JSON makes Load start over with the local account. The bad text is
        // kept beside it with ".bak" appended.
        File.WriteAllText(store.FilePath, "{ not json");
        Assert.Equal(AccountKind.Local, Assert.Single(store.Load().Accounts).Kind);
        Assert.Equal("{ not json", File.ReadAllText(store.FilePath + ".bak"));
    }

    static readonly DateOnly Today = new(2026, 12, 14);

    static List<string> Members(SmartGroupDefinition group, params ContactData[] cards)
    {
        var test = SmartRules.Compile(group);
        // The membership callback accepts "friends" for every card, so a group rule can only fail
        // through incomplete input.
        var context = new SmartCardContext("book/1", uid => uid == "friends", Today);
        return [.. cards.Where(c => test(c, context)).Select(c => c.FirstName)];
    }

    [Fact]
    public void SmartGroupPicksTheCardsItsRulesDescribe()
    {
        var ann = Person("Ann", "Lee", c => { c.Company = "Acme"; c.Birthday = new PartialDate(null, 12, 20); c.Phones.Add(new("mobile", "+1 (555) 010-0200")); });
        var bob = Person("Bob", "Ek", c => { c.Company = "ACME"; c.Emails.Add(new("work", "bob@acme.example")); });
        var cy = Person("Cy", "Öz", c => { c.Birthday = new PartialDate(1980, 12, 14); c.Photo = [1]; });
        var all = new SmartGroupDefinition
        {
            Rules = [new SmartRule { Field = SmartField.Company, Operator = SmartOperator.Is, Value = " acme " },
                     new SmartRule { Field = SmartField.Email, Operator = SmartOperator.IsNotSet }],
        };
        // Company "Is" ignores case and spaces, so it matches Ann and Bob. Bob has an email, which
        // leaves only Ann. With MatchAll false, Cy also qualifies by having no email.
        Assert.Equal(["Ann"], Members(all, ann, bob, cy));
        all.MatchAll = false;
        Assert.Equal(["Ann", "Bob", "Cy"], Members(all, ann, bob, cy));

        SmartRule Rule(SmartField f, SmartOperator o, string v = "") => new() { Field = f, Operator = o, Value = v };
        // Ann's birthday falls six days after Today and Cy's is today, so both are within 6. Bob
        // has no birthday.
        Assert.Equal(["Ann", "Cy"], Members(new() { Rules = [Rule(SmartField.Birthday, SmartOperator.IsInNextDays, "6")] }, ann, bob, cy));
        Assert.Equal(["Cy"], Members(new() { Rules = [Rule(SmartField.Birthday, SmartOperator.IsToday)] }, ann, bob, cy));
        // Only the digits count: "+1 (555) 010-0200" gives 15550100200, which contains 5550100.
        Assert.Equal(["Ann"], Members(new() { Rules = [Rule(SmartField.Phone, SmartOperator.Contains, "5550100")] }, ann, bob, cy));
        // Accents and case are folded, so "oz" begins "Öz".
        Assert.Equal(["Cy"], Members(new() { Rules = [Rule(SmartField.LastName, SmartOperator.BeginsWith, "oz")] }, ann, bob, cy));
        Assert.Equal(["Cy"], Members(new() { Rules = [Rule(SmartField.Picture, SmartOperator.IsSet)] }, ann, bob, cy));
        // Ann's last name contains "lee", so only Bob and Cy lack it in every field.
        Assert.Equal(["Bob", "Cy"], Members(new() { Rules = [Rule(SmartField.AnyField, SmartOperator.DoesNotContain, "lee")] }, ann, bob, cy));
        Assert.Equal(["Ann", "Bob", "Cy"], Members(new() { Rules = [Rule(SmartField.Group, SmartOperator.IsMemberOf, "friends"), Rule(SmartField.AddressBook, SmartOperator.Is, "book/1")] }, ann, bob, cy));

        // Incomplete rules decide nothing, and a group card is never a member.
        Assert.Empty(Members(new() { Rules = [Rule(SmartField.Birthday, SmartOperator.IsInNextDays, "soon"), Rule(SmartField.Company, SmartOperator.Contains, " ")] }, ann, bob, cy));
        // A group card is never a member, even when its rule is complete.
        Assert.Empty(Members(new() { Rules = [Rule(SmartField.Email, SmartOperator.Is, "a")] }, new ContactData { IsGroup = true, FirstName = "G" }));
        Assert.False(SmartRules.IsComplete(Rule(SmartField.Picture, SmartOperator.Contains, "x")));
        // A 29 February birthday counts as 28 February in a year that has no 29th.
        Assert.Equal(0, SmartRules.DaysUntil(new PartialDate(null, 2, 29), new DateOnly(2027, 2, 28)));
        // A birthday the day before Today is 364 days away.
        Assert.Equal(364, SmartRules.DaysUntil(new PartialDate(null, 12, 13), Today));
    }

    [Fact]
    public void SearchFindsEveryWordAccentsAndDigitsAside()
    {
        var text = ContactSearch.Text(Person("José", "Müller", c => { c.Phones.Add(new("work", "+49 (30) 123-4567")); c.Note = "Met at FOSDEM"; }));
        // Every word must occur; accents and case are ignored.
        Assert.True(ContactSearch.Matches(text, "jose MULLER"));
        Assert.True(ContactSearch.Matches(text, "fosdem 1234567"));
        // Digits in the query are matched with the punctuation between them ignored, so "30-123"
        // is found in "+49 (30) 123-4567".
        Assert.True(ContactSearch.Matches(text, "30-123"));
        Assert.False(ContactSearch.Matches(text, "jose smith"));
        Assert.False(ContactSearch.Matches(text, "555"));
    }

    [Fact]
    public void DuplicatesAreFoundAndMerged()
    {
        var a = Person("Ann", "Lee", c => { c.Phones.Add(new("mobile", "+1 555 0100")); c.Note = "met 2020"; });
        var b = Person("ann", "LÉE", c =>
        {
            c.Phones.Add(new("work", "+15550100"));
            c.Emails.Add(new("home", "ann@example.com"));
            c.JobTitle = "Engineer";
            c.Birthday = new PartialDate(null, 3, 15);
            c.Note = "likes tea";
        });
        var c1 = Person("Cy", "Ek");
        var c2 = Person("Cy", "Ek", c => c.Uid = "other");
        var group = new ContactData { IsGroup = true, GroupName = "Ann Lee" };

        // The group card and the blank contact are not put in any set.
        var sets = Duplicates.Find([a, b, c1, c2, group, new ContactData()], x => x);
        Assert.Equal(2, sets.Count);
        // c1 and c2 match exactly despite their different uids. a and b match only loosely, on
        // name case, accents and phone digits, and that set comes second.
        Assert.True(sets[0].IsExact);
        Assert.Equal([c1, c2], sets[0].Cards);
        Assert.False(sets[1].IsExact);
        Assert.Equal([a, b], sets[1].Cards);

        // b is chosen to keep, the one with more filled in.
        Assert.Equal(1, Duplicates.PickKeeper([a, b]));
        var merged = Duplicates.Merge(b, [a]);
        // The kept card's values win. Notes are joined with the kept card's note first.
        Assert.Equal(("ann", "Engineer", "likes tea\nmet 2020"), (merged.FirstName, merged.JobTitle, merged.Note));
        // Phones with the same digits collapse into one, and the kept card's entry survives.
        Assert.Equal(new LabeledValue("work", "+15550100"), Assert.Single(merged.Phones));
        Assert.Equal(new PartialDate(null, 3, 15), merged.Birthday);
        var intoA = Duplicates.Merge(a, [b]);
        Assert.Equal((1, 1, "Ann"), (intoA.Phones.Count, intoA.Emails.Count, intoA.FirstName));
        // Merge returns a new card and leaves a unchanged.
        Assert.Empty(a.Emails);
    }
}
