using System.IO.Compression;
using System.Text;
using System.Text.Json;
using QuadeNo.ProjectFile;

namespace QuadeNo.Tests;

public class ProjectArchiveRepositoryTests
{
    private static readonly byte[] s_doc1 = Encoding.UTF8.GetBytes("doc-1");
    private static readonly byte[] s_doc2 = Encoding.UTF8.GetBytes("doc-2");

    private static async Task<ProjectArchiveRepository> NewArchive(string name = "book.xlsx")
    {
        IProjectArchiveRepository repo = new ProjectArchiveRepository();
        repo.SetFilePath(Path.Combine(TestEnvironment.NewFolder(), name));
        await repo.UpdateDocumentAsync(s_doc1);
        return (ProjectArchiveRepository)repo;
    }

    private static FileVersion Version(int number, string name) => new() { VersionNumber = number, Name = name, CreatedAt = DateTime.Now, ChangeCount = number };

    [Fact]
    public async Task VersionsAreSavedListedReadRenamedAndDeleted()
    {
        var repo = await NewArchive();
        Assert.Equal(("IOSH", 2), (repo.ProductCode, repo.FormatVersion));
        Assert.EndsWith("book.iosh", repo.ArchivePath);

        var v1 = Version(1, "first");
        await repo.SaveVersionAsync(v1, """{"cells":1}""");
        var v2 = Version(2, "second");
        await repo.SaveVersionAsync(v2, """{"cells":2}""");
        var v3 = Version(3, "same as second");
        await repo.SaveVersionAsync(v3, """{"cells":2}""");
        Assert.Equal((1, 2, 3), (v1.Id, v2.Id, v3.Id));

        Assert.Equal(["same as second", "second", "first"], (await repo.GetAllVersionsAsync()).Select(v => v.Name));
        var latest = await repo.GetLatestVersionAsync();
        Assert.Equal((3, """{"cells":2}"""), (latest!.Id, latest.SnapshotJson));
        Assert.Equal("""{"cells":1}""", (await repo.GetVersionAsync(1)).SnapshotJson);
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.GetVersionAsync(99));

        await repo.RenameVersionAsync(1, "renamed");
        await repo.DeleteVersionAsync(2);
        Assert.Equal(["same as second", "renamed"], (await repo.GetAllVersionsAsync()).Select(v => v.Name));
        Assert.Equal("""{"cells":2}""", (await repo.GetVersionAsync(3)).SnapshotJson);

