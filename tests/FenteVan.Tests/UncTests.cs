/*
 * Tests UNC access through the net stub. The constructor writes a net-accounts file listing which
 * user and password each share server accepts, then creates the matching local folder holding one
 * file. The tests copy from the share with good and wrong stored credentials, check the error
 * codes TestConnection reports, clear a conflicting session, and extract server and share from
 * paths.
 */
using FenteVan.Core.Models;
using FenteVan.Core.Services;
using Xunit;

namespace FenteVan.Tests;

/// <summary>
/// UNC shares through stubs/net.exe (on PATH, as the README's test command puts it): with
/// MONO_IOMAP=all, \\server\share is the local folder /server/share.
/// </summary>
public class UncTests : TestData
{
    /// <summary>
    /// A random server name makes the root-level share folder unique to this test.
    /// </summary>
    private readonly string _server = "fv" + Guid.NewGuid().ToString("N").Substring(0, 8);
    private string Share => $@"\\{_server}\share";

    public UncTests()
    {
        var stubs = Path.Combine(Root, "stubs");
        Directory.CreateDirectory(stubs);
        Environment.SetEnvironmentVariable("FENTEVAN_STUBS_DIR", stubs);
        // Each line pairs a server with an accepted account and password; a domain account is
        // written with the domain, a backslash and the user name.
        File.WriteAllText(Path.Combine(stubs, "net-accounts"), $"\\\\{_server} CORP\\bob s3cret\n\\\\{_server} alice pw2\n");
        Directory.CreateDirectory($"/{_server}/share/in");
        File.WriteAllText($"/{_server}/share/in/a.txt", "a");
    }

    public override void Dispose()
    {
        // The share folder lives outside Root, so it is removed here before the base class deletes
        // Root.
        Directory.Delete("/" + _server, recursive: true);
        base.Dispose();
    }

    private Credential Cred(string user, string? domain, string password)
    {
        var cred = new Credential { Name = user, Username = user, Domain = domain };
        // The password is set through CredentialService before the credential is inserted, not
        // assigned to a field directly.
        CredentialService.SetPassword(cred, password);
        cred.Id = Repo.InsertCredential(cred);
        return cred;
    }

    [Fact]
    public async Task RunNow_FromAShareAsAStoredCredential()
    {
        var good = AddTask(Share + @"\in", Path.Combine(Root, "out"), t => t.SourceCredentialId = Cred("bob", "CORP", "s3cret").Id);
        var wrong = AddTask(Share + @"\in", Path.Combine(Root, "out2"), t => t.SourceCredentialId = Cred("bob", "CORP", "nope").Id);
        // One service instance runs both tasks, so the empty session file afterwards covers both
        // runs.
        var service = new FileOperationService(Repo, new UncConnectionManager());

        var result = await service.ExecuteAsync(good);
        Assert.Equal((RunStatus.Success, 1), (result.Status, result.FilesCopied));
        Assert.Equal("a", File.ReadAllText(Path.Combine(Root, "out", "a.txt")));
        var failed = await service.ExecuteAsync(wrong);
        Assert.Equal(RunStatus.Failed, failed.Status);
        // The wrong password makes the run fail, with code 1326 in its summary.
        Assert.Contains("1326", failed.Summary);
        // Each run closed its session again.
        Assert.Equal("", File.ReadAllText(Path.Combine(Root, "stubs", "net-sessions")));
    }

    [Fact]
    public void TestConnection_ReportsWindowsErrorsAndClearsA1219Conflict()
    {
        var bob = Cred("bob", "CORP", "s3cret");
        // Null means the connection test passed. A local path with no credential also passes.
        Assert.Null(UncConnectionManager.TestConnection(Share + @"\in", bob));
        Assert.Null(UncConnectionManager.TestConnection(Path.Combine(Root, "data"), null));
        Assert.Contains("1326", UncConnectionManager.TestConnection(Share, Cred("bob", "CORP", "bad")));
        // A share name that does not exist on the server reports code 67.
        Assert.Contains("67", UncConnectionManager.TestConnection($@"\\{_server}\nope", bob));

        // This second manager stays connected to the share as a different user until the test
        // ends. That makes the next test with the first credential report 1219.
        using var other = new UncConnectionManager();
        other.Connect(Share, Cred("alice", null, "pw2"));
        Assert.Contains("1219", UncConnectionManager.TestConnection(Share, bob));

        // The method returns a description of each step. The step that deletes the share's
        // connection must report OK, and after it the first credential connects again.
        var steps = UncConnectionManager.TryClearConflictingSession(Share + @"\in");
        Assert.Contains(steps, s => s.StartsWith($@"net use {Share} /delete: OK"));
        Assert.Null(UncConnectionManager.TestConnection(Share, bob));
    }

    [Theory]
    [InlineData(@"\\srv\share\dir\sub", @"\\srv\share")]
    [InlineData(@"\\srv\share", @"\\srv\share")]
    [InlineData(@"\\srv", null)]
    [InlineData(@"C:\data", null)]
    public void ExtractServerShare_TakesServerAndShare(string path, string? expected)
    {
        // Only a path with both a server and a share gives a result, and anything beyond the share
        // is dropped. A bare server or a drive path gives null.
        Assert.Equal(expected, UncConnectionManager.ExtractServerShare(path));
    }
}
