using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Mail.Core;

namespace Mail.ViewModels;

/// <summary>Labelled <see cref="ConnectionSecurity"/> entry for the editor's dropdowns.</summary>
public sealed record SecurityOption(ConnectionSecurity Value, string Label)
{
    /// <summary>
    /// List order is the order the dropdown shows the choices.
    /// </summary>
    public static readonly IReadOnlyList<SecurityOption> All =
    [
        new(ConnectionSecurity.SslTls,       "SSL/TLS"),
        new(ConnectionSecurity.StartTls,  "STARTTLS"),
        new(ConnectionSecurity.None,      "None (unencrypted)"),
    ];

    /// <summary>
    /// Throws InvalidOperationException if value has no entry in All, so every ConnectionSecurity
    /// member must be listed there.
    /// </summary>
    public static SecurityOption For(ConnectionSecurity value) => All.First(o => o.Value == value);

    /// <summary>ComboBox shows <see cref="Label"/> via this; the Value is the bound record.</summary>
    public override string ToString() => Label;
}
