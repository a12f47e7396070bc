/*
 * Maps the watcher's tables to one SQLite file through Entity Framework Core and brings that
 * file's schema up to date on startup. EnsureCreatedWithWal must run before other use. It creates
 * the parent directory and lets EnsureCreated build every table for a new file. It then runs
 * UpgradeExistingDatabase, which adds missing columns through AddColumnIfMissing, creates tables
 * that an existing file lacks with raw SQL, and backfills employer status. Only after that does it
 * turn on write-ahead logging. The raw SQL recreates the same unique keys that OnModelCreating
 * declares, so both paths end with the same constraints.
 */
using Microsoft.EntityFrameworkCore;

namespace JobWatcher;

public sealed class WatcherDbContext : DbContext
{
    /// <summary>
    /// Used both in the connection string and to create the containing directory, so the two always
    /// refer to the same file.
    /// </summary>
    private readonly string _dbPath;

    /// <summary>
    /// A null path falls back to WatcherConfig.DbPath.
    /// </summary>
    public WatcherDbContext(string? dbPath = null)
    {
        _dbPath = dbPath ?? WatcherConfig.DbPath;
    }

    public DbSet<SeenPosting> SeenPostings => Set<SeenPosting>();
    public DbSet<RunLog> RunLogs => Set<RunLog>();
    public DbSet<LinkCheck> LinkChecks => Set<LinkCheck>();
    public DbSet<JobEvaluation> JobEvaluations => Set<JobEvaluation>();
    public DbSet<EmployerRecord> Employers => Set<EmployerRecord>();
    public DbSet<SourcePollState> SourcePollStates => Set<SourcePollState>();
    public DbSet<DomainAccessState> DomainAccessStates => Set<DomainAccessState>();
    public DbSet<ApiCall> ApiCalls => Set<ApiCall>();

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        // The connection string carries only the path, so SQLite creates the file on first open if
        // it is missing.
        options.UseSqlite($"Data Source={_dbPath}");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Uniqueness is per source: the same ExternalId under two SourceNames makes two rows,
        // while saving a second row with an existing pair fails in SaveChanges.
        modelBuilder.Entity<SeenPosting>()
            .HasIndex(p => new { p.SourceName, p.ExternalId })
            .IsUnique();

        // At most one link-check row per posting, on the same key as SeenPostings.
        modelBuilder.Entity<LinkCheck>()
            .HasIndex(p => new { p.SourceName, p.ExternalId })
            .IsUnique();

        // Acts as the evaluation cache key: a posting gets a new row only when the resume,
        // content, model or prompt version differs. For example, changing PromptVersion from v1 to
        // v2 keeps the v1 row and adds another.
        modelBuilder.Entity<JobEvaluation>()
            .HasIndex(p => new { p.SourceName, p.ExternalId, p.ResumeHash, p.ContentHash, p.ModelId, p.PromptVersion })
            .IsUnique();

        // Employers are keyed by NormalizedName, so names that normalize alike must share one row.
        modelBuilder.Entity<EmployerRecord>()
            .HasIndex(e => e.NormalizedName)
            .IsUnique();

        modelBuilder.Entity<SourcePollState>()
            .HasIndex(s => s.SourceName)
            .IsUnique();

