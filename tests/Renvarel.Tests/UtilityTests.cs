/*
 * Tests the shared helpers: Russian plural forms, relative date labels, HTML and filename cleanup,
 * week and period numbers, SQL literal and parameter building, photo resizing, business-day
 * arithmetic and exception messages. Most checks are pure calls with fixed inputs. The
 * business-day test first checks weekend-only behaviour, then writes a calendar row through the
 * shared database scope and loads it into the static calendar, so the order of its asserts
 * matters.
 */
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using Renvarel.Common;
using Renvarel.Context;
using Xunit;

namespace Renvarel.Tests;

public partial class CoreDbTests
{
    /// <summary>
    /// 1 and 21 take the first form, 3 and 22 the second, 7 and 12 the third, so teens are told
    /// apart from numbers ending in 2–4.
    /// </summary>
    [Theory]
    [InlineData(1, "минута")]
    [InlineData(3, "минуты")]
    [InlineData(7, "минут")]
    [InlineData(12, "минут")]
    [InlineData(21, "минута")]
    [InlineData(22, "минуты")]
    public void PluralWordPicksTheForm(int number, string word) =>
        Assert.Equal(word, Utility.PluralWord(number, "минута", "минуты", "минут"));

    [Fact]
    public void SmartDateBands()
    {
        Assert.Equal("", Utility.SmartDate(null));
        Assert.Equal("сейчас", Utility.SmartDate(DateTime.Now));
        // Five and a half minutes reads as "5", so the fraction is dropped.
        Assert.Equal("5 минут назад", Utility.SmartDate(DateTime.Now.AddMinutes(-5.5)));
        Assert.Equal("3 часа назад", Utility.SmartDate(DateTime.Now.AddHours(-3.5)));
        // Only checked from 7:00 on, when midnight is at least seven hours back.
        if (DateTime.Now.Hour >= 7)
            Assert.Equal("сегодня", Utility.SmartDate(DateTime.Today));
        Assert.Equal("вчера", Utility.SmartDate(DateTime.Today.AddDays(-1)));
        // Three days back reads "3 дн"; the older date below falls back to dd.MM.yy.
        Assert.Equal("3 дн", Utility.SmartDate(DateTime.Today.AddDays(-3)));
        Assert.Equal("01.02.24", Utility.SmartDate(new DateTime(2024, 2, 1)));
    }

    [Fact]
    public void SanitizeStripsMarkup()
    {
        var html = " <style>p{}</style><p>a<br>b&nbsp;c</p><SCRIPT>x()</SCRIPT>\nd ";
        // The lite form keeps p and br tags, drops style and script blocks whatever their case,
        // turns &nbsp; into a space and trims; the full form also strips tags and turns br and the
        // newline into spaces.
        Assert.Equal("<p>a<br>b c</p>\nd", Utility.SanitizeLite(html));
        Assert.Equal("a b c d", Utility.Sanitize(html));
        Assert.Equal("", Utility.SanitizeLite(null));
        // The slash is dropped and the euro sign becomes an underscore; a name left empty becomes
        // "noname".
        Assert.Equal("ab_.txt", Utility.SanitizeFilename("a/b€.txt"));
        Assert.Equal("noname", Utility.SanitizeFilename("/"));
    }

    [Fact]
    public void WeeksAndPeriods()
    {
        // Monday 30 Dec 2024 counts as week 53 of 2024, not week 1 of 2025.
        Assert.Equal(53, Utility.GetWeekNumber(new DateTime(2024, 12, 30)));
        // Encoded as year*100+week: 10 Jan 2024 gives 202402.
        Assert.Equal(202402, Utility.GetWeekByDate(new DateTime(2024, 1, 10)));
        var sunday = new DateTime(2024, 3, 10, 15, 0, 0);
        // Weeks run Monday to Sunday and keep the time of day.
        Assert.Equal(new DateTime(2024, 3, 4, 15, 0, 0), Utility.WeekStart(sunday));
        Assert.Equal(sunday, Utility.WeekEnd(sunday));
        Assert.Equal(DateTime.Today.Year * 100 + DateTime.Today.Month, Utility.CurrentPeriodId);
        // May gives (5+2)/3 = 2, so May 2024 would be 20242.
        Assert.Equal(DateTime.Today.Year * 10 + (DateTime.Today.Month + 2) / 3, Utility.CurrentQrtId);
    }

