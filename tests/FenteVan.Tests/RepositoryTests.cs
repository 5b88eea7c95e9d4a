/*
 * Round-trips tasks, credentials, settings and logs through Repo against a fresh database from
 * TestData, and checks what the schema's foreign keys do on delete. Each test saves through the
 * repository's insert, update and set methods and reads back through its get methods. Each
 * assertion therefore covers both directions of a column's mapping, including the JSON schedule,
 * the error settings and the encrypted passwords.
 */
using FenteVan.Core.Models;
using FenteVan.Core.Services;
using Xunit;

namespace FenteVan.Tests;

public class RepositoryTests : TestData
{
    [Fact]
    public void TaskList_NewTaskReadsAsNeverRunWithNoFiles()
    {
        var task = AddTask(@"C:\in", @"C:\out", t => t.Schedule = new ScheduleConfig { Type = ScheduleType.EveryMinutes, IntervalMinutes = 5 });

        // A new task reads as never run, with no files copied and no last-run time.
        var listed = Assert.Single(Repo.GetAllTasks());
        Assert.Equal(task.Id, listed.Id);
        Assert.Equal(RunStatus.Never, listed.LastRunStatus);
        Assert.Equal(0, listed.LastRunFilesCopied);
        Assert.Null(listed.LastRun);
        Assert.Equal("Every 5 minutes", listed.Schedule.ToHumanString());
        // An interval schedule yields a next run time.
        Assert.NotNull(listed.Schedule.ComputeNextRun());
    }

    [Fact]
    public void EditTask_EveryFieldIsStoredAndReadBack()
    {
        var credId = Repo.InsertCredential(new Credential { Name = "svc", Username = "u", EncryptedPassword = CredentialService.EncryptPassword("p") });
        var task = AddTask(@"\\srv\in", @"D:\out");

        task.Name                    = "renamed";
        task.Operation               = FileOperation.Move;
        task.SourceCredentialId      = credId;
        task.ConflictRule            = ConflictRule.RenameWithSuffix;
        task.FileFilter              = "*.csv, *.txt";
        task.OnlyNewFiles            = false;
        task.IsEnabled               = false;
        // This reads back as "Weekly on Mon, Fri at 07:15", with the days abbreviated and the hour
        // and minute padded to two digits.
        task.Schedule                = new ScheduleConfig { Type = ScheduleType.Weekly, Hour = 7, Minute = 15, Days = new() { DayOfWeek.Monday, DayOfWeek.Friday } };
        task.ErrorConfig             = new ErrorConfig { EnableRetry = true, RetryDelayMinutes = 9, MaxRetries = 4, SendAlertEmail = true, FailureThreshold = FailureThreshold.AnyFailed };
        // UpdateTask raises the config version by exactly one.
        var versionBefore = Repo.GetConfigVersion();
        Repo.UpdateTask(task);

        var read = Repo.GetTask(task.Id)!;
        Assert.Equal(("renamed", FileOperation.Move, ConflictRule.RenameWithSuffix, "*.csv, *.txt", false, false),
                     (read.Name, read.Operation, read.ConflictRule, read.FileFilter, read.OnlyNewFiles, read.IsEnabled));
        Assert.Equal(credId, read.SourceCredentialId);
        // The credential's name is read back with the task, although only its id was saved.
        Assert.Equal("svc", read.SourceCredentialName);
        Assert.Equal("Weekly on Mon, Fri at 07:15", read.Schedule.ToHumanString());
        Assert.Equal((true, 9, 4, true, FailureThreshold.AnyFailed),
                     (read.ErrorConfig.EnableRetry, read.ErrorConfig.RetryDelayMinutes, read.ErrorConfig.MaxRetries, read.ErrorConfig.SendAlertEmail, read.ErrorConfig.FailureThreshold));
        Assert.Equal(versionBefore + 1, Repo.GetConfigVersion());
    }