        // These ApiCall indexes are not unique, so many calls may share one JobEvaluationId or
        // have none.
        modelBuilder.Entity<ApiCall>()
            .HasIndex(c => c.CalledUtc);
        modelBuilder.Entity<ApiCall>()
            .HasIndex(c => c.JobEvaluationId);
        modelBuilder.Entity<DomainAccessState>()
            .HasIndex(s => s.Domain)
            .IsUnique();
    }

    /// <summary>
    /// Ensure the database file exists and switch to WAL so concurrent readers (website)
    /// don't block writers (daemon).
    /// </summary>
    public void EnsureCreatedWithWal()
    {
        // SQLite does not create missing folders, so the directory must exist before the first
        // connection opens.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_dbPath))!);
        // On a new file this builds every table and index from the model. On a file that already
        // has tables it changes nothing, which is why the upgrade step follows.
        Database.EnsureCreated();
        // Runs on every start. Each step checks before acting, so on an up-to-date file it only
        // reads the schema and reruns the employer backfill.
        UpgradeExistingDatabase();
        // Set after the schema work. WAL mode is stored in the file itself, so it stays on for
        // later connections from other processes too.
        Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
    }

    /// <summary>
    /// EnsureCreated() builds the schema for a fresh file, but it does NOT alter a table
    /// that already exists — so columns added after a database was first created are missing.
    /// Add any that are absent and create new tables that don't exist yet.
    /// </summary>
    private void UpgradeExistingDatabase()
    {
        // SQLite refuses to add a NOT NULL column without a non-null default, so each such column
        // carries a DEFAULT, and existing rows take that value, e.g. 0 for RuleScore.
        AddColumnIfMissing("SeenPostings", "Content", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing("SeenPostings", "ContentUpdatedUtc", "TEXT NULL");
        AddColumnIfMissing("SeenPostings", "RuleScore", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing("SeenPostings", "RuleScoreExplanation", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing("SeenPostings", "RuleScoreProfileHash", "TEXT NOT NULL DEFAULT ''");
        // Postings already stored before this column existed all start at stage Discovered.
        AddColumnIfMissing("SeenPostings", "LeadStage", "TEXT NOT NULL DEFAULT 'Discovered'");
        AddColumnIfMissing("SeenPostings", "PreliminaryScore", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing("SeenPostings", "EnrichmentAttempts", "INTEGER NOT NULL DEFAULT 0");
        // RunLogs rows from earlier passes read 0 for these counters, FunnelVersion included.
        AddColumnIfMissing("RunLogs", "LeadsShortlisted", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing("RunLogs", "LeadsEnriched", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing("RunLogs", "LeadsRejected", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing("RunLogs", "FunnelVersion", "INTEGER NOT NULL DEFAULT 0");

        // EF Core will not create tables on a file that already has some, so tables missing from
        // such a file are created here. Their columns must match the entity mapping, with dates
        // stored as TEXT as EF Core does for SQLite.
        Database.ExecuteSqlRaw(
            """
            CREATE TABLE IF NOT EXISTS LinkChecks (
                Id INTEGER NOT NULL CONSTRAINT PK_LinkChecks PRIMARY KEY AUTOINCREMENT,
                SourceName TEXT NOT NULL,
                ExternalId TEXT NOT NULL,
                RequestedUrl TEXT NOT NULL DEFAULT '',
                FinalUrl TEXT NOT NULL DEFAULT '',
                Status TEXT NOT NULL DEFAULT 'Unchecked',
                HttpStatus INTEGER NULL,
                CheckedUtc TEXT NOT NULL,
                NextCheckUtc TEXT NULL,
                ExtractedMarkdown TEXT NOT NULL DEFAULT '',
                ContentHash TEXT NOT NULL DEFAULT '',
                Error TEXT NOT NULL DEFAULT ''
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_LinkChecks_SourceName_ExternalId
                ON LinkChecks (SourceName, ExternalId);
            """);

        Database.ExecuteSqlRaw(
            """
            CREATE TABLE IF NOT EXISTS Employers (
                Id INTEGER NOT NULL CONSTRAINT PK_Employers PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                NormalizedName TEXT NOT NULL,
                WebsiteUrl TEXT NOT NULL DEFAULT '',
                CareersUrl TEXT NOT NULL DEFAULT '',
                Area TEXT NOT NULL DEFAULT '',
                DirectorySources TEXT NOT NULL DEFAULT '',
                Tags TEXT NOT NULL DEFAULT '',
                Evidence TEXT NOT NULL DEFAULT '',
                PriorityScore INTEGER NOT NULL DEFAULT 0,
                Tier TEXT NOT NULL DEFAULT 'C',
                Rationale TEXT NOT NULL DEFAULT '',
                ClassificationModel TEXT NOT NULL DEFAULT '',
                AtsType TEXT NOT NULL DEFAULT '',
                AtsToken TEXT NOT NULL DEFAULT '',
                AtsHost TEXT NOT NULL DEFAULT '',
                AtsSite TEXT NOT NULL DEFAULT '',
                SourceStatus TEXT NOT NULL DEFAULT 'Unresearched',
                LocationEvidence TEXT NOT NULL DEFAULT '',
                AtsValidated INTEGER NOT NULL DEFAULT 0,
                PollEnabled INTEGER NOT NULL DEFAULT 0,
                CurrentPostingCount INTEGER NOT NULL DEFAULT 0,
                RelevantPostingCount INTEGER NOT NULL DEFAULT 0,
                ConsecutiveFailures INTEGER NOT NULL DEFAULT 0,
                FirstDiscoveredUtc TEXT NOT NULL,
                LastDiscoveredUtc TEXT NOT NULL,
                LastEnrichedUtc TEXT NULL,
                LastClassifiedUtc TEXT NULL,
                LastAtsProbeUtc TEXT NULL,
                LastPollUtc TEXT NULL,
                NextPollUtc TEXT NULL,
                LastError TEXT NOT NULL DEFAULT ''
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Employers_NormalizedName
                ON Employers (NormalizedName);
            """);
        // These repeat columns from the CREATE above because CREATE TABLE IF NOT EXISTS leaves an
        // existing Employers table untouched. NextResearchUtc is absent from that CREATE, so this
        // call is what adds it to every Employers table, new or old.
        AddColumnIfMissing("Employers", "AtsHost", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing("Employers", "AtsSite", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing("Employers", "SourceStatus", "TEXT NOT NULL DEFAULT 'Unresearched'");
        AddColumnIfMissing("Employers", "LocationEvidence", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing("Employers", "CurrentPostingCount", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing("Employers", "RelevantPostingCount", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing("Employers", "ConsecutiveFailures", "INTEGER NOT NULL DEFAULT 0");
        AddColumnIfMissing("Employers", "LastPollUtc", "TEXT NULL");
        AddColumnIfMissing("Employers", "NextPollUtc", "TEXT NULL");
        AddColumnIfMissing("Employers", "NextResearchUtc", "TEXT NULL");
        // Derives a status for rows that are still blank or Unresearched, and the first matching
        // WHEN wins. For example, a row with AtsValidated 0, no AtsType and a CareersUrl becomes
        // Careers found. Rows with any other status are left alone. Because this runs on every
        // start, an Unresearched employer that later gains a WebsiteUrl is promoted at the next
        // launch.
        Database.ExecuteSqlRaw(
            """
            UPDATE Employers
            SET SourceStatus = CASE
                WHEN AtsValidated = 1 THEN 'Active'
                WHEN AtsType <> '' THEN 'ATS detected'
                WHEN CareersUrl <> '' THEN 'Careers found'
                WHEN WebsiteUrl <> '' THEN 'Website confirmed'
                ELSE 'Unresearched'
            END
            WHERE SourceStatus = '' OR SourceStatus = 'Unresearched';
            """);

        // The unique index covers the same six columns as the model's cache key, so duplicate
        // evaluations are rejected on either path.
        Database.ExecuteSqlRaw(
            """
            CREATE TABLE IF NOT EXISTS JobEvaluations (
                Id INTEGER NOT NULL CONSTRAINT PK_JobEvaluations PRIMARY KEY AUTOINCREMENT,
                SourceName TEXT NOT NULL,
                ExternalId TEXT NOT NULL,
                Score INTEGER NOT NULL,
                Verdict TEXT NOT NULL DEFAULT '',
                Confidence REAL NOT NULL,
                Summary TEXT NOT NULL DEFAULT '',
                MatchedQualificationsJson TEXT NOT NULL DEFAULT '[]',
                GapsJson TEXT NOT NULL DEFAULT '[]',
                DealbreakersJson TEXT NOT NULL DEFAULT '[]',
                LocationAssessment TEXT NOT NULL DEFAULT '',
                SeniorityAssessment TEXT NOT NULL DEFAULT '',
                DomainFit TEXT NOT NULL DEFAULT '',
                ModelId TEXT NOT NULL DEFAULT '',
                ResumeHash TEXT NOT NULL DEFAULT '',
                ContentHash TEXT NOT NULL DEFAULT '',
                PromptVersion TEXT NOT NULL DEFAULT 'v1',
                PromptTokens INTEGER NOT NULL,
                CompletionTokens INTEGER NOT NULL,
                EvaluatedUtc TEXT NOT NULL,
                RawJson TEXT NOT NULL DEFAULT ''
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_JobEvaluations_CacheKey
                ON JobEvaluations (SourceName, ExternalId, ResumeHash, ContentHash, ModelId, PromptVersion);
            """);

        // One polling-state row per source name, with its failure count starting at 0.
        Database.ExecuteSqlRaw(
            """
            CREATE TABLE IF NOT EXISTS SourcePollStates (
                Id INTEGER NOT NULL CONSTRAINT PK_SourcePollStates PRIMARY KEY AUTOINCREMENT,
                SourceName TEXT NOT NULL,
                LastPollUtc TEXT NULL,
                NextPollUtc TEXT NULL,
                ConsecutiveFailures INTEGER NOT NULL DEFAULT 0,
                LastError TEXT NOT NULL DEFAULT ''
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_SourcePollStates_SourceName
                ON SourcePollStates (SourceName);
            """);

        // Mirrors DomainAccessState, with LastOperation defaulting to empty as in the class.
        Database.ExecuteSqlRaw(
            """
            CREATE TABLE IF NOT EXISTS DomainAccessStates (
                Id INTEGER NOT NULL CONSTRAINT PK_DomainAccessStates PRIMARY KEY AUTOINCREMENT,
                Domain TEXT NOT NULL,
                LastSessionUtc TEXT NULL,
                NextAllowedUtc TEXT NULL,
                LastOperation TEXT NOT NULL DEFAULT ''
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_DomainAccessStates_Domain
                ON DomainAccessStates (Domain);
            """);

        // Cost rows default to zero tokens, zero cost and a CostSource of estimated.
        // JobEvaluationId may be null for calls not tied to an evaluation.
        Database.ExecuteSqlRaw(
            """
            CREATE TABLE IF NOT EXISTS ApiCalls (
                Id INTEGER NOT NULL CONSTRAINT PK_ApiCalls PRIMARY KEY AUTOINCREMENT,
                CalledUtc TEXT NOT NULL,
                Provider TEXT NOT NULL DEFAULT '',
                ModelId TEXT NOT NULL DEFAULT '',
                Purpose TEXT NOT NULL DEFAULT '',
                Reference TEXT NOT NULL DEFAULT '',
                PromptTokens INTEGER NOT NULL DEFAULT 0,
                CompletionTokens INTEGER NOT NULL DEFAULT 0,
                CostUsd REAL NOT NULL DEFAULT 0,
                CostSource TEXT NOT NULL DEFAULT 'estimated',
                JobEvaluationId INTEGER NULL
            );
            CREATE INDEX IF NOT EXISTS IX_ApiCalls_CalledUtc ON ApiCalls (CalledUtc);
            CREATE INDEX IF NOT EXISTS IX_ApiCalls_JobEvaluationId ON ApiCalls (JobEvaluationId);
            """);
    }

    private void AddColumnIfMissing(string table, string column, string sqlType)
    {
        // Opens the context's connection so the raw ADO.NET commands below can run on it. It is
        // not closed here.
        Database.OpenConnection();
        using var cmd = Database.GetDbConnection().CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table});";
        using var reader = cmd.ExecuteReader();
        var exists = false;
        while (reader.Read())
        {
            // Column 1 of each table_info row is the column name, and the match ignores case as
            // SQLite column names do.
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                exists = true;
                break;
            }
        }
        reader.Close();

        if (!exists)
        {
            using var alter = Database.GetDbConnection().CreateCommand();
            // The new column is appended at the end of the table, and sqlType carries its type,
            // nullability and default together.
            alter.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {sqlType};";
            alter.ExecuteNonQuery();
        }
    }
}
