/*
 * Persists named application state as JSON, always to a per-user file and, when Firebird is
 * enabled and reachable, also to one table row per name. The first call to any public member
 * triggers Initialize, which reads firebird.json and, if enabled, creates the table and copies
 * newer JSON files into it. Load prefers the Firebird row and falls back to the file. Any Firebird
 * error clears _firebirdActive, and only ConfigureFirebird can set it again, so later calls use
 * JSON alone. DatabaseStatus carries readable text about the last outcome.
 */
using System.Data.Common;
using System.IO; using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace BroadcasterPro.Services;
public static class Storage {
    /// <summary>
    /// Used only when writing; reads use default options.
    /// </summary>
    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };
    /// <summary>
    /// Serializes Initialize and ConfigureFirebird so settings and the active flag change together.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Only these keys are copied between files and the table during migration and export; Load and
    /// Save accept any name.
    /// </summary>
    static readonly string[] StateNames = { "app", "encoder", "carts", "schedule", "history", "playlist", "library" };
    static FirebirdSettings _firebird = new();
    static bool _initialized, _firebirdActive;
    static string _databaseStatus = "JSON station storage";

    /// <summary>
    /// Creates the folder on every access, so callers can write into it without checking first.
    /// </summary>
    public static string Dir { get {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrimalBroadcaster");
        Directory.CreateDirectory(path); return path; } }

    /// <summary>
    /// Hands out the result of Clone rather than the stored instance, so changes reach the active
    /// settings only through ConfigureFirebird.
    /// </summary>
    public static FirebirdSettings FirebirdConfiguration { get { EnsureInitialized(); return _firebird.Clone(); } }
    public static bool FirebirdActive { get { EnsureInitialized(); return _firebirdActive; } }
    public static string DatabaseStatus { get { EnsureInitialized(); return _databaseStatus; } }

    /// <summary>
    /// _initialized is set before any work, so a failed Firebird start is not retried here; the
    /// store stays in JSON mode with an error status.
    /// </summary>
    public static void Initialize() {
        lock (Gate) {
            if (_initialized) return;
            _initialized = true;
            _firebird = LoadFirebirdConfiguration();
            if (!_firebird.Enabled) { _databaseStatus = "JSON station storage"; return; }
            // ActivateFirebird sets _firebirdActive only after the schema and migration succeed.
            try { ActivateFirebird(_firebird, true); _databaseStatus = $"Firebird connected · {_firebird.Server}:{_firebird.Port}"; }
            catch (Exception ex) { _firebirdActive = false; _databaseStatus = "Firebird unavailable · using JSON backup: " + ex.Message; }
        }
    }

    /// <summary>
    /// An empty or missing row falls through to the file. The try also covers deserialization, so a
    /// malformed row disables Firebird for the session.
    /// </summary>
    public static T Load<T>(string name) where T : new() {
        EnsureInitialized();
        if (_firebirdActive) {
            try {
                string? json = ReadFirebird(name);
                if (!string.IsNullOrWhiteSpace(json))
                    return JsonSerializer.Deserialize<T>(json) ?? new T();
            } catch (Exception ex) { SetFirebirdError(ex); }
        }
        return LoadJson<T>(name);
    }

    /// <summary>
    /// The file is written first on every save, so it stays a current backup even while Firebird is
    /// active. A failed file write only changes the status and does not stop the database write.
    /// </summary>
    public static void Save<T>(string name, T obj) {
        EnsureInitialized();
        string json = JsonSerializer.Serialize(obj, Opts);
        try { File.WriteAllText(Path.Combine(Dir, name + ".json"), json); } catch (Exception ex) { _databaseStatus = "Could not write station backup: " + ex.Message; }
        if (!_firebirdActive) return;
        // Pooling is off, so each save opens and closes its own physical connection.
        try { using var conn = OpenConnection(_firebird); SaveFirebird(conn, name, json); _databaseStatus = $"Firebird connected · {_firebird.Server}:{_firebird.Port}"; }
        catch (Exception ex) { SetFirebirdError(ex); }
    }

    /// <summary>
    /// Changes no stored state and lets exceptions reach the caller. With CreateDatabaseIfMissing
    /// set, it may create the database file as a side effect.
    /// </summary>
    public static void TestFirebirdConnection(FirebirdSettings settings) {
        Validate(settings);
        using var conn = OpenConnection(settings, settings.CreateDatabaseIfMissing);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM RDB$DATABASE";
        cmd.ExecuteScalar();
    }

    /// <summary>
    /// When enabling, a failure inside ActivateFirebird throws before any field is assigned, so the
    /// previous settings stay in force and are not saved. When disabling, rows are exported to the
    /// files first, so the JSON store resumes with the latest data.
    /// </summary>
    public static void ConfigureFirebird(FirebirdSettings settings) {
        EnsureInitialized();
        // Validation runs even when disabling, so disabled settings still need a server, port,
        // database and user.
        Validate(settings);
        lock (Gate) {
            var updated = settings.Clone();
            if (updated.Enabled) {
                ActivateFirebird(updated, true);
                _firebird = updated;
                _firebirdActive = true;
                _databaseStatus = $"Firebird connected · {updated.Server}:{updated.Port}";
            } else {
                if (_firebirdActive) ExportFirebirdStateToJson(_firebird);
                _firebird = updated;
                _firebirdActive = false;
                _databaseStatus = "JSON station storage · Firebird disabled";
            }
            SaveFirebirdConfiguration(_firebird);
        }
    }

    static void EnsureInitialized() { if (!_initialized) Initialize(); }

    static FirebirdSettings LoadFirebirdConfiguration() {
        // A missing or unreadable file yields default settings without any error.
        try { string path = Path.Combine(Dir, "firebird.json"); if (File.Exists(path)) return JsonSerializer.Deserialize<FirebirdSettings>(File.ReadAllText(path)) ?? new(); } catch { }
        return new FirebirdSettings();
    }

    static void SaveFirebirdConfiguration(FirebirdSettings settings) => File.WriteAllText(Path.Combine(Dir, "firebird.json"), JsonSerializer.Serialize(settings, Opts));

    static void Validate(FirebirdSettings settings) {
        if (string.IsNullOrWhiteSpace(settings.Server)) throw new InvalidOperationException("Enter the Firebird server name or IP address.");
        if (settings.Port is < 1 or > 65535) throw new InvalidOperationException("Firebird port must be between 1 and 65535.");
        if (string.IsNullOrWhiteSpace(settings.Database)) throw new InvalidOperationException("Enter the database file path or server-side alias.");
        if (string.IsNullOrWhiteSpace(settings.User)) throw new InvalidOperationException("Enter the Firebird database user name.");
    }

    /// <summary>
    /// Values are trimmed but the password is used exactly as entered. Pooling=false means no
    /// connections are kept between calls.
    /// </summary>
    static string ConnectionString(FirebirdSettings settings) => new FbConnectionStringBuilder {
        DataSource = settings.Server.Trim(), Port = settings.Port, Database = settings.Database.Trim(),
        UserID = settings.User.Trim(), Password = settings.Password,
        Charset = "UTF8", Dialect = 3, Pooling = false
    }.ToString();

    /// <summary>
    /// On an open failure, the method attempts creation only when asked. It creates with overwrite
    /// false, so an existing database file is never replaced, and then opens a fresh connection.
    /// Both failures are wrapped in InvalidOperationException with guidance text.
    /// </summary>
    static FbConnection OpenConnection(FirebirdSettings settings, bool createIfMissing = false) {
        string connectionString = ConnectionString(settings);
        var connection = new FbConnection(connectionString);
        try { connection.Open(); return connection; } catch (Exception openEx) {
            connection.Dispose();
            if (!createIfMissing) throw new InvalidOperationException("Could not connect to Firebird. Check that the Firebird Server service is running and that the server, port, database path, user, and password are correct.", openEx);
            try { FbConnection.CreateDatabase(connectionString, pageSize: 4096, forcedWrites: true, overwrite: false); connection = new FbConnection(connectionString); connection.Open(); return connection; }
            catch (Exception createEx) { connection.Dispose(); throw new InvalidOperationException("Could not connect or create the Firebird database. The Firebird service account must be able to access the server-side database path.", createEx); }
        }
    }

    static void ActivateFirebird(FirebirdSettings settings, bool migrateJson) {
        using var connection = OpenConnection(settings, settings.CreateDatabaseIfMissing);
        EnsureSchema(connection);
        if (migrateJson) MigrateJsonToFirebird(connection);
        _firebirdActive = true;
    }

    /// <summary>
    /// Checks the system table for PB_APP_STATE and creates it only when absent. UPDATED_AT is what
    /// migration compares against file times.
    /// </summary>
    static void EnsureSchema(FbConnection connection) {
        using (var exists = connection.CreateCommand()) {
            exists.CommandText = "SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = 'PB_APP_STATE'";
            if (Convert.ToInt32(exists.ExecuteScalar()) > 0) return;
        }
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE PB_APP_STATE (" +
            "STATE_KEY VARCHAR(64) NOT NULL PRIMARY KEY, " +
            "PAYLOAD_TEXT BLOB SUB_TYPE TEXT NOT NULL, " +
            "UPDATED_AT TIMESTAMP DEFAULT CURRENT_TIMESTAMP NOT NULL)";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs during activation, after EnsureSchema, so the table exists before any row is read or
    /// written.
    /// </summary>
    static void MigrateJsonToFirebird(FbConnection connection) {
        foreach (string name in StateNames) {
            string path = Path.Combine(Dir, name + ".json");
            if (!File.Exists(path)) continue;
            using var rowAge = connection.CreateCommand();
            rowAge.CommandText = "SELECT DATEDIFF(MILLISECOND, UPDATED_AT, CURRENT_TIMESTAMP) FROM PB_APP_STATE WHERE STATE_KEY = @key";
            rowAge.Parameters.Add("@key", FbDbType.VarChar, 64).Value = name;
            // A row saved after the file wins; a file saved later (while Firebird was off or unreachable) is copied.
            if (rowAge.ExecuteScalar() is { } age and not DBNull && Convert.ToDouble(age) < (DateTime.Now - File.GetLastWriteTime(path)).TotalMilliseconds) continue;
            SaveFirebird(connection, name, File.ReadAllText(path));
        }
    }

    /// <summary>
    /// Uses the active settings and never creates the database.
    /// </summary>
    static string? ReadFirebird(string name) {
        using var connection = OpenConnection(_firebird);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT PAYLOAD_TEXT FROM PB_APP_STATE WHERE STATE_KEY = @key";
        command.Parameters.Add("@key", FbDbType.VarChar, 64).Value = name;
        object? value = command.ExecuteScalar();
        return value is null or DBNull ? null : Convert.ToString(value);
    }

    /// <summary>
    /// UPDATE OR INSERT ... MATCHING turns the call into an upsert on STATE_KEY and refreshes
    /// UPDATED_AT on each save, which keeps the migration age check meaningful.
    /// </summary>
    static void SaveFirebird(FbConnection connection, string name, string json) {
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE OR INSERT INTO PB_APP_STATE (STATE_KEY, PAYLOAD_TEXT, UPDATED_AT) VALUES (@key, @payload, CURRENT_TIMESTAMP) MATCHING (STATE_KEY)";
        command.Parameters.Add("@key", FbDbType.VarChar, 64).Value = name;
        command.Parameters.Add("@payload", FbDbType.Text).Value = json;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only keys that have a row overwrite their file; files for keys without a row are left as
    /// they are.
    /// </summary>
    static void ExportFirebirdStateToJson(FirebirdSettings settings) {
        using var connection = OpenConnection(settings);
        foreach (string name in StateNames) {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT PAYLOAD_TEXT FROM PB_APP_STATE WHERE STATE_KEY = @key";
            command.Parameters.Add("@key", FbDbType.VarChar, 64).Value = name;
            object? value = command.ExecuteScalar();
            if (value is not null and not DBNull) File.WriteAllText(Path.Combine(Dir, name + ".json"), Convert.ToString(value) ?? "{}");
        }
    }

    /// <summary>
    /// A missing file returns new T() and leaves the status unchanged.
    /// </summary>
    static T LoadJson<T>(string name) where T : new() {
        try { string path = Path.Combine(Dir, name + ".json"); if (File.Exists(path)) return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T(); }
        catch (Exception ex) {
            // Keep the unreadable file: the next save would overwrite the only copy of this state.
            string kept = "";
            // Overwrites any older .bad copy. If the copy itself fails, it is ignored and the
            // status text omits the "kept as" part.
            try { File.Copy(Path.Combine(Dir, name + ".json"), Path.Combine(Dir, name + ".json.bad"), true); kept = $" and was kept as {name}.json.bad"; } catch { }
            _databaseStatus = $"JSON station storage · {name}.json could not be read{kept}: " + ex.Message;
        }
        return new T();
    }

    /// <summary>
    /// Clearing the flag sends later Load and Save calls to JSON only until ConfigureFirebird
    /// reactivates Firebird.
    /// </summary>
    static void SetFirebirdError(Exception ex) {
        _firebirdActive = false;
        _databaseStatus = "Firebird connection lost · using JSON backup: " + ex.Message;
    }
}
