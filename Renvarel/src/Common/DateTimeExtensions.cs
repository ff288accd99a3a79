using Renvarel.Context;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Renvarel.Common
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Загоняем таблицу с праздниками в ассоциативный массув
        /// </summary>
        private static Dictionary<DateTime, CALENDAR> Calendar;

        /// <summary>
        /// Loaded once per process from the first db passed in, so later calendar edits are not
        /// seen until restart. A duplicate DAY_DATE makes ToDictionary throw.
        /// </summary>
        public static void LoadCalendar(Context.SharedDbContext db)
        {
            if (Calendar == null)
            {
                Calendar = db.Calendar.ToDictionary(x => x.DAY_DATE);
            }
        }

        /// <summary>
        /// 2020-05-04 Кол-во рабочих дней между двумя датами 
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        public static int BusinessDateDiff(DateTime from, DateTime to)
        {
            // Both ends are counted: Monday to Wednesday with no holidays gives 3, the same day
            // gives 1, and Wednesday back to Monday gives -3.
            var result = 1;
            var sign = from <= to ? 1 : -1;
            while (sign > 0 ? from < to : from > to)
            {
                from = from.AddBusinessDays(sign);
                result++;
            }
            return result * sign;
        }

        /// <summary>
        /// 2021-07-14 Добавляем рабочие "Дни" (без праздника) к дате
        /// </summary>
        /// <param name="value"></param>
        /// <param name="days"></param>
        /// <returns></returns>
        public static DateTime AddBusinessDays(this DateTime value, int days)
        {
            // Zero days returns value unchanged. For example, Friday plus 1 gives Monday when no
            // calendar is loaded.
            var sign = Math.Sign(days);
            var unsignedDays = Math.Abs(days);
            // Before LoadCalendar only Saturday and Sunday are skipped. After it, only days stored
            // with TYPE 1 are skipped, so a weekend missing from the table counts as a working
            // day.
            if (Calendar == null)
            {
                for (var i = 0; i < unsignedDays; i++)
                {
                    do
                    {
                        value = value.AddDays(sign);
                    }
                    while (value.DayOfWeek == DayOfWeek.Saturday || value.DayOfWeek == DayOfWeek.Sunday);
                }
            }
            else
            {
                CALENDAR day;
                for (var i = 0; i < unsignedDays; i++)
                {
                    var weekend = false;
                    do
                    {
                        value = value.AddDays(sign);
                        // The lookup needs an exact DateTime match, time of day included.
                        weekend = Calendar.TryGetValue(value, out day) && day.TYPE == 1;
                    }
                    while (weekend);
                }
            }
            return value;
        }
        
        public static DateTime? WrapDate(this DateTime? value)
        {
            if (value.HasValue)
            {
                return value.Value.Date;
            }
            return null;
        }
    }
}
