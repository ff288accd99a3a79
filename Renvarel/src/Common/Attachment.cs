/*
 * Describes one stored file for display. The constructor maps a URL path to a disk file, reads its
 * name, size and creation time, and picks an icon and type name from the file-type table in the
 * database. A file ending in .cispdoc whose base name is a number is shown under the document name
 * stored for that number, with a /documents/ path instead of the file path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Renvarel.Context;

namespace Renvarel.Common
{
    public class Attachment
    {
        private readonly SharedDbContext db;

        public Attachment(IWebHostEnvironment env, IConfiguration configuration, SharedDbContext db, string path)
        {
            this.db = db;
            FilePath = path;
            FileInfo fi = new FileInfo(env.MapUrlPath(configuration, path));
            var fname = fi.Name;
            // The Substring drops the 8-character extension, so "42.cispdoc" parses to id 42. A
            // non-numeric base name, or an id with no DocumentsNames row, keeps the plain file
            // name and path.
            if (fi.Extension.ToLower() == ".cispdoc" && int.TryParse(fi.Name.Substring(0, fi.Name.Length - 8), out int did))
            {
                var docName = db.DocumentsNames.Find(did);
                if (docName != null)
                {
                    fname = docName.NAME;
                    path = $"/documents/{did}";
                }
            }
            Name = fname;
            Path = path;
            AbsPath = fi.FullName;
            CreationTime = fi.CreationTime;
            CreationTimeInfo = Utility.SmartDate(fi.CreationTime);
            Size = fi.Length;
            // Database extensions get a dot prefix and are compared to the lower-cased file
            // extension, so they match only if stored in lower case. An unknown extension gets the
            // question icon. Two rows with the same extension make Single throw.
            Type = FileTypes().Where(ft => ft.Extension == fi.Extension.ToLower()).DefaultIfEmpty(
                new AttachmentType { ImageUrl = "/icons/question.gif", Name = "Файл", Extension = fi.Extension }).Single();
        }

        public IEnumerable<AttachmentType> FileTypes()
        {
            return db.FileTypes.Select(x => new AttachmentType
            {
                Extension = "." + x.EXTENSION,
                Name = x.NAME,
                ImageUrl = "/assets/img/filetypes/" + x.IMG_URL
            }).ToArray();
        }

        // "/files/users/28/ВО-00000007/ВО-00000007 от 15.06.2021.docx"
        public string Name { get; set; }
        public string Path { get; set; }
        public string AbsPath { get; set; }
        public string FilePath { get; set; }
        public string ContentType { get; set; }
        public long Size { get; set; }
        public DateTime CreationTime { get; set; }
        public string CreationTimeInfo { get; set; }
        public string User { get; set; }
        public AttachmentType Type { get; set; }
    }

    public class AttachmentType
    {
        public string Extension { get; set; }
        public string Name { get; set; }
        public string ImageUrl { get; set; }
    }

}
