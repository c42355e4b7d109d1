using System;
using System.Collections.Generic;
using System.Linq;

namespace Contacts.Core.VCard
{
    /// <summary>
    /// One parameter on a vCard property, e.g. <c>TYPE=HOME,WORK</c>.
    /// Parameter names are case-insensitive, so we keep the one that was read
    /// and match on an upper-cased copy when writing it back.
    /// </summary>
    public sealed class VParam
    {
        public VParam(string name, List<string> values)
        {
            // Name is upper-cased for matching, and WrittenName keeps the casing it was given for
            // output.
            Name = name.ToUpperInvariant();
            WrittenName = name; // given as written so a rewrite does not change how it looks
            Values = values;
        }

        public string Name { get; }

        public string WrittenName { get; }

        public List<string> Values { get; }

        /// <summary>
        /// The values list is copied, so editing a clone's values leaves the original untouched.
        /// </summary>
        public VParam Clone() => new(WrittenName, [.. Values]);
    }

    /// <summary>
    /// One parsed content line: an optional group label, a name, parameters,
    /// and the value exactly as it appeared on the wire.
    /// </summary>
    public sealed class VProperty
    {
        private string _rawHead;       // the property as the server returned it, parameters and all
        /// <summary>
        /// The signature captures the group, written name and parameters when the raw head is
        /// stored; any later change to these makes RawHead return null.
        /// </summary>
        private string _rawSignature;  // signature of the field as we read it; invalidates _rawHead when we edit it

        public VProperty(string name, string rawValue, string group = null, IEnumerable<VParam> parameters = null)
        {
            Name = name.ToUpperInvariant();
            WrittenName = name;
            RawValue = rawValue;
            // An empty group is normalised to null, so the group checks elsewhere in this code
            // only have to test for null.
            Group = string.IsNullOrEmpty(group) ? null : group;
            if (parameters != null)
                Params.AddRange(parameters);
        }

        /// <summary>The property as it was last read from the server, parameters and all,
        /// while those very parameters are still intact – null as soon as we rewrite them
        /// (see <see cref="KeepRawHead"/>).</summary>
        internal string RawHead
        {
            get
            {
                // The raw head is served only while the signature is unchanged; after a parameter
                // or group edit, callers must rebuild the line.
                if (_rawHead == null || _rawSignature != Signature()) return null;
                return _rawHead;
            }
        }

        public string Group { get; set; }

        public string Name { get; }

        public string WrittenName { get; }

        public List<VParam> Params { get; } = [];

        /// <summary>The value as it appeared on the wire, still escaped; see
        /// <see cref="Text"/> for the unescaped form.</summary>
        public string RawValue { get; set; }

        /// <summary>The value with escapes removed, for properties whose whole
        /// value is one text string (FN, NOTE, X-* fields, …).</summary>
        public string Text => VText.Unescape(RawValue);

        /// <summary>
        /// The value split into its structured components, for properties that
        /// are semicolon-delimited (N, ADR, ORG, …). Each is already unescaped.
        /// </summary>
        public IReadOnlyList<string> Components => VText.SplitStructured(RawValue).Select(VText.Unescape).ToList();

        public static VProperty FromText(string name, string text, string group = null, IEnumerable<VParam> parameters = null)
            => new(name, VText.Escape(text), group, parameters);

        public static VProperty FromComponents(string name, IEnumerable<string> components, string group = null, IEnumerable<VParam> parameters = null)
            => new(name, string.Join(';', components.Select(VText.Escape)), group, parameters);

        /// <summary>All values of a parameter, across repeated parameter instances.</summary>
        public IEnumerable<string> ParamValues(string name)
            => Params.Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).SelectMany(p => p.Values);

        public string Param(string name) => ParamValues(name).FirstOrDefault();

        /// <summary>
        /// Type tags, lower-cased, across repeated TYPE parameters and
        /// comma-separated values.
        /// </summary>
        public HashSet<string> Types => ParamValues("TYPE")
            .SelectMany(v => v.Split(','))
            .Select(t => t.Trim().ToLowerInvariant())
            .Where(t => t.Length > 0)
            .ToHashSet();

        public bool HasType(string type) => Types.Contains(type.ToLowerInvariant());

        /// <summary>Replaces every parameter instance of <paramref name="name"/>.</summary>
        public void SetParam(string name, params string[] values)
        {
            // Existing instances are removed case-insensitively, so setting "type" also replaces a
            // "TYPE" read from the wire.
            Params.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Passing no values removes the parameter without adding one.
            if (values.Length > 0)
                Params.Add(new VParam(name, [.. values]));
        }

        /// <summary>
        /// A clone also copies the raw head and its signature, so an unedited clone writes out the
        /// same line as the original.
        /// </summary>
        public VProperty Clone() => new(WrittenName, RawValue, Group, Params.Select(p => p.Clone())) { _rawHead = _rawHead, _rawSignature = _rawSignature };

        internal void KeepRawHead(string head)
        {
            _rawHead = head;
            _rawSignature = Signature();
        }

        /// <summary>Everything that decides what <see cref="VCardWriter.Line"/> emits from the
        /// parse: the name as written, the parameters, their value syntax, and the group.</summary>
        private string Signature()
            => Group + "|" + WrittenName + "|" + string.Join(";", Params.Select(p => p.WrittenName + "=" + string.Join(",", p.Values)));

        public override string ToString() => VCardWriter.Line(this);
    }
}
