namespace Index.Windows;

/// <summary>
/// Where the subscription check stands; only Active opens the app.
/// </summary>
internal enum AccountAccessState
{
    Checking,
    Active,
    Inactive,
    Unavailable,
}
