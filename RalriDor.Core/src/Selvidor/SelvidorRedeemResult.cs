namespace RalriDor.Core.Selvidor;

/// <summary>
/// Outcome of redeeming a one-time code with Selvidor.
/// <see cref="Success"/> means the code resolved to a warehouse target that carries a service-account key; the
/// region, project, dataset and prefix are taken from the same target when present. On success
/// the UI confirms the pairing and BCPs to the named region; the assignment is ops-set, so there is no separate
/// pick step.
/// </summary>
public sealed class SelvidorRedeemResult {
    /// <summary>
    /// Only a true value guarantees KeyJson is non-null; Region, Project and Dataset can still be
    /// null on success.
    /// </summary>
    public bool Success { get; init; }
    /// <summary>
    /// Set on every failure path, holding either Selvidor's own message or a text built from the HTTP
    /// status.
    /// </summary>
    public string? ErrorMessage { get; init; }
    public string? Region { get; init; }

    /// <summary>The service-account private key, as the raw JSON text. Persisted Protect'd and seeded into the BCP shell as <c>--credential-file</c>.</summary>
    public string? KeyJson { get; init; }

    /// <summary>The assigned warehouse project.</summary>
    public string? Project { get; init; }

    /// <summary>The assigned warehouse dataset.</summary>
    public string? Dataset { get; init; }

    /// <summary>The assigned table-name prefix (by-convention ownership); "" when the target has none.</summary>
    public string? Prefix { get; init; }
}
