/*
 * Sets global Mapster rules that compare member names after cutting off everything up to the first
 * underscore and lower-casing the rest, so "m_Name" matches "name". PreserveReference keeps shared
 * and circular references when mapping. The static constructor runs on first use of MapHelper, so
 * Adapt calls made before then use Mapster's defaults.
 */
using Mapster;

namespace Petal.Framework;

public static class MapHelper
{
    static MapHelper()
    {
        TypeAdapterConfig.GlobalSettings.Default.PreserveReference(true).NameMatchingStrategy(new NameMatchingStrategy
        {
            SourceMemberNameConverter = name => StripPrefix(name).ToLowerInvariant(),
            DestinationMemberNameConverter = name => StripPrefix(name).ToLowerInvariant()
        });
    }

    private static string StripPrefix(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;

        var idx = name.IndexOf('_');
        // Only the first underscore is cut, so "a_b_c" becomes "b_c".
        return idx > -1 ? name.Substring(idx + 1) : name;
    }

    public static T2 MapTo<T1, T2>(this T1 from)
    {
        return from.Adapt<T1, T2>();
    }

    public static TDest MapTo<TDest>(this object from)
    {
        return from.Adapt<TDest>();
    }

    public static TDest MapTo<TSource, TDest>(this TSource from, TDest to)
    {
        // Maps onto the existing instance to instead of creating a new one.
        return from.Adapt(to);
    }

    public static List<T2> MapToList<T1, T2>(this List<T1> val)
    {
        return val.Adapt<List<T2>>();
    }
}
