/*
 * Holds the Firebird connection options, defaulting to a disabled local server on port 3050; Clone
 * makes a shallow copy, which is enough because every property is a value type or string.
 */
namespace BroadcasterPro.Services;

public sealed class FirebirdSettings
{
    public bool Enabled { get; set; }
    public string Server { get; set; } = "localhost";
    public int Port { get; set; } = 3050;
    public string Database { get; set; } = "";
    public string User { get; set; } = "SYSDBA";
    public string Password { get; set; } = "";
    public bool CreateDatabaseIfMissing { get; set; } = true;

    public FirebirdSettings Clone() => (FirebirdSettings)MemberwiseClone();
}
