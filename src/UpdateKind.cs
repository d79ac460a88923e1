namespace Torritia;

/// Where the updater stands: nothing asked yet, asking, downloading, one ready to go in, one
/// that needs installing by hand, the last try failed, or this build is the newest.
internal enum UpdateKind { Idle, Checking, Downloading, Ready, Manual, Failed, Current }
