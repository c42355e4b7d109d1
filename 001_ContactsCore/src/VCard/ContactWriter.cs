/*
 * Folds an edited ContactData into a VCardDocument's property list. Create builds a skeleton card
 * and then runs Apply with force, so every section is written once. Apply reads the card's current
 * state through ContactReader.Read and compares it with the new data section by section; each
 * section that differs is rewritten through Replace. Replace removes the old properties, along
 * with any X-AB companions in the same groups, and puts the new ones where the first old one sat.
 * Labelled fields go through Labeled and AddLabel, which choose TYPE tags and give itemN groups
 * (from NewGroupExcept) to labels that have no plain type. Touch stamps REV when anything moved.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Contacts.Core.VCard
{
    /// <summary>
    /// Folds edited contacts back into their vCard objects.
    ///
    /// The cardinal rules: change only what differs, and never throw away what
    /// the card already says. Photos, relations, social profiles, related
    /// names – they all ride along untouched unless the editor changed them.
    /// </summary>
    public static class ContactWriter
    {
        /// <summary>PRODID for cards written here.</summary>
        public const string ProdId = "-//Example Vendor//Contacts//EN";

        /// <summary>Starts a fresh card for a newly added contact.</summary>
        public static VCardDocument Create(ContactData contact)
        {
            // Header properties go in first, so properties that Replace appends later (because
            // their name is not yet on the card) end up after them.
            var card = new VCardDocument();
            card.Properties.Add(new VProperty("VERSION", "3.0"));
            card.Properties.Add(VProperty.FromText("PRODID", ProdId));
            // A blank Uid is filled in on the caller's contact object itself, so the generated
            // upper-cased GUID is visible to the caller after Create returns.
            if (string.IsNullOrWhiteSpace(contact.Uid))
                contact.Uid = System.Guid.NewGuid().ToString().ToUpperInvariant();
            card.Properties.Add(VProperty.FromText("UID", contact.Uid));

            if (contact.IsGroup)
            {
                card.Properties.Add(VProperty.FromText("X-ADDRESSBOOKSERVER-KIND", "group"));
                // Apply with force rewrites this N and FN anyway; they are added here so that
                // Replace puts the rewritten ones at this position and not at the end.
                card.Properties.Add(VProperty.FromComponents("N", new[] { contact.GroupName, "", "", "", "" }));
                card.Properties.Add(VProperty.FromText("FN", contact.GroupName));
            }
            else
            {
                // Placeholder N and FN fix the position of the name properties; the forced Apply
                // below overwrites both.
                card.Properties.Add(VProperty.FromComponents("N", new[] { "", "", "", "", "" }));
                card.Properties.Add(VProperty.FromText("FN", ""));
            }

            // With force set, every section runs and Touch adds REV. Blank fields simply find
            // nothing to remove on a fresh card.
            Apply(card, contact, force: true);
            return card;
        }

        /// <summary>
        /// Diffs <paramref name="next"/> against what <paramref name="card"/>
        /// currently says and rewrites only the pieces that moved.
        ///
        /// Returns false when nothing changed, so the caller can skip the REV
        /// bump and the server round trip.
        /// </summary>
        public static bool Apply(VCardDocument card, ContactData next, bool force = false)
        {
            // The comparison baseline is what the card itself says, re-read each time, not an
            // earlier ContactData, so edits made elsewhere to the card are also diffed.
            var cur = ContactReader.Read(card);
            bool v4 = card.Version.StartsWith('4');
            bool changed = false;

            // Groups take this branch and return early, so no person fields are written on group
            // cards.
            if (next.IsGroup)
            {
                // The comparison is untrimmed but the write is trimmed: an old " Team" against a
                // new "Team" counts as a change and writes "Team".
                if (force || cur.GroupName != next.GroupName)
                {
                    string name = next.GroupName.Trim();
                    Replace(card, ["FN"], [VProperty.FromText("FN", name)]);
                    Replace(card, ["N"], [VProperty.FromComponents("N", [name, "", "", "", ""])]);
                    changed = true;
                }

                // Members are compared as normalized, sorted lists, so a pure reordering is not a
                // change. Duplicates still count, because SequenceEqual compares lengths too.
                if (force || !cur.MemberUids.Select(ContactReader.NormalizeUid).OrderBy(u => u)
                               .SequenceEqual(next.MemberUids.Select(ContactReader.NormalizeUid).OrderBy(u => u)))
                {
                    // Match whichever member property is already on file so
                    // the card stays consistent.
                    string name = card["MEMBER"] != null || (v4 && card["X-ADDRESSBOOKSERVER-MEMBER"] == null)
                        ? "MEMBER" : "X-ADDRESSBOOKSERVER-MEMBER";
                    // Both member property names are replaced, so switching between them removes
                    // the other kind. Duplicate uids are dropped case-insensitively. A value with
                    // no colon gets a prefix, so "ABC" becomes "urn:uuid:ABC", while a value that
                    // already has a scheme is written as is.
                    Replace(card, new[] { "MEMBER", "X-ADDRESSBOOKSERVER-MEMBER" },
                        next.MemberUids.Distinct(System.StringComparer.OrdinalIgnoreCase)
                            .Select(u => VProperty.FromText(name, u.Contains(':') ? u : "urn:uuid:" + u)).ToList());
                    changed = true;
                }

                // SetSingle always returns true, so taking this branch marks the card changed.
                if (force || cur.Note != next.Note) changed |= SetSingle(card, "NOTE", next.Note);
                if (changed) Touch(card);
                return changed;
            }

            // ---- name (N/CN) ----
            bool nameChanged = force || cur.LastName != next.LastName || cur.FirstName != next.FirstName
                               || cur.MiddleName != next.MiddleName || cur.Prefix != next.Prefix || cur.Suffix != next.Suffix;
            if (nameChanged)
            {
                Replace(card, ["N"], [VProperty.FromComponents("N", [
                    next.LastName.Trim(), next.FirstName.Trim(), next.MiddleName.Trim(), next.Prefix.Trim(), next.Suffix.Trim()
                ])]);
                changed = true;
            }

            // FN is derived; recompute it whenever any input to it changed.
            if (nameChanged || cur.Company != next.Company || cur.IsCompany != next.IsCompany || cur.Nickname != next.Nickname
                || cur.Emails.FirstOrDefault()?.Value != next.Emails.FirstOrDefault()?.Value || card["FN"] == null)
            {
                // The first match wins. A company contact with Company "Acme" gives "Acme". A
                // person with empty FullName and Company but Nickname "Bo" gives "Bo". A contact
                // with only email "a@b" gives "a@b".
                string fn = next.IsCompany && next.Company.Trim().Length > 0 ? next.Company.Trim()
                      : next.FullName is { Length: > 0 } n ? n
                      : next.Company.Trim().Length > 0 ? next.Company.Trim()
                      : next.Nickname.Trim().Length > 0 ? next.Nickname.Trim()
                      // An email-only contact is still a contact; FN must not
                      // be empty or the card falls out of every index.
                      : next.Emails.FirstOrDefault()?.Value ?? "";
                Replace(card, ["FN"], [VProperty.FromText("FN", fn)]);
                changed = true;
            }

            // These single-value fields are compared untrimmed. A blank value removes the property
            // (see SetSingle).
            if (force || cur.Nickname != next.Nickname) changed |= SetSingle(card, "NICKNAME", next.Nickname);
            if (force || cur.PhoneticFirstName != next.PhoneticFirstName) changed |= SetSingle(card, "X-PHONETIC-FIRST-NAME", next.PhoneticFirstName);
            if (force || cur.PhoneticLastName != next.PhoneticLastName) changed |= SetSingle(card, "X-PHONETIC-LAST-NAME", next.PhoneticLastName);
            if (force || cur.MaidenName != next.MaidenName) changed |= SetSingle(card, "X-MAIDENNAME", next.MaidenName);

            // ---- company / title / kind ----
            if (force || cur.Company != next.Company || cur.Department != next.Department)
            {
                // ORG is dropped entirely when both parts are blank. Otherwise it has two
                // components, e.g. "Acme;Sales".
                List<VProperty> orgs = next.Company.Trim().Length == 0 && next.Department.Trim().Length == 0
                    ? []
                    : [VProperty.FromComponents("ORG", [next.Company.Trim(), next.Department.Trim()])];
                Replace(card, ["ORG"], orgs);
                changed = true;
            }
            if (force || cur.JobTitle != next.JobTitle) changed |= SetSingle(card, "TITLE", next.JobTitle);
            if (force || cur.IsCompany != next.IsCompany)
            {
                // Apple's "Use as Company Name": the company is shown instead
                // of the name when this is set.
                Replace(card, ["X-ABSHOWAS"], next.IsCompany ? [VProperty.FromText("X-ABShowAs", "COMPANY")] : []);
                // On 3.0, KIND is only touched when the card already has one. There, turning
                // company off removes it, while 4.0 writes "individual".
                if (v4 || card["KIND"] != null)
                    Replace(card, ["KIND"], next.IsCompany ? [VProperty.FromText("KIND", "org")]
                                              : v4 ? [VProperty.FromText("KIND", "individual")] : []);
                changed = true;
            }

            // ---- labelled fields ----
            if (force || !cur.Phones.SequenceEqual(next.Phones))
            {
                // Phones are diffed as a whole list, so any change rewrites every TEL and its
                // X-ABLabel companions in order.
                Replace(card, ["TEL"], Labeled(card, "TEL", next.Phones, PhoneTypes, ContactLabels.Phone, v4));
                changed = true;
            }
            if (force || !cur.Emails.SequenceEqual(next.Emails))
            {
                // On 3.0 every address is typed as an internet address; 4.0
                // cards carry only the simple types.
                Replace(card, ["EMAIL"], Labeled(card, "EMAIL", next.Emails,
                    l => v4 ? SimpleTypes(l) : new List<string> { "INTERNET" }.Concat(SimpleTypes(l)), new[] { "home", "work", "other" }, v4));
                changed = true;
            }
            if (force || !cur.Urls.SequenceEqual(next.Urls))
            {
                Replace(card, ["URL"], Labeled(card, "URL", next.Urls, SimpleTypes, new[] { "home", "work", "other" }, v4));
                changed = true;
            }

            if (force || !cur.Addresses.SequenceEqual(next.Addresses))
            {
                var props = new List<VProperty>();
                bool pref = true;
                // Empty addresses are skipped before the preferred flag is spent, so the first
                // non-empty one is preferred. The first two ADR components (post box, extended)
                // are always written blank.
                foreach (var a in next.Addresses.Where(a => !a.IsEmpty))
                {
                    var p = VProperty.FromComponents("ADR", ["", "", a.Street.Trim(), a.City.Trim(), a.Region.Trim(), a.PostalCode.Trim(), a.Country.Trim()]);
                    AddLabel(card, props, p, a.Label, SimpleTypes, new[] { "home", "work", "other" }, pref, v4);
                    pref = false;
                }
                Replace(card, ["ADR"], props);
                changed = true;
            }

            // ---- dates ----
            if (force || cur.Birthday != next.Birthday)
            {
                var props = new List<VProperty>();
                // A null birthday leaves props empty, so Replace just removes BDAY.
                if (next.Birthday is { } b)
                {
                    var p = new VProperty("BDAY", v4 ? b.ToVCard4() : b.ToVCard3());
                    if (!v4 && b.Year == null) p.SetParam("X-APPLE-OMIT-YEAR", PartialDate.AppleNoYear.ToString(CultureInfo.InvariantCulture));
                    // 3.0 cards get VALUE=date, and X-APPLE-OMIT-YEAR when the year is unknown.
                    // 4.0 relies on the ToVCard4 form alone.
                    if (!v4) p.SetParam("VALUE", "date");
                    props.Add(p);
                }
                Replace(card, ["BDAY"], props);
                changed = true;
            }

            if (force || !cur.Dates.SequenceEqual(next.Dates))
            {
                var props = new List<VProperty>();
                bool anniversary = false;
                foreach (var d in next.Dates)
                {
                    // Only the first "anniversary" becomes ANNIVERSARY on 4.0. Any later ones, and
                    // every date on 3.0, become grouped X-ABDATE entries.
                    if (v4 && d.Label == "anniversary" && !anniversary)
                    {
                        props.Add(new VProperty("ANNIVERSARY", d.Date.ToVCard4()));
                        anniversary = true;
                        continue;
                    }

                    // The old properties are still on the card at this point, so new groups avoid
                    // their numbers. If the old dates used item1 and item2, the new ones start at
                    // item3.
                    var p = new VProperty("X-ABDATE", d.Date.ToVCard3(), NewGroupExcept(card, props));
                    if (d.Date.Year == null) p.SetParam("X-APPLE-OMIT-YEAR", PartialDate.AppleNoYear.ToString(CultureInfo.InvariantCulture));
                    props.Add(p);
                    props.Add(VProperty.FromText("X-ABLabel", ContactLabels.ToApple(d.Label), p.Group));
                }
                // X-ABLabel companions of the old X-ABDATE entries share their groups, so Replace
                // removes them too.
                Replace(card, ["X-ABDATE", "ANNIVERSARY"], props);
                changed = true;
            }

            // ---- related names ----
            if (force || !cur.RelatedNames.SequenceEqual(next.RelatedNames))
            {
                var props = new List<VProperty>();
                foreach (var r in next.RelatedNames.Where(r => r.Value.Trim().Length > 0))
                {
                    // Only 4.0 labels in RelatedTypes (matched lower-cased) become standard
                    // RELATED with VALUE=text. Everything else is written as grouped
                    // X-ABRELATEDNAMES with an X-ABLabel.
                    if (v4 && RelatedTypes.Contains(r.Label.ToLowerInvariant()))
                    {
                        var p = VProperty.FromText("RELATED", r.Value.Trim());
                        p.SetParam("TYPE", r.Label.ToLowerInvariant());
                        p.SetParam("VALUE", "text");
                        props.Add(p);
                        continue;
                    }

                    var grouped = VProperty.FromText("X-ABRELATEDNAMES", r.Value.Trim(), NewGroupExcept(card, props));
                    props.Add(grouped);
                    props.Add(VProperty.FromText("X-ABLabel", ContactLabels.ToApple(r.Label), grouped.Group));
                }
                // RELATED entries that point at another card by URI are left in place.
                Replace(card, ["X-ABRELATEDNAMES", "RELATED"], props,
                    keep: p => p.Name == "RELATED" && p.Text.StartsWith("urn:", System.StringComparison.OrdinalIgnoreCase));
                changed = true;
            }

            // ---- notes ----
            if (force || cur.Note != next.Note) changed |= SetSingle(card, "NOTE", next.Note);

            // ---- instant messages ----
            if (force || !cur.InstantMessages.SequenceEqual(next.InstantMessages))
            {
                // Every scheme any of the services this manager writes could
                // have arrived in. Leaving a read-only one behind (x-jabber on
                // a card written by Adium, say) would otherwise keep the old
                // account displayed next to the new one.
                Replace(card, ["IMPP", "X-AIM", "X-JABBER", "X-MSN", "X-YAHOO", "X-ICQ", "X-SKYPE", "X-SKYPE-USERNAME", "X-QQ", "X-GOOGLE-TALK", "X-GTALK"],
                    next.InstantMessages.Where(m => m.Value.Trim().Length > 0).Select(m =>
                    {
                        // A "jabber" entry with value " bob@x " becomes "xmpp:bob@x". Unknown
                        // services get the x-apple scheme from ImScheme.
                        string uri = ImScheme(m.Label) + ":" + m.Value.Trim();
                        // X-SERVICE-TYPE keeps the service name.
                        var p = VProperty.FromText("IMPP", uri);
                        p.SetParam("X-SERVICE-TYPE", ContactLabels.ServiceType(m.Label, social: false));
                        return p;
                    }).ToList());
                changed = true;
            }

            // ---- social profiles ----
            if (force || !cur.SocialProfiles.SequenceEqual(next.SocialProfiles))
            {
                Replace(card, ["X-SOCIALPROFILE"],
                    next.SocialProfiles.Where(m => m.Value.Trim().Length > 0).Select(m =>
                    {
                        string value = m.Value.Trim();
                        // A bare handle is a value without "://". It also gets an x-user parameter
                        // without a leading '@', so "@bob" gives x-user=bob.
                        bool bareHandle = !value.Contains("://", System.StringComparison.Ordinal);
                        // When SocialProfileUrl returns null, the trimmed value is written behind
                        // the x-apple scheme.
                        var p = VProperty.FromText("X-SOCIALPROFILE", ContactLabels.SocialProfileUrl(m.Label, value) ?? "x-apple:" + value);
                        p.SetParam("type", ContactLabels.ServiceType(m.Label, social: true));
                        if (bareHandle) p.SetParam("x-user", value.TrimStart('@'));
                        return p;
                    }).ToList());
                changed = true;
            }

            // ---- photo ----
            if (force || !PhotoEquals(cur.Photo, next.Photo))
            {
                var props = new List<VProperty>();
                // A null or empty photo leaves props empty, which removes PHOTO from the card.
                if (next.Photo is { Length: > 0 } photo)
                {
                    string type = next.PhotoType ?? "image/jpeg";
                    if (v4)
                    {
                        props.Add(new VProperty("PHOTO", "data:" + type + ";base64," + System.Convert.ToBase64String(photo)));
                    }
                    else
                    {
                        var p = new VProperty("PHOTO", System.Convert.ToBase64String(photo));
                        p.SetParam("ENCODING", "b");
                        // On 3.0 only the subtype of the MIME type is kept, upper-cased:
                        // "image/png" gives TYPE=PNG.
                        p.SetParam("TYPE", type.Split('/').Last().ToUpperInvariant());
                        props.Add(p);
                    }
                }
                Replace(card, ["PHOTO"], props);
                changed = true;
            }

            // REV is rewritten only when something was written or force is set, so an unchanged
            // contact keeps its card as it was.
            if (changed || force) Touch(card);
            return changed;
        }

        /// <summary>
        /// Labels are matched lower-cased; anything not listed falls back to the x-apple scheme.
        /// </summary>
        private static string ImScheme(string service) => service.ToLowerInvariant() switch
        {
            "skype" => "skype",
            "jabber" or "xmpp" or "google talk" or "facebook" => "xmpp",
            "aim" => "aim",
            // ICQ accounts take the same URI as AIM.
            "icq" => "aim",
            "msn" => "msnim",
            "yahoo" => "ymsgr",
            "qq" => "x-apple",
            _ => "x-apple"
        };

        /// <summary>
        /// Two null photos count as equal; otherwise the bytes are compared one by one.
        /// </summary>
        private static bool PhotoEquals(byte[] a, byte[] b) => a is null ? b is null : b is not null && a.AsSpan().SequenceEqual(b);

        private static void Touch(VCardDocument card)
            => Replace(card, ["REV"], [new VProperty("REV", System.DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))]);

        private static bool SetSingle(VCardDocument card, string name, string value)
        {
            string v = value.Trim();
            // A blank value removes the property. NOTE keeps its leading whitespace and inner line
            // breaks and is only trimmed at the end; all other fields are trimmed on both sides.
            Replace(card, [name], v.Length == 0 ? [] : [VProperty.FromText(name, name == "NOTE" ? value.TrimEnd() : v)]);
            return true;
        }

        /// <summary>
        /// Labels are matched exactly and case-sensitively; an unknown label gets just VOICE.
        /// </summary>
        private static IEnumerable<string> PhoneTypes(string label) => label switch
        {
            "mobile" => ["CELL", "VOICE"],
            "iPhone" => ["IPHONE", "CELL", "VOICE"],
            "home" => ["HOME", "VOICE"],
            "work" => ["WORK", "VOICE"],
            "main" => ["MAIN"],
            "home fax" => ["HOME", "FAX"],
            "work fax" => ["WORK", "FAX"],
            "other fax" => ["OTHER", "FAX"],
            "pager" => ["PAGER"],
            "other" => ["OTHER", "VOICE"],
            _ => ["VOICE"],
        };

        private static IEnumerable<string> SimpleTypes(string label) => label switch
        {
            "home" => ["HOME"],
            "work" => ["WORK"],
            "other" => ["OTHER"],
            _ => []
        };

        /// <summary>
        /// Builds a run of repeatable field instances (TEL, EMAIL, URL); the
        /// first non-empty entry is marked as preferred.
        /// </summary>
        private static List<VProperty> Labeled(VCardDocument card, string name, IEnumerable<LabeledValue> values,
            System.Func<string, IEnumerable<string>> types, IReadOnlyList<string> asType, bool v4)
        {
            // Blank values are skipped before the preferred flag is cleared, so the first
            // non-blank value is the one marked preferred.
            var props = new List<VProperty>();
            bool preferred = true;
            foreach (var v in values.Where(v => v.Value.Trim().Length > 0))
            {
                AddLabel(card, props, VProperty.FromText(name, v.Value.Trim()), v.Label, types, asType, preferred, v4);
                preferred = false;
            }
            return props;
        }

        /// <summary>
        /// Adds one labelled property run, wrapping it in a grouped X-ABLabel
        /// when the label has no plain-vCard type.
        /// </summary>
        private static void AddLabel(VCardDocument card, List<VProperty> props, VProperty prop, string label,
            System.Func<string, IEnumerable<string>> types, IReadOnlyList<string> asType, bool preferred, bool v4)
        {
            // The plain check is an exact, case-sensitive lookup in asType. For example, an email
            // labelled "school" on 3.0 gets TYPE=INTERNET plus a group and an X-ABLabel.
            var tags = types(label).ToList();
            bool plain = asType.Contains(label);           // expressible with a vanilla type
            if (preferred && !v4) tags.Add("pref");        // 3.0 has no PREF param
            if (tags.Count > 0) prop.SetParam("TYPE", tags.ToArray());
            if (preferred && v4) prop.SetParam("PREF", "1");

            if (plain)
            {
                props.Add(prop);
                return;
            }

            // Pending props are passed in, so two new non-plain entries in the same run never
            // share a group.
            prop.Group = NewGroupExcept(card, props);
            props.Add(prop);
            props.Add(VProperty.FromText("X-ABLabel", ContactLabels.ToApple(label), prop.Group));
        }

        /// <summary>
        /// Removes the named properties (except those <paramref name="keep"/>
        /// spares) and the X-AB* companions sharing their groups, then inserts
        /// the replacements where the first removed property sat; appended at
        /// the end when nothing was there.
        /// </summary>
        private static void Replace(VCardDocument card, string[] names, IReadOnlyList<VProperty> replacement,
            System.Func<VProperty, bool> keep = null)
        {
            // at is the index of the first property that will be removed; it is -1 when none
            // matches.
            int at = card.Properties.FindIndex(p => names.Contains(p.Name, System.StringComparer.OrdinalIgnoreCase) && keep?.Invoke(p) != true);
            // Companion labels are recognised by the group they share with the
            // field they describe.
            var groups = card.Properties
                .Where(p => names.Contains(p.Name, System.StringComparer.OrdinalIgnoreCase) && keep?.Invoke(p) != true)
                .Select(p => p.Group).OfType<string>().ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            // Walking backward keeps unvisited indices valid after RemoveAt. at moves down for
            // each removal before it: with at 5, removing index 2 makes it 4.
            for (int i = card.Properties.Count - 1; i >= 0; i--)
            {
                var p = card.Properties[i];
                // Only Apple's extensions are removed by group; standard grouped
                // properties belong to whoever wrote them.
                bool label = p.Group != null && groups.Contains(p.Group) && p.Name.StartsWith("X-AB", System.StringComparison.OrdinalIgnoreCase) && !names.Contains(p.Name, System.StringComparer.OrdinalIgnoreCase);
                if (names.Contains(p.Name, System.StringComparer.OrdinalIgnoreCase) && keep?.Invoke(p) != true || label)
                {
                    card.Properties.RemoveAt(i);
                    if (i < at) at--;
                }
            }
            // When nothing matched, the replacements are appended at the end.
            if (at < 0 || at > card.Properties.Count) at = card.Properties.Count;
            card.Properties.InsertRange(at, replacement);
        }

        /// <summary>
        /// Returns the first itemN group used neither by the card nor by the
        /// pending properties.
        /// </summary>
        internal static string NewGroupExcept(this VCardDocument card, IEnumerable<VProperty> pending)
        {
            // Groups are compared case-insensitively and the set is finite, so the loop always
            // ends. With item1 and item3 in use, it returns item2.
            var used = card.Properties.Concat(pending).Select(p => p.Group).OfType<string>().ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 1; ; i++)
            {
                string candidate = "item" + i;
                if (!used.Contains(candidate)) return candidate;
            }
        }

        /// <summary>
        /// Entries are lower-case and are checked against labels after ToLowerInvariant.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> RelatedTypes = new()
        {
            "contact", "acquaintance", "friend", "met", "co-worker", "colleague", "co-resident", "neighbor",
            "child", "parent", "sibling", "spouse", "kin", "muse", "crush", "date", "sweetheart", "me", "agent", "emergency"
        };
    }
}
