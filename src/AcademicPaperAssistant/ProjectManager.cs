/*
 * Stores paper projects, their section checkpoints, a per-project message log and proposal-report
 * projects in one SQLite file under the user's local application data folder. The static
 * constructor creates the folder and tables before any other member runs. It adds columns that an
 * older Projects table lacks, then rebuilds Memories without its foreign key if it still has one.
 * Each public method opens its own connection from the same connection string and runs
 * parameterized SQL, so only DeleteProjectAsync groups statements in a transaction. Projects rows
 * hold raw text fields, while proposal projects keep their template, configs and export info as
 * JSON that is serialized on save and deserialized on read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant;

public class ProjectManager
{
    /// <summary>
    /// Recomputed on every access and resolves to
    /// &lt;LocalApplicationData&gt;/AcademicPaperAssistant/data.db; InitializeDatabase creates the
    /// folder, and SQLite creates the file on first open.
    /// </summary>
    private static string DbPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
        "AcademicPaperAssistant", "data.db");

    private static string ConnectionString => $"Data Source={DbPath}";

    /// <summary>
    /// Runs once, before the first use of any static member. If InitializeDatabase throws, the
    /// runtime wraps the error in a TypeInitializationException, and every later call into this
    /// class fails the same way.
    /// </summary>
    static ProjectManager()
    {
        InitializeDatabase();
    }

    private static void InitializeDatabase()
    {
        try
        {
            // The path always has a directory part here, so the null-forgiving operator below only
            // silences the compiler.
            var dbDir = Path.GetDirectoryName(DbPath);
            if (!Directory.Exists(dbDir))
            {
                Directory.CreateDirectory(dbDir!);
            }

            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText =
                @"
                    CREATE TABLE IF NOT EXISTS Projects (
                        Id TEXT PRIMARY KEY,
                        Title TEXT,
                        Discipline TEXT,
                        Difficulty TEXT,
                        CurrentStage TEXT,
                        Status TEXT,
                        TopicData TEXT,
                        ProposalData TEXT,
                        OutlineData TEXT,
                        TotalProgress REAL,
                        CreateTime TEXT,
                        LastUpdateTime TEXT
                    );
                    -- 检查并添加缺失的列 (针对旧版本数据库)
                    PRAGMA table_info(Projects);";
                
                // Case-insensitive because SQLite treats column names that way, so "discipline"
                // counts as present for "Discipline".
                var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The reader is disposed before the ALTER statements run, because the same command
                // object is reused for them.
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) existingColumns.Add(reader.GetString(1));
                }

                // Only these seven columns are added when missing; Id, Title, Status, CreateTime
                // and LastUpdateTime must already exist in an older table.
                var requiredColumns = new[] { "Discipline", "Difficulty", "CurrentStage", "TopicData", "ProposalData", "OutlineData", "TotalProgress" };
                foreach (var col in requiredColumns)
                {
                    if (!existingColumns.Contains(col))
                    {
                        // TotalProgress is the one numeric column, matching the REAL type in the
                        // CREATE statement above; every other added column is TEXT.
                        var type = (col == "TotalProgress") ? "REAL" : "TEXT";
                        // The column name is interpolated rather than bound, since SQLite cannot
                        // take identifiers as parameters; it always comes from the fixed array
                        // above.
                        command.CommandText = $"ALTER TABLE Projects ADD COLUMN {col} {type};";
                        command.ExecuteNonQuery();
                    }
                }

                // Checkpoints references Projects, while Memories and ProposalProjects are created
                // with no foreign key. New files therefore never need the rebuild in
                // MigrateDatabase.
                command.CommandText =
                @"
                    CREATE TABLE IF NOT EXISTS Checkpoints (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ProjectId TEXT,
                        SectionTitle TEXT,
                        Content TEXT,
                        Status TEXT,
                        OrderIndex INTEGER,
                        FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
                    );
                    CREATE TABLE IF NOT EXISTS Memories (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ProjectId TEXT,
                        Role TEXT,
                        Content TEXT,
                        Timestamp TEXT
                    );
                    CREATE TABLE IF NOT EXISTS ProposalProjects (
                        Id TEXT PRIMARY KEY,
                        TopicId TEXT,
                        TopicTitle TEXT,
                        CreatedTime TEXT,
                        LastModifiedTime TEXT,
                        CurrentStep INTEGER,
                        TemplateJson TEXT,
                        ContentConfigsJson TEXT,
                        GeneratedContent TEXT,
                        EditedContent TEXT,
                        ExportJson TEXT
                    )";
                
                // MigrateDatabase opens a second connection while this one is still open; SQLite
                // allows several connections to the same file.
                command.ExecuteNonQuery();

                // 执行数据库迁移：修复 Memories 表的旧外键约束
                MigrateDatabase();
            }
        }
        catch (Exception)
        {
            // Rethrowing here makes a failed setup surface as a TypeInitializationException from
            // the static constructor.
            throw;
        }
    }

    private static void MigrateDatabase()
    {
        // Any error during the rebuild is swallowed, so startup goes on with the Memories table
        // unchanged.
        try
        {
            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                
                // Reads the stored CREATE text of Memories. ExecuteScalar yields null when the
                // table is absent, which becomes an empty string and skips the rebuild.
                command.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name='Memories'";
                var memorySql = command.ExecuteScalar()?.ToString() ?? "";

                // A plain text test on the stored DDL. Once the table has been rebuilt without the
                // clause, this branch no longer runs for that file.
                if (memorySql.Contains("FOREIGN KEY"))
                {
                    // Copy-and-rename rebuild: foreign keys are switched off so the DROP cannot
                    // trip constraints, INSERT OR IGNORE keeps the existing Ids, and the renamed
                    // table has no foreign key.
                    command.CommandText = @"
                        PRAGMA foreign_keys=off;
                        CREATE TABLE IF NOT EXISTS Memories_new (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            ProjectId TEXT,
                            Role TEXT,
                            Content TEXT,
                            Timestamp TEXT
                        );
                        INSERT OR IGNORE INTO Memories_new (Id, ProjectId, Role, Content, Timestamp)
                        SELECT Id, ProjectId, Role, Content, Timestamp FROM Memories;
                        DROP TABLE IF EXISTS Memories;
                        ALTER TABLE Memories_new RENAME TO Memories;
                        PRAGMA foreign_keys=on;";
                    command.ExecuteNonQuery();
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Upserts a whole row keyed by Id, so every column is overwritten from the object and null
    /// strings become SQL NULL. Throws ArgumentException for a null project or an empty Id.
    /// </summary>
    public static async Task SaveProjectAsync(PaperProject project)
    {
        if (project == null || string.IsNullOrEmpty(project.Id))
            throw new ArgumentException("项目信息不完整或ID为空");

        using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
        @"
            INSERT OR REPLACE INTO Projects (Id, Title, Discipline, Difficulty, CurrentStage, Status, TopicData, ProposalData, OutlineData, TotalProgress, CreateTime, LastUpdateTime)
            VALUES ($id, $title, $discipline, $difficulty, $currentStage, $status, $topicData, $proposalData, $outline, $progress, $createTime, $updateTime)";
        
        command.Parameters.AddWithValue("$id", project.Id);
        command.Parameters.AddWithValue("$title", project.Title ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$discipline", project.Discipline ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$difficulty", project.Difficulty ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$currentStage", project.CurrentStage ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$status", project.Status ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$topicData", project.TopicData ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$proposalData", project.ProposalData ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$outline", project.OutlineData ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$progress", project.TotalProgress);
        // Round-trip "o" text starts with year, month and day, so the string ORDER BY in
        // GetAllProjectsAsync follows time order while the stored offsets agree.
        command.Parameters.AddWithValue("$createTime", project.CreateTime.ToString("o"));
        // LastUpdateTime is always the save time; any value already on the object is ignored.
        command.Parameters.AddWithValue("$updateTime", DateTime.Now.ToString("o"));

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns every project, newest update first. NULL text columns map to null and a NULL
    /// TotalProgress maps to 0, which covers the placeholder rows AddMemoryAsync inserts.
    /// CreateTime and LastUpdateTime must be non-null text, or GetString throws.
    /// </summary>
    public static async Task<List<PaperProject>> GetAllProjectsAsync()
    {
        var projects = new List<PaperProject>();
        using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, Title, Discipline, Difficulty, CurrentStage, Status, TopicData, ProposalData, OutlineData, TotalProgress, CreateTime, LastUpdateTime FROM Projects ORDER BY LastUpdateTime DESC";
        
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            projects.Add(new PaperProject
            {
                Id = reader.GetString(0),
                Title = reader.IsDBNull(1) ? null : reader.GetString(1),
                Discipline = reader.IsDBNull(2) ? null : reader.GetString(2),
                Difficulty = reader.IsDBNull(3) ? null : reader.GetString(3),
                CurrentStage = reader.IsDBNull(4) ? null : reader.GetString(4),
                Status = reader.IsDBNull(5) ? null : reader.GetString(5),
                TopicData = reader.IsDBNull(6) ? null : reader.GetString(6),
                ProposalData = reader.IsDBNull(7) ? null : reader.GetString(7),
                OutlineData = reader.IsDBNull(8) ? null : reader.GetString(8),
                TotalProgress = reader.IsDBNull(9) ? 0 : reader.GetDouble(9),
                CreateTime = DateTime.Parse(reader.GetString(10)),
                LastUpdateTime = DateTime.Parse(reader.GetString(11))
            });
        }
        return projects;
    }

    /// <summary>
    /// Upserts by the pair (ProjectId, SectionTitle), not by Id. changes() counts the rows touched
    /// by the UPDATE, and the INSERT runs only when that is 0. For example, the first call for
    /// section "Intro" inserts a row, and a second call updates it. If duplicate rows share the
    /// pair, all of them are updated.
    /// </summary>
    public static async Task UpdateCheckpointAsync(TaskCheckpoint cp)
    {
        using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
        @"
            UPDATE Checkpoints SET Content = $content, Status = $status, OrderIndex = $idx
            WHERE ProjectId = $pid AND SectionTitle = $title;
            INSERT INTO Checkpoints (ProjectId, SectionTitle, Content, Status, OrderIndex)
            SELECT $pid, $title, $content, $status, $idx WHERE changes() = 0";
        
        command.Parameters.AddWithValue("$pid", cp.ProjectId);
        command.Parameters.AddWithValue("$title", cp.SectionTitle);
        // A null Content is stored as an empty string, never as NULL.
        command.Parameters.AddWithValue("$content", cp.Content ?? "");
        command.Parameters.AddWithValue("$status", cp.Status);
        command.Parameters.AddWithValue("$idx", cp.OrderIndex);

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Appends one message to a project's log. SQLite error 19 is a constraint failure; on it, the
    /// method inserts a placeholder project with an empty title and retries once. Every exception
    /// is swallowed, so callers never learn that a write failed.
    /// </summary>
    public static async Task AddMemoryAsync(string projectId, string role, string content)
    {
        try 
        {
            using (var connection = new SqliteConnection(ConnectionString))
            {
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = "INSERT INTO Memories (ProjectId, Role, Content, Timestamp) VALUES ($pid, $role, $content, $time)";
                command.Parameters.AddWithValue("$pid", projectId);
                command.Parameters.AddWithValue("$role", role);
                command.Parameters.AddWithValue("$content", content);
                command.Parameters.AddWithValue("$time", DateTime.Now.ToString("o"));
                
                try 
                {
                    await command.ExecuteNonQueryAsync();
                }
                catch (SqliteException ex) when (ex.SqliteErrorCode == 19) 
                {
                    // INSERT OR IGNORE leaves an existing project row untouched; only a missing Id
                    // gets the placeholder.
                    command.CommandText = "INSERT OR IGNORE INTO Projects (Id, Title, CreateTime, LastUpdateTime) VALUES ($pid, '', $time, $time)";
                    // Parameters are cleared because the placeholder statement binds only $pid and
                    // $time.
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("$pid", projectId);
                    command.Parameters.AddWithValue("$time", DateTime.Now.ToString("o"));
                    await command.ExecuteNonQueryAsync();

                    // Rebinds the original insert. The timestamp is taken again, so it can be
                    // slightly later than the failed attempt's value.
                    command.Parameters.Clear();
                    command.CommandText = "INSERT INTO Memories (ProjectId, Role, Content, Timestamp) VALUES ($pid, $role, $content, $time)";
                    command.Parameters.AddWithValue("$pid", projectId);
                    command.Parameters.AddWithValue("$role", role);
                    command.Parameters.AddWithValue("$content", content);
                    command.Parameters.AddWithValue("$time", DateTime.Now.ToString("o"));
                    await command.ExecuteNonQueryAsync();
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Reads the newest `limit` rows by Id, then reverses them so the result runs oldest to newest.
    /// For example, with Ids 1 to 15 and limit 10, it reads 15 down to 6 and returns 6 through 15.
    /// Each entry is "role: content". A negative limit means no bound in SQLite.
    /// </summary>
    public static async Task<List<string>> GetContextAsync(string projectId, int limit = 10)
    {
        var history = new List<string>();
        using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT Role, Content FROM Memories WHERE ProjectId = $pid ORDER BY Id DESC LIMIT $limit";
        command.Parameters.AddWithValue("$pid", projectId);
        command.Parameters.AddWithValue("$limit", limit);

        using (var reader = await command.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                history.Add($"{reader.GetString(0)}: {reader.GetString(1)}");
            }
        }
        history.Reverse();
        return history;
    }

    /// <summary>
    /// Returns null when no row has this Id. Otherwise it maps the columns the same way as
    /// GetAllProjectsAsync.
    /// </summary>
    public static async Task<PaperProject> GetProjectByIdAsync(string id)
    {
        using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, Title, Discipline, Difficulty, CurrentStage, Status, TopicData, ProposalData, OutlineData, TotalProgress, CreateTime, LastUpdateTime FROM Projects WHERE Id = $id";
        command.Parameters.AddWithValue("$id", id);

        using (var reader = await command.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                return new PaperProject
                {
                    Id = reader.GetString(0),
                    Title = reader.IsDBNull(1) ? null : reader.GetString(1),
                    Discipline = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Difficulty = reader.IsDBNull(3) ? null : reader.GetString(3),
                    CurrentStage = reader.IsDBNull(4) ? null : reader.GetString(4),
                    Status = reader.IsDBNull(5) ? null : reader.GetString(5),
                    TopicData = reader.IsDBNull(6) ? null : reader.GetString(6),
                    ProposalData = reader.IsDBNull(7) ? null : reader.GetString(7),
                    OutlineData = reader.IsDBNull(8) ? null : reader.GetString(8),
                    TotalProgress = reader.IsDBNull(9) ? 0 : reader.GetDouble(9),
                    CreateTime = DateTime.Parse(reader.GetString(10)),
                    LastUpdateTime = DateTime.Parse(reader.GetString(11))
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Percent of this project's checkpoints whose Status is exactly 'Completed' (case-sensitive).
    /// For example, 3 completed out of 4 gives 75. A project with no checkpoints gives 0 rather
    /// than a division by zero.
    /// </summary>
    public static async Task<double> GetProjectProgressAsync(string projectId)
    {
        using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT 
                COUNT(*) as total,
                SUM(CASE WHEN Status = 'Completed' THEN 1 ELSE 0 END) as completed
            FROM Checkpoints 
            WHERE ProjectId = $pid";
        command.Parameters.AddWithValue("$pid", projectId);

        using (var reader = await command.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                var total = reader.GetInt32(0);
                // SUM over zero rows is NULL, while COUNT(*) is 0, hence the null check before the
                // zero-total return.
                var completed = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                if (total == 0) return 0;
                return (double)completed / total * 100;
            }
        }
        // An aggregate without GROUP BY always yields one row, so this fallback is reached only if
        // that row is missing.
        return 0;
    }

    /// <summary>
    /// Upserts by Id like SaveProjectAsync, and LastModifiedTime is always the save time. Template
    /// and Export are stored as JSON, or NULL when absent. An empty or null ContentConfigs is
    /// stored as NULL, which the readers turn back into an empty list.
    /// </summary>
    public static async Task SaveProposalProjectAsync(ProposalProject project)
    {
        if (project == null || string.IsNullOrEmpty(project.Id))
            throw new ArgumentException("开题报告项目信息不完整");

        using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
        @"
            INSERT OR REPLACE INTO ProposalProjects 
            (Id, TopicId, TopicTitle, CreatedTime, LastModifiedTime, CurrentStep, TemplateJson, ContentConfigsJson, GeneratedContent, EditedContent, ExportJson)
            VALUES ($id, $topicId, $topicTitle, $createdTime, $lastModifiedTime, $currentStep, $templateJson, $contentConfigsJson, $generatedContent, $editedContent, $exportJson)";
        
        command.Parameters.AddWithValue("$id", project.Id);
        command.Parameters.AddWithValue("$topicId", project.TopicId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$topicTitle", project.TopicTitle ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$createdTime", project.CreatedTime.ToString("o"));
        command.Parameters.AddWithValue("$lastModifiedTime", DateTime.Now.ToString("o"));
        command.Parameters.AddWithValue("$currentStep", project.CurrentStep);
        command.Parameters.AddWithValue("$templateJson", project.Template != null ? JsonSerializer.Serialize(project.Template) : (object)DBNull.Value);
        command.Parameters.AddWithValue("$contentConfigsJson", project.ContentConfigs != null && project.ContentConfigs.Count > 0 ? JsonSerializer.Serialize(project.ContentConfigs) : (object)DBNull.Value);
        command.Parameters.AddWithValue("$generatedContent", project.GeneratedContent ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$editedContent", project.EditedContent ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$exportJson", project.Export != null ? JsonSerializer.Serialize(project.Export) : (object)DBNull.Value);

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns null when the Id is unknown. ContentConfigs is never null after a read: both a NULL
    /// column and JSON "null" become an empty list. Template and Export can still be null.
    /// CurrentStep must be non-NULL, or GetInt32 throws.
    /// </summary>
    public static async Task<ProposalProject> GetProposalProjectByIdAsync(string id)
    {
        using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, TopicId, TopicTitle, CreatedTime, LastModifiedTime, CurrentStep, TemplateJson, ContentConfigsJson, GeneratedContent, EditedContent, ExportJson FROM ProposalProjects WHERE Id = $id";
        command.Parameters.AddWithValue("$id", id);

        using (var reader = await command.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                return new ProposalProject
                {
                    Id = reader.GetString(0),
                    TopicId = reader.IsDBNull(1) ? null : reader.GetString(1),
                    TopicTitle = reader.IsDBNull(2) ? null : reader.GetString(2),
                    CreatedTime = DateTime.Parse(reader.GetString(3)),
                    LastModifiedTime = DateTime.Parse(reader.GetString(4)),
                    CurrentStep = reader.GetInt32(5),
                    Template = reader.IsDBNull(6) ? null : JsonSerializer.Deserialize<TemplateInfo>(reader.GetString(6)),
                    ContentConfigs = reader.IsDBNull(7) ? new List<ContentConfigItem>() : JsonSerializer.Deserialize<List<ContentConfigItem>>(reader.GetString(7)) ?? new List<ContentConfigItem>(),
                    GeneratedContent = reader.IsDBNull(8) ? null : reader.GetString(8),
                    EditedContent = reader.IsDBNull(9) ? null : reader.GetString(9),
                    Export = reader.IsDBNull(10) ? null : JsonSerializer.Deserialize<ExportInfo>(reader.GetString(10))
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Same row mapping as GetProposalProjectByIdAsync, for all rows ordered by the last-modified
    /// text, most recent first.
    /// </summary>
    public static async Task<List<ProposalProject>> GetAllProposalProjectsAsync()
    {
        var projects = new List<ProposalProject>();
        using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, TopicId, TopicTitle, CreatedTime, LastModifiedTime, CurrentStep, TemplateJson, ContentConfigsJson, GeneratedContent, EditedContent, ExportJson FROM ProposalProjects ORDER BY LastModifiedTime DESC";
        
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            projects.Add(new ProposalProject
            {
                Id = reader.GetString(0),
                TopicId = reader.IsDBNull(1) ? null : reader.GetString(1),
                TopicTitle = reader.IsDBNull(2) ? null : reader.GetString(2),
                CreatedTime = DateTime.Parse(reader.GetString(3)),
                LastModifiedTime = DateTime.Parse(reader.GetString(4)),
                CurrentStep = reader.GetInt32(5),
                Template = reader.IsDBNull(6) ? null : JsonSerializer.Deserialize<TemplateInfo>(reader.GetString(6)),
                ContentConfigs = reader.IsDBNull(7) ? new List<ContentConfigItem>() : JsonSerializer.Deserialize<List<ContentConfigItem>>(reader.GetString(7)) ?? new List<ContentConfigItem>(),
                GeneratedContent = reader.IsDBNull(8) ? null : reader.GetString(8),
                EditedContent = reader.IsDBNull(9) ? null : reader.GetString(9),
                Export = reader.IsDBNull(10) ? null : JsonSerializer.Deserialize<ExportInfo>(reader.GetString(10))
            });
        }
        return projects;
    }

    /// <summary>
    /// Deletes everything keyed to this id in one transaction: checkpoints, log messages, the
    /// project row, and a proposal project that shares the id. Any failure rolls all four deletes
    /// back and rethrows. Checkpoints go before Projects, so no checkpoint ever points at a deleted
    /// project.
    /// </summary>
    public static async Task DeleteProjectAsync(string id)
    {
        using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        
        using var command = connection.CreateCommand();
        using var transaction = connection.BeginTransaction();
        command.Transaction = transaction;
        try
        {
            command.CommandText = "DELETE FROM Checkpoints WHERE ProjectId = $id";
            command.Parameters.Clear(); 
            // Bound once; the same command runs all four statements, so each one reuses this $id
            // value.
            command.Parameters.AddWithValue("$id", id);
            await command.ExecuteNonQueryAsync();

            command.CommandText = "DELETE FROM Memories WHERE ProjectId = $id";
            await command.ExecuteNonQueryAsync();

            command.CommandText = "DELETE FROM Projects WHERE Id = $id";
            await command.ExecuteNonQueryAsync();
            
            command.CommandText = "DELETE FROM ProposalProjects WHERE Id = $id";
            await command.ExecuteNonQueryAsync();

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Removes only the proposal row; paper projects, checkpoints and log messages with the same id
    /// stay. An unknown id deletes nothing and raises no error.
    /// </summary>
    public static async Task DeleteProposalProjectAsync(string id)
    {
        using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM ProposalProjects WHERE Id = $id";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }
}
