/*
 * General extension helpers for formatting dates and finding period boundaries, splitting and
 * joining strings, wrapping data and pages in Result, adding Dynamic LINQ filters, and paging in
 * memory. LazyProperty computes its value with a factory on first read.
 */
using System.Collections;
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Dynamic;
using System.Linq.Dynamic.Core;
using Newtonsoft.Json;

namespace Petal.Framework;

public static class ExtensionHelper
{
    #region 日期操作相关

    public static string DateFormat(this DateTime? date, string format = "yyyy-MM-dd")
    {
        return date.HasValue ? date.Value.ToString(format) : string.Empty;
    }

    public static string DateFormat(this DateTime date, string format = "yyyy-MM-dd")
    {
        return date.ToString(format);
    }

    public static string TimeFormat(this DateTime? date, string format = "yyyy-MM-dd HH:mm:ss")
    {
        return date.HasValue ? date.Value.ToString(format) : string.Empty;
    }

    public static string TimeFormat(this DateTime date, string format = "yyyy-MM-dd HH:mm:ss")
    {
        return date.ToString(format);
    }

    /// <summary>
    /// These methods format the date as text and parse it back with Convert.ToDateTime.
    /// </summary>
    public static DateTime BegYear(this DateTime value) => Convert.ToDateTime(value.ToString("yyyy-01-01")).Date;
    public static DateTime BegMonth(this DateTime value) => Convert.ToDateTime(value.ToString("yyyy-MM-01")).Date;

    public static DateTime BegWeek(this DateTime value)
    {
        // Sunday is 0 in DayOfWeek, so (d+6)%7 makes Monday 0 and Sunday 6. On a Sunday the date
        // moves back 6 days to Monday.
        var day = ((int) value.DayOfWeek + 6) % 7;
        return value.AddDays(-day).Date;
    }

    public static DateTime? ToDayLast(this DateTime? date)
    {
        // Gives the last millisecond of the same day, 23:59:59.999.
        return date?.Date.AddDays(1).AddMilliseconds(-1);
    }


    public static DateTime ToDayLast(this DateTime date)
    {
        return date.Date.AddDays(1).AddMilliseconds(-1);
    }

    /// <summary>
    /// 获取下周一时间
    /// </summary>
    /// <param name="date"></param>
    /// <returns></returns>
    public static DateTime NextWeek(this DateTime date)
    {
        // On a Wednesday (3+6)%7 is 2, so 5 days are added to reach Monday. On a Monday 7 days are
        // added. The time of day is kept.
        return date.AddDays(7 - (Convert.ToInt32(date.DayOfWeek) + 6) % 7);
    }

    /// <summary>
    /// 获取下月第一天时间
    /// </summary>
    /// <param name="date"></param>
    /// <returns></returns>
    public static DateTime NextMonth(this DateTime date)
    {
        // Moving to day 1 before adding the month means a day 31 is never clamped. The time of day
        // is kept.
        return date.AddDays(1 - date.Day).AddMonths(1);
    }

    #endregion

    #region 字符串

    public static bool IsNullOrEmpty(this string str)
    {
        return string.IsNullOrEmpty(str);
    }

    /// <summary>
    /// 分割为整数，忽略空项："1/4/" 得到 1, 4
    /// </summary>
    public static List<int> IntSplit(this string str, string sep)
    {
        // A segment that is not an integer throws FormatException.
        return str.Split(sep, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
    }

    public static string ToJoin<T>(this IEnumerable<T> list, string sep)
    {
        // Null elements are written as empty text.
        return string.Join(sep, list);
    }

    public static string ToJson(this object obj)
    {
        return JsonConvert.SerializeObject(obj);
    }

    public static string GetValueOrDefault(this string str, string def)
    {
        return string.IsNullOrEmpty(str) ? def : str;
    }

    public static Result ToResult<T>(this T obj, string msg = null)
    {
        return new Result
        {
            Data = obj,
            Message = msg
        };
    }

    public static Pager<object> ConvertPage<T>(this Pager<T> pager, Func<T, object> action)
    {
        return new Pager<object>
        {
            TotalItems = pager.TotalItems,
            TotalPages = pager.TotalPages,
            Items = pager.Items.Select(t => action.Invoke(t)).ToList()
        };
    }

    public static Result ToPageResult<T>(this Pager<T> pager, Func<T, object> action)
    {
        return pager.ConvertPage(action).ToResult();
    }

    public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> filter, string lambda,
        params dynamic[] vals)
    {
        // The lambda text is parsed by Dynamic LINQ, which binds the placeholders @0, @1 and so on
        // to vals in order. The result is joined to filter through PredicateBuilder.And.
        Expression<Func<T, bool>> newFilter = DynamicExpressionParser.ParseLambda<T, bool>(ParsingConfig.Default, false,
            lambda, vals);
        return PredicateBuilder.And(filter, newFilter);
    }

    public static void ConvertData<T>(this IEnumerable<T> list, Action<T> action)
    {
        foreach (var item in list)
        {
            action?.Invoke(item);
        }
    }

    public static void ForEach<T>(this Pager<T> pager, Action<T> action)
    {
        pager.Items.ForEach(action);
    }

    /// <summary>
    /// Reports whether an element matched, so a found default value of a value type reports true.
    /// </summary>
    public static bool TryFind<T>(this List<T> list, Func<T, bool> filter, out T val)
    {
        // FindIndex stops at the first match.
        var index = list.FindIndex(t => filter(t));
        val = index < 0 ? default : list[index];
        return index >= 0;
    }

    #endregion

    #region linq 分页操作

    /// <summary>
    /// Page is 1-based. TotalPages is the number of pages, and the list is enumerated twice.
    /// </summary>
    public static Pager<T> ToPager<T>(this IEnumerable<T> list, int size, int page)
    {
        var count = list.Count();
        var pager = new Pager<T>
        {
            TotalItems = count,
            Items = list.Skip((page - 1) * size).Take(size).ToList(),
            TotalPages = (count + size - 1) / size
        };
        return pager;
    }

    #endregion

    public static string ToWeekCN(this DateTime? dt)
    {
        return dt == null ? string.Empty : dt.Value.ToWeekCN();
    }

    public static string ToWeekCN(this DateTime dt)
    {
        // The array is indexed by DayOfWeek, so Sunday, at 0, comes first.
        string[] weekdays = ["日", "一", "二", "三", "四", "五", "六"];
        int wk = (int) dt.DayOfWeek;
        return "周" + weekdays[wk];
    }
}

/// <summary>
/// If neither a factory nor a value is given, the first read of Value throws
/// NullReferenceException.
/// </summary>
public class LazyProperty<T>
{
    public LazyProperty(Func<T> valueFactory)
    {
        _valueFactory = valueFactory;
    }

    public LazyProperty()
    {
    }

    public Func<T> _valueFactory { get; set; }

    private T _value;
    private bool _isLoaded;

    public T Value
    {
        get
        {
            // Once loaded, even a null or default result is kept, and the factory is not called
            // again.
            if (!_isLoaded)
            {
                _value = _valueFactory();
                _isLoaded = true;
            }

            return _value;
        }
        set
        {
            // Setting the value marks it as loaded, so the factory never runs after that.
            _isLoaded = true;
            _value = value;
        }
    }
}