    [Fact]
    public void DeleteTask_RemovesItsLogsAndHistory()
    {
        var task = AddTask("a", "b");
        var other = AddTask("c", "d");
        Repo.AddLogEntry(new LogEntry { TaskId = task.Id,  RunId = "run00001", Timestamp = DateTime.UtcNow, Message = "x" });
        Repo.AddLogEntry(new LogEntry { TaskId = other.Id, RunId = "run00002", Timestamp = DateTime.UtcNow, Message = "y" });
        // Adds one run_history row for the task about to be deleted.
        Repo.RecordRunOutcome(task.Id, DateTime.UtcNow, true, false, 1, null);

        // logs and run_history reference tasks with ON DELETE CASCADE, and CreateConnection turns
        // foreign keys on. The task's log and history rows therefore go with it, while the other
        // task's rows stay.
        Repo.DeleteTask(task.Id);

        Assert.Null(Repo.GetTask(task.Id));
        // The other task's log survives the delete.
        Assert.Equal("y", Assert.Single(Repo.GetLogs()).Message);
        Assert.Equal(0, Assert.Single(Repo.GetTaskStatusRows(DateTime.UtcNow)).Runs24h);
    }

    [Fact]
    public void Credentials_AddEditKeepingPasswordAndDelete()
    {
        var cred = new Credential { Name = "share", Username = "bob", Domain = "CORP" };
        // SetPassword stores the password encrypted, and GetPassword decrypts it.
        CredentialService.SetPassword(cred, "s3cret");
        cred.Id = Repo.InsertCredential(cred);
        var task = AddTask(@"\\srv\in", "out", t => t.DestinationCredentialId = cred.Id);

        var stored = Repo.GetCredential(cred.Id)!;
        // The stored bytes differ from the plain UTF-8 password.
        Assert.NotEqual("s3cret"u8.ToArray(), stored.EncryptedPassword);
        Assert.Equal("s3cret", CredentialService.GetPassword(stored));
        // FullUsername joins domain and user with a backslash; with Domain null it is just the
        // user name.
        Assert.Equal(@"CORP\bob", stored.FullUsername);

        // CredentialEditForm leaves EncryptedPassword alone when the password box is blank.
        stored.Username = "alice";
        stored.Domain = null;
        // The row read back still holds EncryptedPassword, so updating it keeps the old password.
        Repo.UpdateCredential(stored);
        var edited = Assert.Single(Repo.GetAllCredentials());
        Assert.Equal("alice", edited.FullUsername);
        Assert.Equal("s3cret", CredentialService.GetPassword(edited));

        // Tasks reference credentials with ON DELETE SET NULL, so the task stays and loses only
        // its credential id.
        Repo.DeleteCredential(cred.Id);
        Assert.Empty(Repo.GetAllCredentials());
        Assert.Null(Repo.GetTask(task.Id)!.DestinationCredentialId);
    }

    [Fact]
    public void Settings_SmtpPasswordIsKeptClearedOrReplaced()
    {
        var config = new SmtpConfig { Host = "mail.local", Port = 2525, UseSsl = false, Username = "me", FromAddress = "f@x.test" };
        // The second argument is the password.
        Repo.SetSmtpConfig(config, "first");
        Repo.SetAlertEmail("admin@x.test");
        Repo.SetSetting("log_retention_days", "30");

        // Passing null keeps the password already stored.
        Repo.SetSmtpConfig(config, null);
        var read = Repo.GetSmtpConfig();
        Assert.Equal(("mail.local", 2525, false, "me", "f@x.test", "first"),
                     (read.Host, read.Port, read.UseSsl, read.Username, read.FromAddress, read.Password));
        Assert.Equal("admin@x.test", Repo.GetAlertEmail());
        Assert.Equal("30", Repo.GetSetting("log_retention_days"));
        // The password is kept under smtp_password_enc, and what is stored there is not the plain
        // text.
        Assert.NotEqual("first", Repo.GetSetting("smtp_password_enc"));

        Repo.SetSmtpConfig(config, "second");
        Assert.Equal("second", Repo.GetSmtpConfig().Password);

        // Unlike null, an empty string clears the password.
        Repo.SetSmtpConfig(config, "");
        Assert.Equal("", Repo.GetSmtpConfig().Password);
    }

