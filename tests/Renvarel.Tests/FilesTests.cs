/*
 * Tests for file handling and Excel reports: FileUploader, AttachmentProvider, the MapUrlPath and
 * MapAppPath extensions of the host environment, and Reports. Each test calls Site, which makes a
 * temp folder both the process working folder and the TestEnvironment content root and maps
 * VirtualDirectories:Files to its web subfolder. Dispose restores the working folder after each
 * test. The attachment and report tests also use the core fixture's shared database for file
 * types, settings and report logs, and the report templates are built with EPPlus.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using OfficeOpenXml;
using Renvarel.Common;
using Renvarel.Context;
using Xunit;

namespace Renvarel.Tests;

/// <summary>A host environment whose content root is a test folder.</summary>
public class TestEnvironment : IWebHostEnvironment
{
    /// <summary>
    /// Site passes Production to check the other path mapping.
    /// </summary>
    public string EnvironmentName { get; set; } = "Development";
    public string ApplicationName { get; set; } = "Renvarel.Tests";
    public string ContentRootPath { get; set; }
    public IFileProvider ContentRootFileProvider { get; set; }
    public string WebRootPath { get; set; }
    public IFileProvider WebRootFileProvider { get; set; }
}

public partial class CoreDbTests : IDisposable
{
    /// <summary>
    /// Captured per instance, since xUnit creates a new instance for each test, and restored in
    /// Dispose because Site changes the process-wide working folder.
    /// </summary>
    private readonly string startFolder = Directory.GetCurrentDirectory();

    public void Dispose() => Directory.SetCurrentDirectory(startFolder);

    /// <summary>A content root and a Files folder in a new working folder.</summary>
    private static (TestEnvironment env, IConfiguration configuration, string web) Site(string environment = "Development")
    {
        var folder = Host.TempFolder();
        // Relative destinations, such as files/users/5 in Development, resolve against this
        // folder.
        Directory.SetCurrentDirectory(folder);
        var web = Path.Combine(folder, "web");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["VirtualDirectories:Files"] = web }).Build();
        return (new TestEnvironment { ContentRootPath = folder, EnvironmentName = environment }, configuration, web);
    }

    [Fact]
    public async Task UploadFormDataSavesTheFileInsideItsFolder()
    {
        var (env, configuration, web) = Site();
        var uploader = new FileUploader(env, configuration);
        IFormFile Form(string name) => new FormFile(new MemoryStream(new byte[] { 1, 2, 3 }), 0, 3, "file", name);

        // The client path is cut to its file name, a.txt, under the given URL folder.
        var uploaded = await uploader.UploadFormData(Form("c:/client/a.txt"), "/files/in");

        Assert.Equal("/files/in/a.txt", uploaded.FileUrl);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(web, "files/in/a.txt")));
        // A name of ".." would leave the folder and throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => uploader.UploadFormData(Form(".."), "/files/in"));
    }

    [Theory]
    [InlineData("Development", "files/users/5", "report.xlsx")]
    [InlineData("Production", "users/5", "report-???.xlsx")]
    public void CreateFromTemplateGivesTheUsersPaths(string environment, string folder, string pattern)
    {
        var (env, configuration, _) = Site(environment);

        // Development keeps the template name under files/users/5; Production uses users/5 and
        // adds three hex characters to the name. The URL is /files/users/5 in both cases.
        var file = new FileUploader(env, configuration).CreateFromTemplate(5, "report.xlsx");

        Assert.Equal(Path.Combine(env.ContentRootPath, "Templates", "report.xlsx"), file.TemplateFile.FullName);
        Assert.Equal("/files/users/5", file.DestDirUrl);
        // Turns the pattern into a regex: dots are escaped and each ? matches one hex digit.
        Assert.Matches("^" + pattern.Replace(".", "\\.").Replace("?", "[0-9a-f]") + "$", file.DestFileName);
        Assert.Equal(Path.Combine(folder, file.DestFileName), file.DestFullFileName);
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public void MoveFilesCopiesOrMovesWithPrefixAndSuffix()
    {
        var (env, configuration, web) = Site();
        var uploader = new FileUploader(env, configuration);
        Directory.CreateDirectory(Path.Combine(web, "from"));
        File.WriteAllText(Path.Combine(web, "from/a.txt"), "a");
        File.WriteAllText(Path.Combine(web, "from/b.txt"), "b");
        File.WriteAllText(Path.Combine(web, "from/c.log"), "c");

        // Copies (true) the two .txt files with the prefix and suffix, so a.txt becomes
        // x-a.txt.bak; c.log does not match.
        Assert.Equal(2, uploader.MoveFiles("/from", "/copy", true, searchPattern: "*.txt", destNamePrefix: "x-", destNameSuffix: ".bak"));
        Assert.Equal(new[] { "x-a.txt.bak", "x-b.txt.bak" }, Directory.GetFiles(Path.Combine(web, "copy")).Select(Path.GetFileName).Order());
        // With useAbsolutePath the arguments are real folders, and without the copy flag all three
        // files are moved, emptying the source.
        Assert.Equal(3, uploader.MoveFiles(Path.Combine(web, "from"), Path.Combine(web, "moved"), useAbsolutePath: true));
        Assert.Empty(Directory.GetFiles(Path.Combine(web, "from")));
        // A missing source folder moves nothing and returns 0.
        Assert.Equal(0, uploader.MoveFiles("/missing", "/copy"));

        // Purging removes the folder itself, not only its files.
        uploader.PurgeDirectory("/moved");
        Assert.False(Directory.Exists(Path.Combine(web, "moved")));
    }

    [Fact]
    public void MoveLocalFileKeepsOneFilePerExtension()
    {
        var (env, configuration, web) = Site();
        var uploader = new FileUploader(env, configuration);
        var users = Path.Combine(web, "files/users/5");
        Directory.CreateDirectory(users);
        File.WriteAllText(Path.Combine(users, "old.xlsx"), "old");
        File.WriteAllText(Path.Combine(users, "keep.docx"), "keep");
        var file = uploader.CreateFromTemplate(5, "new.xlsx");
        File.WriteAllText(file.DestFullFileName, "new");

        // The new xlsx replaces old.xlsx of the same extension, while keep.docx stays.
        uploader.MoveLocalFile(5, file);

        Assert.Equal(new[] { "keep.docx", "new.xlsx" }, Directory.GetFiles(users).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void AttachmentsAreSavedAndListedWithTheirIcons()
    {
        var (env, configuration, _) = Site();
        var (scope, db, _) = core.Scope();
        using var _s = scope;
        // The file type table outlives the test, so pdf is added only when absent.
        if (db.FileTypes.Find("pdf") == null)
            db.FileTypes.Add(new FileType { EXTENSION = "pdf", NAME = "PDF", IMG_URL = "pdf.png" });
        db.SaveChanges();
        var provider = new AttachmentProvider(env, configuration, db);

        provider.Save("/talks/1", "b 100%.pdf", new byte[] { 1 });
        // The sleep gives b an earlier time than a1; the expected list order, b first, follows
        // save time, not name.
        Thread.Sleep(50);
        provider.Save("/talks/1", "a/1.bin", new byte[] { 2 });
        provider.Save("/talks/1", "Thumbs.db", new byte[] { 3 });
        provider.Save("/talks/1", "empty.txt", new byte[0]);

        var list = provider.GetList("/talks/1").ToList();
        // Names are stored without "%" and "/", and Thumbs.db and the empty file are absent from
        // the list.
        Assert.Equal(new[] { "b 100.pdf", "a1.bin" }, list.Select(x => x.Name));
        Assert.Equal("/assets/img/filetypes/pdf.png", list[0].Type.ImageUrl);
        // An extension with no FileTypes row falls back to the question icon, while pdf uses its
        // row under /assets/img/filetypes.
        Assert.Equal("/icons/question.gif", list[1].Type.ImageUrl);
        // A folder with no saves lists nothing.
        Assert.Empty(provider.GetList("/talks/2"));
    }

    /// <summary>
    /// Development keeps the Files segment under the mapped web folder, and Production drops it. A
    /// local URL maps to a relative path without its leading slash.
    /// </summary>
    [Theory]
    [InlineData("Development", "Files/a.pdf", false, "{web}/Files/a.pdf")]
    [InlineData("Production", "Files/a.pdf", false, "{web}/a.pdf")]
    [InlineData("Development", "/files/a.pdf", true, "files/a.pdf")]
    public void MapUrlPathMapsUnderTheFilesFolder(string environment, string url, bool isLocal, string expected)
    {
        var (env, configuration, web) = Site(environment);

        Assert.Equal(expected.Replace("{web}", web), env.MapUrlPath(configuration, url, isLocal));
        // The program's own settings map to a Files folder beside it.
        Assert.Equal(expected.Replace("{web}", "Files"), env.MapUrlPath(core.Services.GetRequiredService<IConfiguration>(), url, isLocal));
        // App paths join the content root.
        Assert.Equal(Path.Combine(env.ContentRootPath, "Templates/a.xlsx"), env.MapAppPath("/Templates/a.xlsx"));
    }

    /// <summary>
    /// The properties match the NAME and QTY columns of the report queries.
    /// </summary>
    public class ReportRow
    {
        public string NAME { get; set; }
        public int QTY { get; set; }
    }

    /// <summary>
    /// Builds an xlsx whose Data sheet holds only headers in its first row. With pivot, a Title
    /// sheet carries a pivot table over Data A1:B2, grouped by NAME; without it, the Title sheet is
    /// deleted so Data is the only sheet.
    /// </summary>
    private static void Template(string path, bool pivot)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var package = new ExcelPackage();
        var title = package.Workbook.Worksheets.Add("Title");
        var data = package.Workbook.Worksheets.Add("Data");
        data.Cells["A1"].Value = "NAME";
        data.Cells["B1"].Value = "QTY";
        if (pivot)
            title.PivotTables.Add(title.Cells["A5"], data.Cells["A1:B2"], "Pivot").RowFields.Add(title.PivotTables[0].Fields["NAME"]);
        else
            package.Workbook.Worksheets.Delete(title);
        package.SaveAs(new System.IO.FileInfo(path));
    }

    [Fact]
    public async Task ReportsFillTheTemplateAndLogTheRun()
    {
        var (env, configuration, web) = Site();
        Template(Path.Combine(env.ContentRootPath, "Templates/report.xlsx"), true);
        Template(Path.Combine(env.ContentRootPath, "Templates/list.xlsx"), false);
        var (scope, db, app) = core.Scope(91);
        using var _s = scope;
        // The report log records the user's database name, so it is set first.
        UsersSetting.SetDbName(app, db, "RENVAREL_CORE", 91);
        var reports = new Reports(env, configuration, app, db);
        var date = new DateTime(2026, 12, 1);

        // The where clause belongs only to the second select, so row b appears only because @UID
        // is bound to the filter's UID, 91.
        var url = await reports.BuildReport<ReportFilter, ReportRow>(new ReportFilter { UID = 91 }, "report.xlsx",
            "select 'a' as \"NAME\", 3 as \"QTY\" union all select 'b', 4 where @UID = 91", "Sales", date);
        Assert.Equal("/files/users/91/report.xlsx", url);
        using (var package = new ExcelPackage(new System.IO.FileInfo(Path.Combine(web, "files/users/91/report.xlsx"))))
        {
            var (title, data) = (package.Workbook.Worksheets[0], package.Workbook.Worksheets[1]);
            // Data rows start in row 2, under the template's headers.
            Assert.Equal(("a", 3.0, "b"), (data.Cells["A2"].Text, Convert.ToDouble(data.Cells["B2"].Value), data.Cells["A3"].Text));
            // Title gets the caption in A2 and, in A3, fixed text followed by the given date.
            Assert.Equal(("Sales", $"По состоянию на {date}"), (title.Cells["A2"].Text, title.Cells["A3"].Text));
            // The pivot source grows from A1:B2 in the template to A1:B3 to cover both rows.
            Assert.Equal("A1:B3", title.PivotTables[0].CacheDefinition.SourceRange.Address);
        }
        var log = db.ReportsLogs.Single(x => x.MOL_ID == 91);
        Assert.Equal(("report.xlsx", "RENVAREL_CORE"), (log.TEMPLATE_NAME, log.DBNAME));
        // A finished run is logged with its template, database and start and end times.
        Assert.True(log.PROCESS_END >= log.PROCESS_START);

        var listUrl = reports.BuildList(new[] { new ReportRow { NAME = "c", QTY = 5 } }, "list.xlsx", 91);
        Assert.Equal("/files/users/91/list.xlsx", listUrl);
        using var list = new ExcelPackage(new System.IO.FileInfo(Path.Combine(web, "files/users/91/list.xlsx")));
        // The list's rows also start in row 2 of its single sheet.
        Assert.Equal("c", list.Workbook.Worksheets[0].Cells["A2"].Text);
    }
}
