/*
 * Integration tests for Storage against a real Firebird server. They check that enabling it
 * creates the database and copies the JSON states on disk into PB_APP_STATE rows. Saves and loads
 * then go through the database, while each save still writes a JSON copy. Disabling it copies the
 * rows back to JSON, and re-enabling it copies newer JSON over the older rows. Connection failures
 * surface as InvalidOperationException with a message for the user and the driver's FbException
 * inside. Dispose switches Firebird off after every test.
 */
using System.Net;
using System.Net.Sockets;
using BroadcasterPro.Models;
using BroadcasterPro.Services;
using FirebirdSql.Data.FirebirdClient;

namespace BroadcasterPro.Tests;

// Station storage against the Firebird 3 server tests/run.sh starts (PB_FIREBIRD_* variables).
// Each test uses a database file of its own and leaves Storage on JSON for the other tests.
[Collection("Storage")]
public class FirebirdStorageTests : IDisposable
{
    /// <summary>
    /// User is left at its default; the database name takes the first 8 of the GUID's 32 hex
    /// digits.
    /// </summary>
    readonly FirebirdSettings _settings = new()
    {
        Enabled = true, Server = Env("PB_FIREBIRD_HOST"), Port = int.Parse(Env("PB_FIREBIRD_PORT")), Password = Env("PB_FIREBIRD_PASSWORD"),
        Database = Path.Combine(Env("PB_FIREBIRD_DATABASE_DIR"), "station-" + Guid.NewGuid().ToString("N")[..8] + ".fdb")
    };

    /// <summary>
    /// When a variable is missing, the field initializer throws with its name, so a run outside
    /// run.sh fails with a clear message and not a parse error.
    /// </summary>
    static string Env(string name) => Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run the tests with tests/run.sh");

    static string JsonPath(string name) => Path.Combine(Storage.Dir, name + ".json");

    /// <summary>
    /// Changes are made on a clone, so _settings stays as it was for later calls in the same test.
    /// </summary>
    FirebirdSettings With(Action<FirebirdSettings> change) { var s = _settings.Clone(); change(s); return s; }

    /// <summary>
    /// A disabled copy of the same settings writes the database states back to JSON and returns
    /// Storage to files.
    /// </summary>
    public void Dispose() => Storage.ConfigureFirebird(With(s => s.Enabled = false));

    [Fact]
    public void Configure_creates_the_database_and_copies_the_json_states_on_disk_into_it()
    {
        // Saved while Storage is still on JSON, so only the file holds this state before
        // configuring.
        Storage.Save("history", new List<PlayHistoryEntry> { new() { Artist = "Station", Title = "Morning jingle" } });

        Storage.ConfigureFirebird(_settings);

        Assert.True(Storage.FirebirdActive);
        Assert.Equal($"Firebird connected · {_settings.Server}:{_settings.Port}", Storage.DatabaseStatus);
        // A separate connection with pooling off reads the row straight from the database,
        // independent of Storage.
        using var connection = new FbConnection(new FbConnectionStringBuilder
        {
            DataSource = _settings.Server, Port = _settings.Port, Database = _settings.Database,
            UserID = _settings.User, Password = _settings.Password, Pooling = false
        }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT PAYLOAD_TEXT FROM PB_APP_STATE WHERE STATE_KEY = 'history'";
        // The stored payload must equal the JSON file's text exactly.
        Assert.Equal(File.ReadAllText(JsonPath("history")), command.ExecuteScalar() as string);
    }

    [Fact]
    public void Save_and_load_go_through_the_database_while_the_json_file_is_only_a_backup()
    {
        Storage.ConfigureFirebird(_settings);
        Storage.Save("playlist", new List<Track> { new() { Path = "/music/a.mp3", Title = "A" }, new() { Path = "/music/b.mp3", Title = "B" } });
        // Even with Firebird active, Save still writes the JSON file.
        Assert.Contains("/music/b.mp3", File.ReadAllText(JsonPath("playlist")));

        // Editing the file behind Storage's back has no effect on Load, which shows the database
        // is what gets read.
        File.WriteAllText(JsonPath("playlist"), "[{\"Path\":\"/music/edited.mp3\"}]");

        Assert.Equal(new[] { "/music/a.mp3", "/music/b.mp3" }, Storage.Load<List<Track>>("playlist").Select(t => t.Path));
    }

    [Fact]
    public void Disabling_firebird_writes_the_database_states_back_to_json_and_storage_reads_json()
    {
        Storage.ConfigureFirebird(_settings);
        Storage.Save("playlist", new List<Track> { new() { Path = "/music/db.mp3" } });
        // The file is emptied while Firebird is active, so only the database still holds db.mp3.
        File.WriteAllText(JsonPath("playlist"), "[]");

        Storage.ConfigureFirebird(With(s => s.Enabled = false));

        Assert.False(Storage.FirebirdActive);
        Assert.Equal("JSON station storage · Firebird disabled", Storage.DatabaseStatus);
        // Disabling wrote the row back over the "[]" file, and from then on Load reads JSON
        // directly, as the next edit shows.
        Assert.Equal("/music/db.mp3", Assert.Single(Storage.Load<List<Track>>("playlist")).Path);
        File.WriteAllText(JsonPath("playlist"), "[{\"Path\":\"/music/json.mp3\"}]");
        Assert.Equal("/music/json.mp3", Assert.Single(Storage.Load<List<Track>>("playlist")).Path);

        Storage.Save("playlist", new List<Track> { new() { Path = "/music/saved-while-off.mp3" } });
        Storage.ConfigureFirebird(_settings);   // on again: the state saved while it was off is copied over the older row
        Assert.Equal("/music/saved-while-off.mp3", Assert.Single(Storage.Load<List<Track>>("playlist")).Path);
    }

    [Fact]
    public void Test_connection_refuses_an_empty_server_name_and_a_wrong_password()
    {
        // A whitespace server name is refused with this message.
        var empty = Assert.Throws<InvalidOperationException>(() => Storage.TestFirebirdConnection(With(s => s.Server = " ")));
        Assert.Equal("Enter the Firebird server name or IP address.", empty.Message);

        // The first call creates the database, so with CreateDatabaseIfMissing off the next
        // failure can only come from the wrong password.
        Storage.TestFirebirdConnection(_settings); // creates the database
        var wrong = Assert.Throws<InvalidOperationException>(() => Storage.TestFirebirdConnection(With(s => { s.Password = "wrong"; s.CreateDatabaseIfMissing = false; })));
        Assert.StartsWith("Could not connect to Firebird. Check that the Firebird Server service is running", wrong.Message);
        Assert.IsType<FbException>(wrong.InnerException);
    }

    [Fact]
    public void Configure_at_a_port_where_no_server_listens_throws_and_leaves_storage_on_json()
    {
        // Port 0 lets the system pick a free port; stopping the listener leaves nothing listening
        // there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var ex = Assert.Throws<InvalidOperationException>(() => Storage.ConfigureFirebird(With(s => s.Port = closedPort)));

        Assert.StartsWith("Could not connect or create the Firebird database.", ex.Message);
        Assert.False(Storage.FirebirdActive);
        Assert.StartsWith("JSON station storage", Storage.DatabaseStatus);
    }
}