    [Fact]
    public void Logs_FilterByTaskDatesAndLevelThenClear()
    {
        var a = AddTask("a", "b");
        var b = AddTask("c", "d");
        var now = DateTime.UtcNow;
        Repo.AddLogEntries(new[]
        {
            new LogEntry { TaskId = a.Id, RunId = "aaaaaaaa", Timestamp = now,               Level = "Info",  Message = "a-info" },
            new LogEntry { TaskId = a.Id, RunId = "aaaaaaaa", Timestamp = now,               Level = "Error", Message = "a-error" },
            new LogEntry { TaskId = a.Id, RunId = "aaaaaaaa", Timestamp = now.AddDays(-10),  Level = "Info",  Message = "a-old" },
            new LogEntry { TaskId = b.Id, RunId = "bbbbbbbb", Timestamp = now,               Level = "Error", Message = "b-error" },
        });

        // "All" applies no level filter.
        Assert.Equal(4, Repo.GetLogs(level: "All").Count);
        Assert.Equal(new[] { "a-error", "b-error" }, Repo.GetLogs(level: "Error").Select(l => l.Message).OrderBy(m => m));
        // The 10-day-old entry falls outside the 7-day range.
        Assert.Equal(new[] { "a-error", "a-info" }, Repo.GetLogs(a.Id, now.AddDays(-7), now.AddDays(1)).Select(l => l.Message).OrderBy(m => m));
        // Entries come back carrying their task's name.
        Assert.Equal(a.Name, Repo.GetLogs(a.Id).First().TaskName);

        // With an id, only that task's logs are cleared; without one, every log is cleared.
        Repo.ClearLogs(a.Id);
        Assert.Equal("b-error", Assert.Single(Repo.GetLogs()).Message);
        Repo.ClearLogs();
        Assert.Empty(Repo.GetLogs());
    }

    [Fact]
    public void Logs_ViewerDaysAreLocalDaysOutsideUtc()
    {
        var zone = Environment.GetEnvironmentVariable("TZ");
        // Setting TZ and then clearing the cache makes TimeZoneInfo.Local read the new zone on
        // systems that take the local zone from TZ.
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            // Checks that the zone took effect before the rest of the test relies on it.
            Assert.Equal(TimeSpan.FromHours(9), TimeZoneInfo.Local.BaseUtcOffset);
            var task = AddTask("a", "b");
            // Tokyo is UTC+9, so this local midnight is 15:00 UTC on the previous day. The morning
            // entry is then 23:00 UTC and the evening entry 14:00 UTC, both on that earlier UTC
            // date.
            var day = new DateTime(2026, 12, 16, 0, 0, 0, DateTimeKind.Local);
            // Only the morning entry lies in the UTC span the local day covers, which runs from
            // 15:00 UTC before it to 15:00 UTC on it. The query must therefore convert its local
            // bounds rather than read them as UTC.
            Repo.AddLogEntries(new[]
            {
                new LogEntry { TaskId = task.Id, RunId = "aaaaaaaa", Timestamp = day.AddHours(8).ToUniversalTime(),  Message = "that morning" },
                new LogEntry { TaskId = task.Id, RunId = "aaaaaaaa", Timestamp = day.AddHours(-1).ToUniversalTime(), Message = "the evening before" },
            });

            // As LogViewerForm asks: from the From day's midnight to the midnight after the To day.
            Assert.Equal("that morning", Assert.Single(Repo.GetLogs(task.Id, day, day.AddDays(1))).Message);
        }
        finally
        {
            // Restores the zone and clears the cache again, so later tests see the machine's own
            // zone.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