        var reopened = new ProjectArchiveRepository();
        reopened.SetFilePath(repo.ArchivePath!);
        var v4 = Version(4, "after reopen");
        await reopened.SaveVersionAsync(v4, "{}");
        Assert.Equal(4, v4.Id);
    }

    [Fact]
    public async Task DocumentBinariesChangeLogAndJsonEntries()
    {
        var repo = await NewArchive("deck.pptx");
        Assert.Equal("INSS", repo.ProductCode);
        Assert.Equal(s_doc1, await repo.GetDocumentAsync());
        await repo.UpdateDocumentAsync(s_doc2);
        Assert.Equal(s_doc2, await repo.GetDocumentAsync());
        repo.SetFileContext("_primary");
        Assert.Equal(s_doc2, await repo.GetDocumentAsync());
        repo.SetFileContext(null);

        var version = Version(1, "v1");
        await repo.SaveVersionAsync(version, "{}");
        Assert.Null(await repo.GetVersionBinaryAsync(version.Id));
        await repo.SaveVersionBinaryAsync(version.Id, s_doc1);
        Assert.Equal(s_doc1, await repo.GetVersionBinaryAsync(version.Id));

        Assert.Null(await repo.GetChangeLogAsync());
        await repo.UpdateChangeLogAsync(Encoding.UTF8.GetBytes("[1]"));
        Assert.Equal("[1]", Encoding.UTF8.GetString((await repo.GetChangeLogAsync())!));

        await repo.WriteJsonEntryAsync("meta/notes.json", new Dictionary<string, int> { ["a"] = 1 });
        Assert.Equal(1, (await repo.ReadJsonEntryAsync<Dictionary<string, int>>("meta/notes.json"))!["a"]);
        Assert.Null(await repo.ReadJsonEntryAsync<Dictionary<string, int>>("meta/missing.json"));
    }

    [Fact]
    public async Task MultiFileProjectsKeepFilesAndPerFileVersions()
    {
        var repo = await NewArchive();
        repo.AddFile("f2", "second.xlsx", s_doc2);
        repo.AddFile("f3", "third.xlsx", s_doc2);
        Assert.Throws<InvalidOperationException>(() => repo.AddFile("bad", "~$lock.xlsx", s_doc2));
        Assert.Equal(["_primary", "f2", "f3"], repo.GetAllFiles().Select(f => f.FileId));

        repo.SetFileContext("f2");
        Assert.Equal(s_doc2, await repo.GetDocumentAsync());
        await repo.SaveVersionAsync(Version(1, "f2 v1"), "{}");
        repo.SetFileContext(null);
        Assert.Empty(await repo.GetAllVersionsAsync());
        Assert.Equal(1, repo.GetAllFiles().Single(f => f.FileId == "f2").VersionCount);

        repo.SetPrimaryFile("f2");
        repo.RenameFileInProject("f3", "renamed.xlsx");
        repo.RemoveFile("_primary");
        var files = repo.GetAllFiles();
        Assert.Equal([("f2", "second.xlsx", 0, true), ("f3", "renamed.xlsx", 1, false)],
            files.Select(f => (f.FileId, f.FileName, f.Order, f.IsPrimary)));

        var manifest = await repo.ReadJsonEntryAsync<ArchiveManifest>("manifest.json");
        manifest!.Files.Single(f => f.FileId == "f3").FileName = "~temp.xlsx";
        await repo.WriteJsonEntryAsync("manifest.json", manifest);
        Assert.Single(repo.GetAllFiles());
        repo.CleanupInvalidFiles();
        manifest = await repo.ReadJsonEntryAsync<ArchiveManifest>("manifest.json");
        Assert.Equal(["f2"], manifest!.Files.Select(f => f.FileId));
    }

    [Fact]
    public async Task AnOlderSingleFileArchiveIsMigratedOnTheFirstAddedFile()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "old.iosd");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            void Write(string name, string text)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
            Write("manifest.json", JsonSerializer.Serialize(new ArchiveManifest { FormatVersion = 1, Versions = [new() { Id = 1, VersionNumber = 1, Name = "legacy" }] }));
            Write("document.docx", "legacy-doc");
            Write("versions/1.json", "{\"legacy\":true}");
        }
        var repo = new ProjectArchiveRepository();
        repo.SetFilePath(path);
        Assert.Equal((1, "IOSD"), (repo.FormatVersion, repo.ProductCode));
        Assert.Empty(repo.GetAllFiles());

        repo.AddFile("n1", "new.docx", s_doc2);

        Assert.Equal(2, repo.FormatVersion);
        var migrated = repo.GetAllFiles()[0];
        Assert.Equal(("old.docx", true, 1), (migrated.FileName, migrated.IsPrimary, migrated.VersionCount));
        repo.SetFileContext(migrated.FileId);
        Assert.Equal("legacy-doc", Encoding.UTF8.GetString((await repo.GetDocumentAsync())!));
        Assert.Equal("{\"legacy\":true}", (await repo.GetLatestVersionAsync())!.SnapshotJson);
    }
}

public class TabManagerTests
{
    private sealed class Tab : IDocumentTab
    {
        public bool IsActive { get; set; }
        public bool IsProjectFile => ProjectPath != null;
        public string ProjectPath { get; init; } = null!;
        public string FilePath { get; init; } = "";
        public string ProjectFileId { get; init; } = "";
    }

