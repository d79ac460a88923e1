namespace Torritia;

/// <summary>Where this worker PC stands in the account's eyes – answered
/// locally (the pairing file, the install, the runner) with the server
/// asked only about what only it knows.</summary>
internal abstract record Phase
{
    /// <summary>The card's line: one for each state, in one place, so the
    /// window always agrees with itself.</summary>
    public string Line => this switch
    {
        NotPaired => Lang.T("This PC isn't a server yet"),
        OtherInstall o => Lang.T("Already a server ({0}), joined with a command", o.Name),
        Connecting c => c.Text,
        Connected { Owner: { } o } c => Lang.T("Connected as {0} · {1}'s", c.Name, o),
        Connected c => Lang.T("Connected as {0}", c.Name),
        Offline o => Lang.T("{0}: offline ({1})", o.Name, o.Why),
        Removed r => Lang.T("{0} was removed from the server", r.Name),
        _ => "",
    };

    /// <summary>Keys for the page's <c>phase</c> field – plain ASCII, as
    /// <see cref="Line"/> is translated.</summary>
    public string Key => this switch
    {
        NotPaired => "not_paired",
        OtherInstall => "other_install",
        Connecting => "connecting",
        Connected => "connected",
        Offline => "offline",
        Removed => "removed",
        _ => "",
    };

    /// <summary>This PC isn't paired as a server.</summary>
    public sealed record NotPaired : Phase;

    /// <summary>This install's own pairing file is missing, but another
    /// install holds this PC's worker token – paired with a command line
    /// instead (<see cref="WorkerService.OtherInstall"/> spells the tell).</summary>
    public sealed record OtherInstall(string Name) : Phase;

    /// <summary>A pairing or un-pairing is in flight; the text says what.</summary>
    public sealed record Connecting(string Text) : Phase;

    /// <summary>Paired, and the server says it's connected.</summary>
    public sealed record Connected(string Name, string? Owner) : Phase;

    /// <summary>Paired but not connected: the token's out of Credential
    /// Manager, the runner isn't running or is starting, or the server is
    /// unreachable.</summary>
    public sealed record Offline(string Name, string Why, bool Starting = false) : Phase;

    /// <summary>Paired once, now gone: the server no longer knows this PC.</summary>
    public sealed record Removed(string Name) : Phase;
}
