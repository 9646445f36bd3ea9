#nullable enable
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace TradeAssistant.Core;

public sealed record Migration(int Number, string Sql)
{
    /// <summary>
    /// Line endings are folded to LF before hashing, so the same SQL saved with CRLF or LF gives
    /// the same uppercase hex SHA-256, which Migrate compares with the value stored when the step
    /// was applied.
    /// </summary>
    public string Hash
    {
        get
        {
            var normalized = Sql.Replace("\r\n", "\n").Replace("\r", "\n");
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        }
    }
}

public sealed class Database : IDisposable
{
    /// <summary>
    /// Position matters: Migrate requires entry i to carry Number i+1, and a database at
    /// user_version n is taken to have applied exactly the first n entries.
    /// </summary>
    public static readonly Migration[] Migrations = new[]
    {
        new Migration(1,"""
        CREATE TABLE workspace_state(key TEXT PRIMARY KEY, value TEXT NOT NULL, saved_utc TEXT NOT NULL);
        CREATE TABLE app_metadata(key TEXT PRIMARY KEY, value TEXT NOT NULL);
        """),
        new Migration(2,"""
        CREATE TABLE version_records(id TEXT PRIMARY KEY, kind TEXT NOT NULL CHECK(kind IN ('file','rule','template')), logical_key TEXT NOT NULL, version INTEGER NOT NULL CHECK(version>0), content TEXT NOT NULL, sha256 TEXT NOT NULL, created_utc TEXT NOT NULL, UNIQUE(kind,logical_key,version));
        CREATE TRIGGER immutable_versions_update BEFORE UPDATE ON version_records BEGIN SELECT RAISE(ABORT,'历史版本不可覆盖'); END;
        CREATE TRIGGER immutable_versions_delete BEFORE DELETE ON version_records BEGIN SELECT RAISE(ABORT,'历史版本不可删除'); END;
        CREATE TABLE entity_version_refs(entity_id TEXT NOT NULL, version_id TEXT NOT NULL REFERENCES version_records(id), PRIMARY KEY(entity_id,version_id));
        CREATE TRIGGER immutable_refs_update BEFORE UPDATE ON entity_version_refs BEGIN SELECT RAISE(ABORT,'历史引用不可修改'); END;
        CREATE TRIGGER immutable_refs_delete BEFORE DELETE ON entity_version_refs BEGIN SELECT RAISE(ABORT,'历史引用不可删除'); END;
        """),
        new Migration(3,"""
        CREATE TABLE workflow_node_versions(node_key TEXT NOT NULL, version INTEGER NOT NULL CHECK(version>0), created_utc TEXT NOT NULL, PRIMARY KEY(node_key,version));
        CREATE TABLE recheck_queue(entity_id TEXT NOT NULL, node_key TEXT NOT NULL, node_version INTEGER NOT NULL, status TEXT NOT NULL DEFAULT 'pending' CHECK(status IN ('pending','complete')), created_utc TEXT NOT NULL, PRIMARY KEY(entity_id,node_key,node_version), FOREIGN KEY(node_key,node_version) REFERENCES workflow_node_versions(node_key,version));
        CREATE INDEX recheck_status ON recheck_queue(status);
        """),
        EnterpriseMigrations.Users,
        EnterpriseMigrations.Enterprise,
        EnterpriseMigrations.Banking,
        MasterMigration.Schema,
        OrderMigration.Schema,
        GuidanceMigration.Schema,
        PricingMigration.Schema,
        DocumentMigration.Schema,
        ExtendedDocumentMigration.Schema,
        BaselineMigration.Schema,
        FulfillmentMigration.Schema,
        InspectionMigration.Schema,
        ShipmentMigration.Schema,
        CustomsMigration.Schema,
        SmartMigration.Schema,
        CommunicationMigration.Schema,
        SpecMigration.Schema,
        MaterialMigration.Schema,
        UnitMigration.Schema,
        PricingExperienceMigration.Schema,
        FreightMigration.Schema,
        LoadingMigration.Schema,
        MatchingMigration.Schema,
        NegotiationMigration.Schema,
        ContractBusinessMigration.Schema,
        ReadinessMigration.Schema,
        BetaMigration.Schema,
        SupplierCatalogMigration.Schema
    };

