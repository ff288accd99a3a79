/*
 * Static helpers used across the program: saving an uploaded photo as several resized files,
 * choosing Russian plural forms and relative date text, stripping HTML, cleaning file names,
 * building week, quarter and month numbers, creating SQL parameters and literals, and converting
 * binary and date strings. The only shared state is a private table of powers of two, which
 * BinaryToInt reads. SmartDate builds on PluralWord, Sanitize on SanitizeLite, CurrentWeekId on
 * GetWeekByDate, and WeekEnd on WeekStart. The date helpers read the local clock on each call, so
 * their results change with the day.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Globalization;
using Microsoft.Data.SqlClient;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Web;

namespace Renvarel.Common
{
    public static class Utility
    {
        /// <summary>
        /// Holds 2^0 through 2^30 (31 entries), so entry l is the value of bit l.
        /// </summary>
        private static int[] TwoPowArray = Enumerable.Range(0, 31).Select(p => 1 << p).ToArray();

        /// <summary>
        /// Decodes photo once and then writes one file per suffix: the full-size original as
        /// path/id.jpg, and each sized copy into its own subfolder.
        /// </summary>
        public static void SavePhoto(string path, int id, byte[] photo)
        {
            string[] suffixes = new string[] { "", "w80", "w100", "w120", "c55" };

            System.IO.Stream stream = new System.IO.MemoryStream(photo);
            // GDI+ needs the source stream to stay open while the image is in use, so stream is
            // disposed only after original, at the end.
            System.Drawing.Image original = System.Drawing.Image.FromStream(stream);



            foreach (var suffix in suffixes)
            {
                int w = 0, h = 0;
                System.Drawing.Imaging.ImageFormat format = System.Drawing.Imaging.ImageFormat.Jpeg;
                var extension = "jpg";

                System.Drawing.Image resizedImage;

                if (String.IsNullOrEmpty(suffix))
                {
                    format = System.Drawing.Imaging.ImageFormat.Jpeg;
                    extension = "jpg";
                    w = original.Width;
                    h = original.Height;
                    resizedImage = new System.Drawing.Bitmap(w, h);
                }
                else if (suffix.StartsWith("c"))
                {
                    format = System.Drawing.Imaging.ImageFormat.Png;
                    extension = "png";
                    w = Int32.Parse(suffix.Substring(1));
                    h = original.Height * w / original.Width;
                    resizedImage = new System.Drawing.Bitmap(w, w);
                }
                else
                {
                    format = System.Drawing.Imaging.ImageFormat.Jpeg;
                    extension = "jpg";
                    // For w80 on an 800x600 original, h = 80*600/800 = 60. Integer division drops
                    // any remainder.
                    if (suffix.StartsWith("w")) { w = Int32.Parse(suffix.Substring(1)); }
                    if (suffix.StartsWith("h")) { h = Int32.Parse(suffix.Substring(1)); }
                    if (w > 0 && h == 0) { h = w * original.Height / original.Width; } else if (w == 0 && h > 0) { w = h * original.Width / original.Height; }
                    resizedImage = new System.Drawing.Bitmap(w, h);
                }

                System.Drawing.Rectangle r = new System.Drawing.Rectangle(0, 0, w, h);

                using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(resizedImage))
                {
                    gr.Clear(System.Drawing.Color.Transparent);
                    if (suffix.StartsWith("c"))
                    {
                        using var gp = new System.Drawing.Drawing2D.GraphicsPath();
                        gp.AddEllipse(0, 0, w, w);
                        gr.SetClip(gp);
                    }
                    // SourceCopy writes pixels over the cleared background without blending.
                    gr.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    gr.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                    using (System.Drawing.Imaging.ImageAttributes wrapMode = new System.Drawing.Imaging.ImageAttributes())
                    {
                        // TileFlipXY mirrors edge pixels when interpolation samples past the
                        // border, which keeps a faint frame from appearing around the scaled
                        // image.
                        wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                        gr.DrawImage(original, r, 0, 0, original.Width, original.Height, System.Drawing.GraphicsUnit.Pixel, wrapMode);
                    }

                    gr.Flush();
                }

                // Sized copies go into a folder named by the suffix, added straight onto path. For
                // example, path plus "w80/" holds "id.jpg". path should therefore end with a
                // separator.
                var di = new System.IO.DirectoryInfo(path + (!String.IsNullOrEmpty(suffix) ? suffix + "/" : ""));
                if (!di.Exists) { di.Create(); }

                // Builds the same folder prefix as di, so the file always lands in the directory
                // that was just ensured.
                resizedImage.Save(
                    String.Format(
                        "{0}{1}/{2}.{3}",
                        path,
                        !String.IsNullOrEmpty(suffix) ? suffix + "/" : "",
                        id,
                        extension
                    ),
                    format
                );

                resizedImage.Dispose();
            }

            original.Dispose();
            stream.Dispose();
        }

        /// <summary>
        /// Picks one of three noun forms from the last one or two digits. For 21 the last digit is
        /// 1, so one. For 3 it is two. For 12 the last digit 2 first selects two, but the last two
        /// digits 12 then override it to many.
        /// </summary>
        public static string PluralWord(int number, string one, string two, string many)
        {
            string n = number.ToString();
            int numLength = n.Length;
            int nOneBorder = int.Parse(n.Substring(numLength - 1)); //пять минут, часов, дней
            int nTwoBorder = (numLength > 1 ? int.Parse(n.Substring(numLength - 2)) : 0); //двадцать пять минут, часов, дней
            string result = one; //минута, час, день

            if (nOneBorder > 1) { result = two; } //минуты, часу, дня
            if ((nOneBorder > 4) || //пять минут, часов, дней
                (nOneBorder == 0) || //ноль минут, десять часов, двадцать дней
                ((nTwoBorder == 11) || (nTwoBorder == 12) || (nTwoBorder == 13) || (nTwoBorder == 14))) //двиннадцать минут, часов, дней
            { result = many; } //минут, часов, дней

            return result;
        }

        /// <summary>
        /// Returns Russian relative text. Under an hour it gives minutes (or "now" under one
        /// minute), 1 to 6 hours gives hours, and later the same calendar day gives "today". Then
        /// come "yesterday", "N days" up to 7, and otherwise the date as dd.MM.yy. Null gives an
        /// empty string.
        /// </summary>
        public static string SmartDate(DateTime? d)
        {
            if (d == null) { return ""; }

            DateTime dt = d.Value;
            string res = string.Empty;
            // Days are counted between calendar dates, while hours and minutes use the exact
            // elapsed time, truncated toward zero.
            int days = (int)(DateTime.Today - dt.Date).TotalDays;
            int minutes = (int)(DateTime.Now - dt).TotalMinutes;
            int hours = (int)(DateTime.Now - dt).TotalHours;

            if (hours == 0)
            {
                if (minutes < 1) { res = "сейчас"; }
                else if (minutes < 60) { res = string.Format("{0} {1} назад", minutes, PluralWord(minutes, "минуту", "минуты", "минут")); }
            }
            else if (hours < 7) { res = string.Format("{0} {1} назад", hours, PluralWord(hours, "час", "часа", "часов")); }
            else if (days == 0) { res = "сегодня"; }
            else if (days == 1) { res = "вчера"; }
            else if (days <= 7) { res = days.ToString() + " дн"; }
            else { res = dt.ToString("dd.MM.yy"); }
            return res;
        }

        public static string Sanitize(string text)
        {
            // Runs after SanitizeLite. Each <br> becomes a space so the words on either side stay
            // apart. All other tags are then removed with a lazy match, and newlines become
            // spaces, which gives single-line plain text.
            return Regex.Replace(Regex.Replace(SanitizeLite(text), "<br\\s*>", " ", RegexOptions.IgnoreCase), "<[\\d\\D]*?>", string.Empty).Replace("\n", " ");
        }

        public static string SanitizeLite(string text)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }
            // [\d\D] matches any character, including newlines, so style and script blocks that
            // span lines are removed with their content. &nbsp is replaced with or without its
            // semicolon.
            return Regex.Replace(Regex.Replace(
                text,
                "<style[\\d\\D]*?>[\\d\\D]*?</style>", string.Empty, RegexOptions.IgnoreCase),
                "<script[\\d\\D]*?>[\\d\\D]*?</script>", string.Empty, RegexOptions.IgnoreCase).Replace("&nbsp;", " ").Replace("&nbsp", " ").Trim();
        }

        public static string SanitizeFilename(string fileName)
        {
            // Characters the platform forbids in file names are removed.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c.ToString(), "");
            }

            var fileNameCopy = fileName;
            foreach (char c in fileName)
            {
                // Any remaining character with a code above 2000 becomes an underscore. A name
                // left empty becomes "noname".
                if (c > 2000) { fileNameCopy = (fileNameCopy.Replace(c, '_')); }
            }

            if (String.IsNullOrEmpty(fileNameCopy)) { fileNameCopy = "noname"; }

            return fileNameCopy;
        }

        public static int GetWeekNumber(DateTime date)
        {
            // Always uses the ru-RU calendar, with weeks starting on Monday and week 1 being the
            // first week with at least four days in the new year.
            return CultureInfo.GetCultureInfo("ru-RU").Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        public static int CurrentQrtId
        {
            get
            {
                // Concatenates the year and the quarter digit. For August 2024, (8+2)/3 = 3, which
                // gives 20243.
                return int.Parse($"{DateTime.Today:yyyy}{(DateTime.Today.Month + 2) / 3}");
            }
        }

        public static int CurrentPeriodId
        {
            get
            {
                // For August 2024 this gives 202408.
                return DateTime.Today.Year * 100 + DateTime.Today.Month;
            }
        }

        public static int CurrentWeekId
        {
            get
            {
                return GetWeekByDate(DateTime.Today);
            }
        }

        public static int GetWeekByDate(DateTime date)
        {
            // Uses the current culture's calendar and puts the year in front of the week number. A
            // date in week 11 of 2024 gives 202411.
            return DateTimeFormatInfo.CurrentInfo.Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday) + date.Year * 100;
        }

        public static DateTime WeekStart(DateTime date)
        {
            // Moves back to the Monday of the same week and keeps the time of day. Sunday
            // (DayOfWeek 0) goes back (0+6)%7 = 6 days, and Wednesday goes back 2.
            return date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
        }

        public static DateTime WeekEnd(DateTime date)
        {
            return WeekStart(date).AddDays(6);
        }

        public static SqlParameter SqlParameter(string paramName, object value)
        {
            // A null value is replaced by DBNull.Value so the parameter sends SQL NULL. The other
            // overloads follow the same rule.
            if (value == null) { value = DBNull.Value; }
            return new SqlParameter(paramName, value);
        }

        public static SqlParameter SqlParameter(string paramName, SqlDbType dbType, object value)
        {
            if (value == null) { value = DBNull.Value; }
            var param = new SqlParameter(paramName, dbType);
            param.Value = value;
            return param;
        }

        public static SqlParameter SqlParameter(string paramName, SqlDbType dbType, int size, object value)
        {
            if (value == null) { value = DBNull.Value; }
            var param = new SqlParameter(paramName, dbType, size);
            param.Value = value;
            return param;
        }

        public static SqlParameter SqlParameterInt(string paramName, object value)
        {
            return SqlParameter(paramName, SqlDbType.Int, value);
        }

        public static string SqlFormat(object value)
        {
            // Gives the value's text with no quoting or escaping, or the bare word null.
            return (value != null ? value.ToString() : "null");
        }

        public static string SqlFormat(SqlDbType type, object value)
        {
            // Quotes are added for the text types, Date and DateTime. A null value of any type
            // returns the bare word null.
            string q = ((type == SqlDbType.VarChar || type == SqlDbType.NVarChar || type == SqlDbType.Char || type == SqlDbType.NChar
                || type == SqlDbType.Text || type == SqlDbType.NText || type == SqlDbType.Date || type == SqlDbType.DateTime) ? "'" : "");
            if (value != null)
            {
                // Dates keep only the day, as yyyy-MM-dd. For any type not handled here, value
                // must already be a string, or the cast below throws.
                if (type == SqlDbType.Date || type == SqlDbType.DateTime) { value = ((DateTime)value).ToString("yyyy-MM-dd"); }
                else if (type == SqlDbType.Int) { value = value.ToString(); }
                else if (type == SqlDbType.Bit) { value = ((bool)value ? 1 : 0).ToString(); }
            }
            else { return "null"; }
            // Single quotes are doubled inside the literal. NVarChar O'Neil becomes 'O''Neil'.
            return q + ((string)value).Replace("'", "''") + q;
        }

        public static int BinaryToInt(string value)
        {
            int i = 0;
            try
            {
                // Strings longer than 10 characters throw here, and the catch returns 0, so the
                // largest result is 1023. A null value also ends in the catch and returns 0.
                if (value.Length > 10) { throw new Exception("Value is bigger then 2^" + 10.ToString()); }
                // Reversing the string makes index l the bit position. "110" becomes "011", which
                // gives 2 + 4 = 6. Any character other than '1' counts as a zero bit.
                char[] chars = value.ToCharArray(); Array.Reverse(chars); value = new string(chars);
                for (int l = 0; l < value.Length; l++) { if (value[l].Equals('1')) { i += TwoPowArray[l]; } }
            }
            catch (Exception) { }
            return i;
        }

        public static string Date2String(DateTime? value)
        {
            if (value != null) { return value.Value.ToString("dd.MM.yyyy"); }
            else { return ""; }
        }

        public static DateTime? String2Date(string value)
        {
            // Accepts only the dd.MM.yyyy form, the same form Date2String produces. Other input
            // throws instead of returning null.
            return DateTime.ParseExact(value, "dd.MM.yyyy", new CultureInfo("ru-ru"));
        }
    }
}
