using QuadeNo.UI.Reference;

namespace QuadeNo.Tests;

public class ReferencePanelViewModelTests
{
    private static string Source(params string[] names)
    {
        var dir = TestEnvironment.NewFolder();
        foreach (var name in names)
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, name);
        }
        return dir;
    }

    private static (ReferencePanelViewModel Vm, string Root) OpenProject()
    {
        var root = Path.Combine(TestEnvironment.NewFolder(), "references");
        var vm = new ReferencePanelViewModel { ReferencesDirectory = root };
        vm.EnsureReferencesDirectory();
        return (vm, root);
    }

    private static string Names(IEnumerable<ReferenceTreeNode> nodes)
        => string.Join(",", nodes.Select(n => n.IsFolder ? $"{n.Name}[{Names(n.Children)}]" : n.Name));

    [Fact]
    public async Task FilesAndFoldersAreAddedCreatedRenamedMovedAndDeletedOnDisk()
    {
        var (vm, root) = OpenProject();
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        var src = Source("a.xlsx", "notes.txt", "set/b.docx", "set/deep/c.pdf", "set/skip.exe");

        await vm.AddFilesAsync(null, [Path.Combine(src, "a.xlsx"), Path.Combine(src, "notes.txt")]);
        await vm.AddFilesAsync(null, [Path.Combine(src, "a.xlsx")]);
        await vm.AddFolderAsync(null, Path.Combine(src, "set"));
        Assert.Equal("set[deep[c.pdf],b.docx],a (2).xlsx,a.xlsx", Names(vm.RootNodes));
        Assert.Equal("4 files", vm.MaterialCountText);
        Assert.Contains(nameof(vm.MaterialCountText), changed);

        Assert.True(vm.CreateFolder(null, "Budget"));
        Assert.False(vm.CreateFolder(null, "Budget"));
        Assert.False(vm.CreateFolder(null, "bad/name"));
        var a = vm.RootNodes.Single(n => n.Name == "a.xlsx");
        Assert.True(vm.RenameNode(a, "plan.xlsx"));
        Assert.False(vm.RenameNode(vm.RootNodes.Single(n => n.Name == "plan.xlsx"), "a (2).xlsx"));

        var budget = vm.RootNodes.Single(n => n.Name == "Budget");
        Assert.True(vm.MoveNode(vm.RootNodes.Single(n => n.Name == "plan.xlsx"), budget));
        var set = vm.RootNodes.Single(n => n.Name == "set");
        Assert.False(vm.MoveNode(set, set.Children.Single(n => n.Name == "deep")));
        Assert.True(vm.MoveNode(vm.RootNodes.Single(n => n.Name == "set").Children.Single(n => n.Name == "b.docx"), null));
        vm.DeleteNode(vm.RootNodes.Single(n => n.Name == "set"));

        Assert.Equal("Budget[plan.xlsx],a (2).xlsx,b.docx", Names(vm.RootNodes));
        Assert.True(File.Exists(Path.Combine(root, "Budget", "plan.xlsx")));
        Assert.False(Directory.Exists(Path.Combine(root, "set")));
        Assert.Equal("3 files", vm.MaterialCountText);
    }

    [Fact]
    public async Task CheckingAFolderCascadesAndTheCheckedSetFollowsMoves()
    {
        var (vm, root) = OpenProject();
        await vm.AddFolderAsync(null, Path.Combine(Source("set/b.docx", "set/c.pdf"), "set"));
        var set = vm.RootNodes[0];

        set.IsChecked = true;
        vm.NotifyCheckedChanged();
        Assert.All(set.Children, c => Assert.True(c.IsChecked));
        Assert.Equal([Path.Combine(root, "set", "b.docx"), Path.Combine(root, "set", "c.pdf")], vm.CheckedFilePaths);

        set.Children[0].IsChecked = false;
        vm.NotifyCheckedChanged();
        Assert.Null(set.IsChecked);
        Assert.Equal([Path.Combine(root, "set", "c.pdf")], vm.CheckedFilePaths);

        vm.RenameNode(set, "renamed");
        Assert.Equal([Path.Combine(root, "renamed", "c.pdf")], vm.CheckedFilePaths);
        Assert.Null(vm.RootNodes[0].IsChecked);

        vm.DeleteNode(vm.RootNodes[0].Children.Single(n => n.Name == "c.pdf"));
        Assert.Empty(vm.CheckedFilePaths);
    }

    [Fact]
    public async Task TheFilterKeepsMatchesAndTheirFolders()
    {
        var (vm, _) = OpenProject();
        await vm.AddFolderAsync(null, Path.Combine(Source("set/Budget.xlsx", "set/other.pdf"), "set"));
        await vm.AddFilesAsync(null, [Path.Combine(Source("memo.docx"), "memo.docx")]);

        vm.ApplyFilter("BUDGET");
        Assert.Equal("set[Budget.xlsx]", Names(vm.RootNodes));
        vm.ApplyFilter("nothing");
        Assert.Empty(vm.RootNodes);
        vm.ApplyFilter("");
        Assert.Equal("set[Budget.xlsx,other.pdf],memo.docx", Names(vm.RootNodes));
    }

    [Fact]
    public async Task WithoutAProjectNothingIsAddedAndUnsupportedFilesAreRefused()
    {
        var vm = new ReferencePanelViewModel();
        Assert.False(vm.IsProjectOpen);
        await vm.AddFilesAsync(null, [Path.Combine(Source("a.xlsx"), "a.xlsx")]);
        Assert.Empty(vm.RootNodes);
        Assert.Equal("0 files", vm.MaterialCountText);

        Assert.True(vm.Parser.IsSupportedFile("photo.JPEG"));
        Assert.False(vm.Parser.IsSupportedFile("script.ps1"));
    }
}