    [Fact]
    public void SqlFormatsAndParameters()
    {
        Assert.Equal("'O''Neil'", Utility.SqlFormat(SqlDbType.VarChar, "O'Neil"));
        Assert.Equal("'O''Neil'", Utility.SqlFormat(SqlDbType.NVarChar, "O'Neil"));
        // Dates lose their time and become quoted yyyy-MM-dd.
        Assert.Equal("'2024-03-05'", Utility.SqlFormat(SqlDbType.DateTime, new DateTime(2024, 3, 5, 10, 0, 0)));
        Assert.Equal("1", Utility.SqlFormat(SqlDbType.Bit, true));
        Assert.Equal("5", Utility.SqlFormat(SqlDbType.Int, 5));
        Assert.Equal("null", Utility.SqlFormat(SqlDbType.VarChar, null));
        Assert.Equal("null", Utility.SqlFormat(null));
        Assert.Equal(DBNull.Value, Utility.SqlParameter("@a", null).Value);
        Assert.Equal(DBNull.Value, Utility.SqlParameterInt("@a", null).Value);
        Assert.Equal(5, Utility.BinaryToInt("101"));
        // An eleven-digit string gives 0, as does null.
        Assert.Equal(0, Utility.BinaryToInt("10101010101"));
        Assert.Equal(0, Utility.BinaryToInt(null));
        Assert.Equal("05.03.2024", Utility.Date2String(new DateTime(2024, 3, 5)));
        Assert.Equal("", Utility.Date2String(null));
        Assert.Equal(new DateTime(2024, 3, 5), Utility.String2Date("05.03.2024"));
        // Only dd.MM.yyyy parses; ISO input throws.
        Assert.Throws<FormatException>(() => Utility.String2Date("2024-03-05"));
    }

    [Fact]
    public void SavePhotoWritesItsFiveSizes()
    {
        var folder = Host.TempFolder() + "/";
        using var bitmap = new Bitmap(400, 300);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);

        Utility.SavePhoto(folder, 7, stream.ToArray());

        // The original stays 400x300 as JPEG, the w80/w100/w120 copies keep the 4:3 ratio, and c55
        // is a square PNG.
        foreach (var (file, width, height) in new[] { ("7.jpg", 400, 300), ("w80/7.jpg", 80, 60), ("w100/7.jpg", 100, 75), ("w120/7.jpg", 120, 90), ("c55/7.png", 55, 55) })
        {
            using var image = Image.FromFile(folder + file);
            Assert.Equal((width, height), (image.Width, image.Height));
        }
    }

    [Fact]
    public void BusinessDaysWithoutAndWithACalendar()
    {
        var friday = new DateTime(2026, 12, 11);
        Assert.Equal(new DateTime(2026, 12, 14), friday.AddBusinessDays(1));
        Assert.Equal(new DateTime(2026, 12, 10), new DateTime(2026, 12, 14).AddBusinessDays(-2));
        // Both ends count: Monday to Wednesday is 3, one day is 1, and a reversed Friday-to-Monday
        // range gives -5.
        Assert.Equal(3, DateTimeExtensions.BusinessDateDiff(new DateTime(2026, 12, 14), new DateTime(2026, 12, 16)));
        Assert.Equal(-5, DateTimeExtensions.BusinessDateDiff(new DateTime(2026, 7, 17), new DateTime(2026, 7, 13)));
        Assert.Equal(1, DateTimeExtensions.BusinessDateDiff(new DateTime(2026, 7, 13), new DateTime(2026, 7, 13)));

        var (scope, db, _) = core.Scope();
        using var _s = scope;
        db.Calendar.Add(new CALENDAR { DAY_DATE = new DateTime(2026, 12, 15), TYPE = 1 });
        db.SaveChanges();
        // Once the calendar is loaded, Tuesday 15 Dec is skipped and Friday +1 lands on Saturday,
        // so loaded calendar days replace the plain weekend rule.
        DateTimeExtensions.LoadCalendar(db);

        Assert.Equal(new DateTime(2026, 12, 16), new DateTime(2026, 12, 14).AddBusinessDays(1));
        Assert.Equal(new DateTime(2026, 12, 12), friday.AddBusinessDays(1));
        Assert.Equal(2, DateTimeExtensions.BusinessDateDiff(new DateTime(2026, 12, 14), new DateTime(2026, 12, 16)));
    }

    [Fact]
    public void UserMessagePrefersTheInnerMessage()
    {
        // The inner message wins and is cut at "<end>"; only the first line is kept, and a marker
        // at position 0 cuts nothing.
        Assert.Equal("inner", new Exception("outer", new Exception("inner<end> detail")).UserMessage());
        Assert.Equal("first", new Exception("first\r\nsecond").UserMessage());
        Assert.Equal("<end>x", new Exception("<end>x").UserMessage());
    }
}