    public SqliteConnection Connection { get; }
    /// <summary>
    /// Set only while a Write delegate runs, so that commands issued inside it join the same
    /// transaction.
    /// </summary>
    private SqliteTransaction? activeTransaction;
    /// <summary>
    /// True during Compose, so that nested Write calls reuse the outer transaction instead of
    /// opening their own.
    /// </summary>
    private bool composing;

    public Database(string path)
    {
        // With pooling off, Dispose releases the file handle instead of keeping the connection in
        // a pool.
        Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
        Connection.Open();
        // Foreign keys must be enabled on every new connection, and busy_timeout makes a locked
        // file wait up to 5000 ms before failing.
        Execute("PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;");
    }

    /// <summary>
    /// WAL journaling with FULL sync is applied only when this is called, not by the constructor.
    /// </summary>
    public void ConfigureWrites() => Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;");
    public long SchemaVersion => Convert.ToInt64(Scalar("PRAGMA user_version") ?? 0);

    public void Migrate(string recoveryDirectory, IReadOnlyList<Migration> migrations = null!)
    {
        migrations ??= Migrations;
        var current = SchemaVersion;
        // A file whose user_version is higher than the number of known migrations is rejected, so
        // an older build never writes to a newer schema.
        if (current > migrations.Count) throw new InvalidDataException("数据库版本比软件新，请使用新版软件，禁止降级覆盖。");
        for (var i = 0; i < migrations.Count; i++) if (migrations[i].Number != i + 1) throw new InvalidDataException("Migration 编号必须连续。");
        if (current > 0)
        {
            // The row count must match user_version before hashes are compared; for example,
            // user_version 3 with only two recorded rows stops here.
            if (Convert.ToInt64(Scalar("SELECT COUNT(*) FROM schema_migrations")) != current) throw new InvalidDataException("数据库迁移记录不一致。");
            foreach (var applied in migrations.Take((int)current)) if ((string?)Scalar("SELECT sha256 FROM schema_migrations WHERE version=$v", ("$v", applied.Number)) != applied.Hash) throw new InvalidDataException("已应用 Migration 的校验值发生变化，已停止升级。");
        }
        // Even when nothing is pending, the integrity check still runs before the database is
        // used.
        if (current == migrations.Count) { CheckIntegrity(); return; }
        CheckIntegrity();
        // A fresh database (user_version 0) gets no backup, because there is nothing to save yet.
        if (current > 0)
        {
            Directory.CreateDirectory(recoveryDirectory);
            Snapshot(Path.Combine(recoveryDirectory, $"pre-migration-v{current}-{Guid.NewGuid():N}.db"));
        }
        // All pending steps, their records and the user_version change share one transaction, so a
        // failure leaves the old version in place; Dispose rolls back if Commit was not reached.
        var t = Connection.BeginTransaction();
        try
        {
            Execute("CREATE TABLE IF NOT EXISTS schema_migrations(version INTEGER PRIMARY KEY, sha256 TEXT NOT NULL, applied_utc TEXT NOT NULL)", t);
            // Skip(current) resumes after the applied steps; for example, user_version 3 with five
            // migrations runs steps 4 and 5.
            foreach (var m in migrations.Skip((int)current))
            {
                Execute(m.Sql, t);
                Execute("INSERT INTO schema_migrations VALUES($v,$h,$t)", t, ("$v", m.Number), ("$h", m.Hash), ("$t", DateTime.UtcNow.ToString("O")));
                Execute($"PRAGMA user_version={m.Number}", t);
            }
            t.Commit();
            CheckIntegrity();
        }
        finally { t.Dispose(); }
    }

    public void CheckIntegrity()
    {
        // integrity_check returns the single row "ok" only when the file is sound.
        if ((string?)Scalar("PRAGMA integrity_check") != "ok") throw new InvalidDataException("数据库完整性检查失败，已停止写入。");
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "PRAGMA foreign_key_check";
        using var result = cmd.ExecuteReader();
        // foreign_key_check returns one row for each broken reference, so any row at all means
        // failure.
        if (result.Read()) throw new InvalidDataException("数据库关联完整性检查失败。");
    }