    [Fact]
    public async Task TabsOpenSwitchAndCloseWithHooksAndEvents()
    {
        var log = new List<string>();
        ITabManager<Tab> manager = new TabManager<Tab>(() => "BIZ", () => new Tab { FilePath = "new.xlsx" });
        manager.TabChanged += (_, e) => log.Add($"{e.Reason} {(e.PreviousTab as Tab)?.FilePath}>{(e.CurrentTab as Tab)?.FilePath}");
        manager.OnBeforeTabSwitch = t => { log.Add("before " + t.FilePath); return Task.CompletedTask; };
        manager.OnAfterTabSwitch = t => { log.Add("after " + t.FilePath); return Task.CompletedTask; };

        Assert.Equal("new.xlsx", manager.CreateTab().FilePath);
        var a = await manager.AddAndActivateTabAsync(new Tab { FilePath = "a.xlsx" });
        var b = await manager.AddAndActivateTabAsync(new Tab { FilePath = "b.xlsx" });
        Assert.Equal((false, true), (a.IsActive, b.IsActive));
        await manager.SwitchToTabAsync(a);
        Assert.Same(a, manager.ActiveTab);
        await manager.CloseTabAsync(b);
        await manager.CloseTabAsync(a);

        Assert.Equal(
        [
            "Opened >a.xlsx", "after a.xlsx", "before a.xlsx", "Opened >b.xlsx", "after b.xlsx",
            "before b.xlsx", "Switched b.xlsx>a.xlsx", "after a.xlsx",
            "Closed b.xlsx>a.xlsx", "Closed a.xlsx>",
        ], log);
        Assert.False(manager.HasOpenFiles);
        Assert.Null(manager.ActiveTab);
    }

    [Fact]
    public async Task ClosingAProjectClosesItsTabsOnly()
    {
        var manager = new TabManager<Tab>(() => "BIZ", () => new Tab());
        var other = await manager.AddAndActivateTabAsync(new Tab { FilePath = "x.xlsx" });
        await manager.AddAndActivateTabAsync(new Tab { ProjectPath = @"C:\p\plan.iosh", ProjectFileId = "f1", FilePath = "a.xlsx" });
        await manager.AddAndActivateTabAsync(new Tab { ProjectPath = @"c:\P\PLAN.iosh", ProjectFileId = "f2", FilePath = "b.xlsx" });
        var reasons = new List<TabChangeReason>();
        manager.TabChanged += (_, e) => reasons.Add(e.Reason);

        await manager.CloseProjectAsync();

        Assert.Equal([other], manager.Tabs);
        Assert.Same(other, manager.ActiveTab);
        Assert.Equal(TabChangeReason.ProjectClosed, reasons[^1]);
        await manager.CloseProjectAsync();
        Assert.Single(manager.Tabs);
    }

    [Fact]
    public async Task TheFreePlanAllowsOneFileAndTabsAreFoundByPathAndId()
    {
        var free = new TabManager<Tab>(() => "free", () => new Tab());
        Assert.True(free.CanAddMoreFiles(0));
        Assert.False(free.CanAddMoreFiles(1));
        Assert.False(free.IsMultiFileEnabled());
        var biz = new TabManager<Tab>(() => "BIZ", () => new Tab());
        Assert.True(biz.CanAddMoreFiles(5) && biz.IsMultiFileEnabled());

        var tab = await biz.AddAndActivateTabAsync(new Tab { ProjectPath = "/p/plan.iosh", ProjectFileId = "F1", FilePath = "/p/A.xlsx" });
        Assert.Same(tab, biz.FindTabByFilePath("/P/a.xlsx"));
        Assert.Same(tab, biz.FindTabByProjectPath("/p/PLAN.iosh"));
        Assert.Same(tab, biz.FindTabByProjectFileId("/p/plan.iosh", "f1"));
        Assert.Null(biz.FindTabByProjectFileId("/p/plan.iosh", "f2"));
    }
}
