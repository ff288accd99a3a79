/*
 * Lists and stores files in a directory that a URL-style path resolves to through env.MapUrlPath
 * with the configuration. GetList wraps each file in an Attachment built from the same
 * environment, configuration and context, keyed by the URI plus the file name, and orders the
 * results by creation time. Files named thumbs.db, in any letter case, are left out. Save creates
 * the directory when needed and writes the bytes under a cleaned file name.
 */
using Renvarel.Context;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Renvarel.Common
{
    public class AttachmentProvider
    {
        private readonly IWebHostEnvironment env;
        private readonly IConfiguration configuration;
        private readonly SharedDbContext db;

        public AttachmentProvider(IWebHostEnvironment env, IConfiguration configuration, SharedDbContext db)
        {
            this.env = env;
            this.configuration = configuration;
            this.db = db;
        }

        public IEnumerable<Attachment> GetList(string uri)
        {
            var dir = new DirectoryInfo(env.MapUrlPath(configuration, uri));
            if (dir.Exists)
            {
                // GetFiles runs now, but the Attachments are built and sorted only when the result
                // is enumerated, and again on each enumeration.
                return dir
                    .GetFiles()
                    .Where(fi => fi.Name.ToLower() != "thumbs.db")
                    .Select(fi => new Attachment(env, configuration, db, $"{uri}/{fi.Name}"))
                    .OrderBy(T => T.CreationTime);
            }
            return Enumerable.Empty<Attachment>();
        }

        public void Save(string path, string fileName, byte[] fileContent)
        {
            // Null or empty content writes nothing and creates no directory.
            if (fileContent != null && fileContent.Length != 0)
            {
                string fullDir = env.MapUrlPath(configuration, path);
                DirectoryInfo dir = new DirectoryInfo(fullDir);
                if (!dir.Exists)
                {
                    dir.Create();
                }
                // FileInfo.Create overwrites an existing file that has the same cleaned name.
                var file = new FileInfo(Path.Combine(fullDir, VerifyFileName(fileName)));
                var fileStream = file.Create();
                fileStream.Write(fileContent);
                fileStream.Close();
            }
        }

        protected string VerifyFileName(string fileName)
        {
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalidChar.ToString(), "");
            }
            // Characters are removed rather than replaced, so "a/b.txt" becomes "ab.txt" and
            // "50%.txt" becomes "50.txt".
            return fileName.Replace("%", "");
        }
    }
}
