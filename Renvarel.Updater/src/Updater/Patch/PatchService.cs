/*
 * Reads patch folders under the configured root, publishes their docker images through the docker
 * service and archives them. PatchesList scans each subfolder holding a patch-info.json, turns its
 * other JSON files into image descriptions, and disables repeated image names in every version but
 * the newest. PublishPatch takes those descriptions back, validates the version and file names,
 * and asks the docker service to create each image. Progress from the docker service and from this
 * class goes out through OnWebProgress, but only for events that carry a response. The constructor
 * subscribes to the docker service, and Dispose unsubscribes.
 */
using System.Text.Json;
using Renvarel.Core;
using Renvarel.Docker;
using Renvarel.Updater.Patch;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using File = System.IO.File;
using FileInfo = Renvarel.Updater.Patch.FileInfo;

namespace Renvarel.Updater.Patch;

public class PatchService : IDisposable
{
    private readonly IConfiguration configuration;
    private readonly DockerService dockerService;

    /// <summary>
    /// Raised for each progress message that has a response attached; the controller writes each
    /// one to that response as a server-sent event.
    /// </summary>
    public event EventHandler<WebMessageEventArgs>? OnWebProgress;

    public PatchService(IConfiguration configuration, DockerService dockerService)
    {
        this.configuration = configuration;
        this.dockerService = dockerService;
        // With a null docker service the event stays unsubscribed, and Dispose checks the same
        // condition.
        if (this.dockerService != null)
        {
            this.dockerService.OnWebProgress += DockerProgress;
        }
    }

    /// <summary>
    /// Forwards docker service progress unchanged; the response inside the event decides where the
    /// controller writes it.
    /// </summary>
    private void DockerProgress(object sender, WebMessageEventArgs e)
    {
        WebProgress(e);
    }

    /// <summary>
    /// DockerService is a singleton: the subscription ends with the request.
    /// </summary>
    public void Dispose()
    {
        if (dockerService != null)
            dockerService.OnWebProgress -= DockerProgress;
    }
    
    
    /// <summary>
    /// Reads PatchInfo:FolderRoot and gives null when the key is missing. Every patch path in this
    /// class is built on this value.
    /// </summary>
    public string? FolderRoot()
    {
        return configuration.GetSection("PatchInfo:FolderRoot").Get<string>();
    }