    public void Snapshot(string destination)
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = destination, Pooling = false };
        using var target = new SqliteConnection(builder.ToString());
        target.Open();
        // Copies the whole open database, committed state included, into the target file through
        // the SQLite online backup API.
        Connection.BackupDatabase(target);
    }

    public void SaveState(string key, string value)
    {
        using var t = Connection.BeginTransaction();
        // This is an upsert: an existing key keeps its row, and both value and saved_utc are
        // replaced.
        Execute("INSERT INTO workspace_state VALUES($k,$v,$t) ON CONFLICT(key) DO UPDATE SET value=excluded.value,saved_utc=excluded.saved_utc", t, ("$k", key), ("$v", value), ("$t", DateTime.UtcNow.ToString("O")));
        t.Commit();
    }
    public string? ReadState(string key) => (string?)Scalar("SELECT value FROM workspace_state WHERE key=$k", ("$k", key));
    public string AddVersion(string kind, string key, string content)
    {
        using var t = Connection.BeginTransaction();
        var id = Guid.NewGuid().ToString("N");
        // An aggregate SELECT yields one row even when no rows match, so the first version of a
        // key is COALESCE(NULL,0)+1 = 1, and existing versions 1 and 2 give 3;
        // UNIQUE(kind,logical_key,version) rejects a clashing number.
        Execute("INSERT INTO version_records SELECT $id,$kind,$key,COALESCE(MAX(version),0)+1,$content,$hash,$time FROM version_records WHERE kind=$kind AND logical_key=$key", t, ("$id", id), ("$kind", kind), ("$key", key), ("$content", content), ("$hash", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)))), ("$time", DateTime.UtcNow.ToString("O")));
        t.Commit();
        return id;
    }
    public void AddNodeAndQueueMissing(string key, int version)
    {
        using var t = Connection.BeginTransaction();
        // The node version row has to exist before queue rows that reference it, because of the
        // foreign key from recheck_queue.
        Execute("INSERT OR IGNORE INTO workflow_node_versions VALUES($k,$v,$t)", t, ("$k", key), ("$v", version), ("$t", DateTime.UtcNow.ToString("O")));
        // Each distinct entity that has any version reference gets a pending recheck for this node
        // version; rows already queued are kept as they are because of the primary key and OR
        // IGNORE.
        Execute("INSERT OR IGNORE INTO recheck_queue(entity_id,node_key,node_version,created_utc) SELECT DISTINCT entity_id,$k,$v,$t FROM entity_version_refs", t, ("$k", key), ("$v", version), ("$t", DateTime.UtcNow.ToString("O")));
        t.Commit();
    }
    public object? Scalar(string sql, params (string, object?)[] parameters)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        // Microsoft.Data.Sqlite requires a command to name the connection's open transaction, so
        // each helper attaches activeTransaction.
        cmd.Transaction = activeTransaction;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteScalar();
    }

    internal T Compose<T>(Func<T> work)
    {
        // A Compose cannot start inside another Compose or inside an open Write.
        if (composing || activeTransaction is not null) throw new InvalidOperationException("已有组合写入正在进行。");
        composing = true;
        try { return Write(work); }
        finally { composing = false; }
    }

    internal T Write<T>(Func<T> work)
    {
        // Inside a Compose, nested writes run directly in the outer transaction, so all of them
        // commit or roll back together.
        if (composing && activeTransaction is not null) return work();
        using var transaction = Connection.BeginTransaction();
        activeTransaction = transaction;
        try
        {
            // If work throws, Commit is skipped and disposing the transaction rolls it back.
            var result = work(); transaction.Commit(); return result;
        }
        finally { activeTransaction = null; }
    }

    internal List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] parameters)
    {
        using var c = Connection.CreateCommand();
        c.CommandText = sql;
        c.Transaction = activeTransaction;
        foreach (var (name, value) in parameters) c.Parameters.AddWithValue(name, value);
        using var r = c.ExecuteReader();
        var values = new List<T>();
        while (r.Read()) values.Add(map(r));
        return values;
    }

    public int Execute(string sql, params (string, object?)[] parameters)
        => Execute(sql, activeTransaction, parameters);

    private int Execute(string sql, SqliteTransaction? transaction, params (string, object?)[] parameters)
    {
        using var c = Connection.CreateCommand();
        c.CommandText = sql;
        c.Transaction = transaction;
        foreach (var (name, value) in parameters) c.Parameters.AddWithValue(name, value);
        return c.ExecuteNonQuery();
    }

    public void Dispose() => Connection.Dispose();
}
