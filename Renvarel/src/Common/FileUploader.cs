/*
 * Handles files under the web root: it saves uploaded form files, prepares per-user copies of
 * templates, copies or moves files between directories and deletes directories. URL-style paths
 * become disk paths through MapUrlPath with the configuration, and templates are found through
 * MapAppPath. CreateFromTemplate and MoveLocalFile work as a pair. The first returns a
 * FileFromTemplateInfo that names a destination file for the caller to fill. The second copies
 * that filled file into the user's directory. Reports calls them in that order.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Extensions.Hosting;
using NLog;

namespace Renvarel.Common
{
    public class FileUploader
    {
        private readonly IWebHostEnvironment env;
        private readonly IConfiguration configuration;
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        public FileUploader(IWebHostEnvironment env, IConfiguration configuration)
        {
            this.env = env;
            this.configuration = configuration;
        }

        public async Task<UploadedFile> UploadFormData(IFormFile file, string path = "")
        {
            // E:\VS\RENVAREL.WebServices\Projects\Kpi\uploads\adm\dep
            string fullDirPath = env.MapUrlPath(configuration, path);

            // //E:\VS\RENVAREL.WebServices\Projects\Kpi\uploads\adm\dep\AdmDepListType.csv
            string fileName = Path.GetFileName(file.FileName);
            // Path.GetFileName strips any directory part the client sent. The check then rejects
            // an empty name, or one whose combined path does not sit directly inside the target
            // directory.
            string fullPath = Path.Combine(fullDirPath, fileName);
            if (string.IsNullOrEmpty(fileName) || !IsDirectChild(fullDirPath, fullPath))
                throw new ArgumentException("Invalid file name", nameof(file));

            DirectoryInfo dirInfo = new DirectoryInfo(fullDirPath);
            if (!dirInfo.Exists) dirInfo.Create();

            if (File.Exists(fullDirPath)) File.Delete(fullDirPath);

            // File.Create overwrites an existing file of the same name.
            using (var ostream = File.Create(fullPath))
            {
                await file.CopyToAsync(ostream);
            }

            return new UploadedFile
            {
                FileName = fileName,
                FilePath = fullPath,
                FileUrl = path + "/" + fileName
            };
        }

        /// <summary>
        /// Compares the file's full parent directory with the full directory path, ignoring
        /// trailing separators and case. For example, "up/dep" and "up/dep/a.csv" match, but
        /// "up/dep/x/a.csv" does not.
        /// </summary>
        private static bool IsDirectChild(string dirPath, string filePath)
        {
            string dir = Path.GetFullPath(dirPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string parent = Path.GetDirectoryName(Path.GetFullPath(filePath));
            return parent != null && string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), dir, StringComparison.OrdinalIgnoreCase);
        }

        public FileFromTemplateInfo CreateFromTemplate(int userId, string fileName)
        {
            FileFromTemplateInfo result = new FileFromTemplateInfo();

            // fullPath: "E:\VS\RENVAREL.Office.WS\Web-AdminLTE\Templates\ВО-00000007.docx"
            var fullTemplatePath = env.MapAppPath("/Templates/" + fileName);
            result.TemplateFile = new FileInfo(fullTemplatePath);

            // DestDirUrl: "/files/users/28/ВО-00000007"
            result.DestDirUrl = $"/files/users/{userId}";

            // In production, three characters from a new Guid are added before the extension, so
            // "report.xlsx" becomes something like "report-3f2.xlsx". Elsewhere the name stays the
            // same, and repeated runs reuse it.
            string nameSuffix = env.IsProduction() ? "-" + Guid.NewGuid().ToString().Substring(0, 3) : "";

            var fullDestDirPath = env.MapUrlPath(configuration, result.DestDirUrl, true);
            try
            {
                var ext = result.TemplateFile.Extension;

                DirectoryInfo destDir = new DirectoryInfo(fullDestDirPath);
                // When the directory already exists, files with the template's extension are
                // cleared first, then any file whose full name ends with the template name.
                // Earlier outputs are gone before the new name is chosen.
                if (!destDir.Exists) destDir.Create(); // Папка /files/users/28/ВО-00000007 - не должна быть пустой!
                else
                {
                    // удаляем файлы предыдущей версии
                    foreach (var fileToDelete in destDir.EnumerateFiles("*" + ext))
                    {
                        fileToDelete.Delete();
                    }

                    // удаляем временные файлы с ошибками
                    foreach (var fileToDelete in destDir.GetFiles())
                    {
                        if (fileToDelete.FullName.EndsWith(fileName)) File.Delete(fileToDelete.FullName);
                    }


                }

                result.DestFileName = fileName.Substring(0, fileName.Length - ext.Length) + nameSuffix + ext; // удаляем расширение, доб. divide, возвр. расшир.

            }
            catch (Exception x)
            {
                logger.Error(x);
                // Failures while preparing the directory are logged, then passed on to the caller.
                throw x;
            }

            // Only the path is computed here. The file itself is not created; the caller writes
            // it.
            result.DestFullFileName = Path.Combine(fullDestDirPath, result.DestFileName); // E:\VS\RENVAREL.Office.WS\Web-AdminLTE\wwwroot\files\users\28\ВО-00000007\ВО-00000007.docx

            return result;
        }

        /// <summary>
        /// Copies or moves each file matching searchPattern into the target directory, creating
        /// that directory if needed. It returns how many files matched, or 0 when the source
        /// directory is missing.
        /// </summary>
        public int MoveFiles(string fromPath, string toPath, bool leaveSource = false, bool useAbsolutePath = false, string searchPattern = "*", string destNamePrefix = "", string destNameSuffix = "")
        {
            DirectoryInfo fromDirectory = new DirectoryInfo(useAbsolutePath ? fromPath : env.MapUrlPath(configuration, fromPath));
            if (!fromDirectory.Exists) return 0;

            FileInfo[] fromFiles = fromDirectory.GetFiles(searchPattern);
            if (fromFiles.Length > 0)
            {
                string toFullPath = useAbsolutePath ? toPath : env.MapUrlPath(configuration, toPath);
                DirectoryInfo toDirectory = new DirectoryInfo(toFullPath);
                if (!toDirectory.Exists) toDirectory.Create();
                foreach (var file in fromFiles)
                {
                    // The suffix goes after the extension: "a.txt" with suffix ".bak" becomes
                    // "a.txt.bak". CopyTo and MoveTo are called without overwrite, so an existing
                    // target throws.
                    string destFilename = destNamePrefix + file.Name + destNameSuffix;
                    if (leaveSource) file.CopyTo(Path.Combine(toFullPath, destFilename));
                    else file.MoveTo(Path.Combine(toFullPath, destFilename));
                }
            }
            return fromFiles.Length;
        }

        public void MoveLocalFile(int userId, FileFromTemplateInfo file)
        {
            FileInfo localFile = new FileInfo(file.DestFullFileName);

            // Maps DestDirUrl without the extra flag used in CreateFromTemplate. It clears files
            // with the local file's extension in that directory, then copies the file there under
            // DestFileName.
            string destDirectory = env.MapUrlPath(configuration, file.DestDirUrl); // /files/users/28/ВО-00000007
            DirectoryInfo destDir = new DirectoryInfo(destDirectory);
            if (!destDir.Exists) destDir.Create(); // Папка /files/users/28/ВО-00000007 - не должна быть пустой!
            else
            {
                // удаляем файлы предыдущей версии
                foreach (var fileToDelete in destDir.EnumerateFiles("*" + localFile.Extension))
                {
                    fileToDelete.Delete();
                }

            }

            string newPath = Path.Combine(destDirectory, file.DestFileName);
            localFile.CopyTo(newPath);
        }

        public void PurgeDirectory(string relativePath)
        {
            var fullPath = env.MapUrlPath(configuration, relativePath);
            DirectoryInfo destDir = new DirectoryInfo(fullPath);
            // Deletes recursively, including subdirectories; a missing directory is left alone.
            if (destDir.Exists) Directory.Delete(fullPath, true);
        }
    }

    public class UploadedFile
    {
        public string FilePath { get; set; }
        public string FileUrl { get; set; }
        public string FileName { get; set; }
    }


    public class FileFromTemplateInfo
    {
        public FileInfo TemplateFile { get; set; }
        public string DestDirUrl { get; set; }
        public string DestFileName { get; set; }
        public string DestFullFileName { get; set; }
    }
}