    /// <summary>
    /// Lists top-level folders in name order. It skips any folder whose full path contains
    /// "archive" in any case, so the Archives folder made by ArchivePatch is skipped, and any
    /// folder without a patch-info.json. Folders for which GetPatchData returns null are dropped.
    /// </summary>
    public async Task<List<PatchInfo>> PatchesList()
    {
        var directories = Directory.GetDirectories(FolderRoot(), "*",
                SearchOption.TopDirectoryOnly)
            .OrderBy(x => x)
            .ToList();

        List<PatchInfo> result = new ();
        
        // читаем все папки
        foreach (var folder in directories)
        {                                       
            // не обрабатываем папки с пакетами, более нас не требующихся            
            if (folder.Contains("archive", StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }
            
            // проверяем наличие файла с описанием пакета, если нет - пропускаем
            if (!File.Exists($"{folder}/patch-info.json"))
            {
                continue;
            }

            // The folder's own name becomes the patch version, e.g. root/1.2.0 gives Version
            // "1.2.0".
            var patchData = GetPatchData(Path.GetFileName(folder), folder);
            if (patchData != null)
            {
                result.Add(patchData);
            }
        }            

        // дополнительная обработка
        Dictionary<string, string> disabledDockerImages = new ();
        
        // отключаем образы с дублирующимся именем во всех версиях, кроме последней
        foreach (var patchInfo in result.OrderByDescending(x => System.Version.TryParse(x.Version, out var version) ? version : null)
                     .ThenByDescending(x => x.Version))
        {
            // Patches are visited newest first. Names that parse as System.Version sort
            // numerically, so "1.10" comes before "1.9". Names that don't parse, such as "2" or
            // "beta", become null and come last, ordered by descending name among themselves.
            foreach (var docker in patchInfo.DockerImages)
            {
                // TryAdd succeeds only for the first, newest occurrence of an image name, and
                // every later occurrence is marked disabled. E.g. with image "api" in both 1.10
                // and 1.9, 1.10 keeps it enabled, 1.9 gets IsDisabled true, and PublishPatch then
                // skips it.
                docker.IsDisabled = !disabledDockerImages.TryAdd(docker.ImageName, patchInfo.Version);
            }
        }
        
        // All the work is synchronous; the list is only wrapped in a completed task.
        return await Task.FromResult(result);
    }


    /// <summary>
    /// Builds one PatchInfo from a folder. It returns null when patch-info.json can't be read or
    /// parsed. Otherwise DockerImages holds one entry per other *.json file directly in the folder;
    /// subfolders are not searched.
    /// </summary>
    private static PatchInfo? GetPatchData(string versionName, string patchFolder, bool fullInfo = false)
    {
        PatchInfoFile? patchInfo = null;
        // читаем общую информацию о пакете
        try
        {
            var json = File.ReadAllText($"{patchFolder}/patch-info.json");
            patchInfo = System.Text.Json.JsonSerializer.Deserialize<PatchInfoFile>(json);                    
        }
        catch (Exception e)
        {
            // Only the message is printed; PatchesList then leaves this folder out.
            Console.WriteLine($"Error: {e.InnerException?.Message ?? e.Message}");
            return null;
        }

        var dockerImages = new List<DockerImage>();
        
        // читаем все файлы в пакете
        var files = Directory.GetFiles(patchFolder, "*.json")                        
            .Select(file => new FileInfo
            {
                FileName = Path.GetFileName(file),
                FileNameFull = file
            })
            .Where(fileInfo => fileInfo.FileName != "patch-info.json")
            .ToList();
        
        // Reading a file happens outside the try below, so a read failure is not turned into an
        // image error and propagates to the caller.
        foreach (var fileInfo in files)
        {
            var fileContents = File.ReadAllText(fileInfo.FileNameFull);
            DockerImage dockerImage;
            try
            {
                dockerImage = System.Text.Json.JsonSerializer.Deserialize<DockerImage>(fileContents);
            }
            catch (Exception e)
            {
                // A bad description file marks the patch as erroneous.
                dockerImage = new DockerImage { ImageName = fileInfo.FileName, Errors = e.Message };
            }

            // Only descriptions that name an image file are checked. That file must exist in the
            // patch folder, otherwise an error is recorded and the patch becomes erroneous below.
            if (dockerImage.ImageFile != null)
            {
                // добавляем информацию о docker-файле (размер и наличие)
                var fileDocker = $"{patchFolder}/{dockerImage.ImageFile.FileName}";
                var exists = File.Exists(fileDocker);
                if (exists)
                {
                    var obj = new DirectoryInfo(patchFolder)
                        .GetFiles( dockerImage.ImageFile.FileName)
                        .First();
                    // Size in units of 1,048,576 bytes, rounded to three places: 5,767,168 bytes
                    // gives 5.5.
                    dockerImage.ImageFile.ImageSizeMb = Math.Round(obj.Length / 1048576.000, 3);
                }
                else
                {
                    dockerImage.Errors = $"Cannot find image file {fileDocker}";
                }                        
            }
            
            dockerImages.Add(dockerImage);
        }

        // IsError is what PublishPatch checks before loading anything from the patch.
        bool isError = false;
        
        // Если есть хоть одна ошибка - помечаем весь пакет как ошибочный
        foreach (var item in dockerImages)
        {
            if (!item.Errors.IsNullOrEmpty())
            {
                isError = true;
                break;
            }
        }
        
        return 
            new PatchInfo
            {
                Version = versionName,                       
                IsError = isError,
                Readme = patchInfo?.Readme,
                DockerImages = dockerImages                
            };

    }
    
    
    /// <summary>
    /// Получить скрипты из указанной папки
    /// </summary>
    /// <param name="patchFolder"></param>
    /// <returns></returns>
    public static List<PatchSql> GetPatchSqlScripts(string patchFolder)
    {
        // Collects the .sql files under Patches/<patchFolder>, relative to the working directory,
        // into a single group named after patchFolder. Each script's text is read at this point.
        var result = new List<PatchSql>();

        var patchSqlItems = new PatchSql
        {
            SqlGroup = patchFolder,
            Items = new List<PatchSqlItem>()
        };
        var scripts = new List<FileInfo>();

        // Index restarts at 0 in each folder, so a.sql, b.sql and sub/c.sql get 0, 1 and 0.
        gatherFiles("Patches/" + patchFolder, scripts);
        
        foreach (var script in scripts)
        {
            Console.WriteLine("\tAdd SQL-script " + script.FileName);

            patchSqlItems.Items.Add(new PatchSqlItem
            {
                Index = script.Index.Value,
                FileNameFull = script.FileNameFull,
                FileName = script.FileName,
                Script = File.ReadAllText(script.FileNameFull)
            }); 
        }
        result.Add(patchSqlItems);

        return result.OrderBy(static x => x.SqlGroup.ToLower()).AsList();

        // заполняет список допускаемыми к выполнению файлами
        void gatherFiles(string folder, List<FileInfo> scripts)
        {
            // собираем файлы
            scripts.AddRange(Directory.GetFiles(folder, "*.sql")
                .OrderBy(name => name)
                .Select((name, index) => new FileInfo() { Index = index, FileName = Path.GetFileName(name), FileNameFull = name }));

            // Subfolders are visited, depth first in name order, only after the current folder's
            // own files.
            var directories = Directory.GetDirectories(folder)
                .OrderBy(name => name);

            foreach (var dir in directories)
            {
                gatherFiles(dir, scripts);
            }                    
        }        
    }

    
    /// <summary>
    /// Passes the response to the docker service so that its progress events can reach the caller;
    /// the result is always true.
    /// </summary>
    public async Task<bool> InstallSystem(HttpResponse? response = null)
    {
        dockerService.InstallSystem(response);
        return await Task.FromResult(true);
    }
    
    
    /// <summary>
    /// Same pattern as InstallSystem, for removal; the result is always true.
    /// </summary>
    public async Task<bool> UninstallSystem(HttpResponse? response = null)
    {
        dockerService.UninstallSystem(response);
        
        return await Task.FromResult(true);
    }


    /// <summary>
    /// Any failure, whether from validation or from docker, stops the remaining images of this
    /// patch and is sent as an error event. The method still returns true, so the controller goes
    /// on with the next patch.
    /// </summary>
    public async Task<bool> PublishPatch(PatchInfo patch, HttpResponse? response = null)
    {
        try
        {
            if (patch.IsError)
            {
                throw new Exception("Нельзя загрузить пакет, содержащий ошибки!");
            }

            // The version is used as a folder name, so it must be one plain name: "1.2.0" passes,
            // while "../1.2" and "" do not.
            if (!IsPatchFolderName(patch.Version))
            {
                throw new Exception($"Некорректное имя пакета: {patch.Version}");
            }

            var patchFolder = FolderRoot() + "/" + patch.Version;
            
            // Устанавливаем все docker образы из указанного пакета
            foreach (var dockerImage in patch.DockerImages)
            {                
                // The disabled flag comes from PatchesList; such images are only reported, never
                // created.
                if (dockerImage.IsDisabled)
                {
                    WebProgress(response, $"{patch.Version} skipped image {dockerImage.ImageName} (for future)");                    
                    continue;
                }
                
                // An image file must resolve to a path inside the patch folder before anything is
                // created.
                if (dockerImage.ImageFile != null &&
                    !IsInsideFolder(patchFolder, patchFolder + "/" + dockerImage.ImageFile.FileName))
                {
                    throw new Exception($"Некорректное имя файла образа: {dockerImage.ImageFile.FileName}");
                }

                WebProgress(response, $"{patch.Version} start publish image: {dockerImage.ImageName}");

                // A fresh description is passed with only repository, name and file settings
                // copied, and the file name becomes a path under the patch folder. The returned
                // value is reported as the started container.
                var containerName = await this.dockerService.ImageCreateAsync(
                    new DockerImage()
                    {
                        RepositoryName = dockerImage.RepositoryName,
                        ImageName = dockerImage.ImageName,
                        ImageFile = dockerImage.ImageFile != null
                            ? new DockerFileImage
                            {
                                ContainerPort = dockerImage.ImageFile.ContainerPort,
                                HostPort = dockerImage.ImageFile.HostPort,
                                RestartPolicy = dockerImage.ImageFile.RestartPolicy,
                                AutoStart = dockerImage.ImageFile.AutoStart,
                                FileName = patchFolder + "/" + dockerImage.ImageFile.FileName
                            }
                            : null
                    }, response
                );
                
                WebProgress(response, $"{patch.Version} started container - {containerName}");
            }
        }
        catch (Exception e)
        {
            // Errors are reported only when a response is present; with a null response nothing is
            // sent.
            WebProgress(
                new WebMessageEventArgs(
                    response, 
                    new WebMessageError(null, e.Message)
                ));
        }

        return true;
    }

    
    /// <summary>
    /// Moves the patch folder into &lt;root&gt;/Archives, creating that folder first, and
    /// PatchesList then ignores it. Exceptions are not caught here. An invalid version, or a
    /// failing move such as one where the destination name already exists, reaches the caller.
    /// </summary>
    public async Task<bool> ArchivePatch(PatchInfo patch)
    {
        if (!IsPatchFolderName(patch.Version))
        {
            throw new ArgumentException($"Invalid patch version: {patch.Version}", nameof(patch));
        }

        var archiveFolder = $"{FolderRoot()}/Archives";
        if (!Directory.Exists(archiveFolder))
        {
            Directory.CreateDirectory(archiveFolder);
        }
        
        Directory.Move($"{FolderRoot()}/{patch.Version}", $"{archiveFolder}/{patch.Version}");
        
        return await Task.FromResult(true);
    }

    /// <summary>
    /// Accepts only a bare name with no directory part. It rejects empty, ".", "..", and anything
    /// containing invalid file-name characters, which include the path separator.
    /// </summary>
    private static bool IsPatchFolderName(string? name)
    {
        return !string.IsNullOrEmpty(name)
               && name != "."
               && name != ".."
               && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
               && Path.GetFileName(name) == name;
    }

    /// <summary>
    /// Both paths are made absolute and compared by ordinal prefix. The base gets exactly one
    /// trailing separator, so with base /p/1.2 the path /p/1.2/img.tar is inside, while
    /// /p/1.20/img.tar and /p/1.2/../x.tar are not.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseFolder)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
    }

    private void WebProgress(HttpResponse? response, string message)
    {
        WebProgress(new WebMessageEventArgs(response, new WebMessageEvent(message)));
    }

    /// <summary>
    /// All progress passes through this gate; events without a response, such as those from calls
    /// made with the default null, are not raised.
    /// </summary>
    private void WebProgress(WebMessageEventArgs args)
    {
        if (args.Response != null)
        {
            OnWebProgress?.Invoke(this, args);    
        }
    }
    
}
