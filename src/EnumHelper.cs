/*
 * Lists an enum type's members as pairs of display text and int value, and caches each list under
 * the type's name in lower case. The display text is the member's Description attribute, or else
 * the field name. The GetEnumDesc methods map a value to its text, and GetEnumValue and GetEnum
 * map the text back.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;

namespace Petal.Framework;

public class EnumHelper
{
    /// <summary>
    /// The cache is shared by all callers and threads. Its keys are names in lower case.
    /// </summary>
    private static ConcurrentDictionary<string, List<EnumItem>> EnumCache = new ConcurrentDictionary<string, List<EnumItem>>();

    public static List<EnumItem> GetEnumList<T>() where T : Enum
    {
        var enumType = typeof(T);
        return GetEnumCache(enumType.FullName, enumType);
    }

    public static List<EnumItem> GetEnumList(string name)
    {
        return GetEnumCache(name);
    }

    private static List<EnumItem> GetEnumCache(string name, Type enumType = null)
    {
        // Keys are lower-case, so lookups by name ignore case; a type is keyed by its full name, so
        // types with the same short name in different namespaces keep their own entries.
        var key = name.ToLower();
        // An empty cached list counts as a miss, so a name that cannot be resolved is looked up
        // again on every call.
        if (!(EnumCache.TryGetValue(key, out var result) && result.Count > 0))
        {
            var list = new List<EnumItem>();
            // A name passed alone goes to Type.GetType with its original case. Type.GetType needs
            // an assembly-qualified name for types outside the calling assembly and the core
            // library.
            enumType = enumType ?? Type.GetType(name);
            if (enumType != null)
            {
                // 获取枚举字段
                var fieldInfos = enumType.GetFields();
                // An enum's value__ field has the underlying numeric type, not the enum type, so
                // the IsEnum test keeps only the members.
                foreach (var fieldInfo in fieldInfos)
                {
                    //得到所有的枚举量
                    if (fieldInfo.FieldType.IsEnum)
                    {
                        //得到枚举的description
                        var att = fieldInfo.GetCustomAttribute<DescriptionAttribute>();
                        // The enum's underlying type must be int, because unboxing the member
                        // value to int fails for any other type.
                        var enumText = att != null ? att.Description : fieldInfo.Name;

                        //获得枚举value值
                        var value = (int) enumType.InvokeMember(
                            fieldInfo.Name,
                            BindingFlags.GetField,
                            null, null, null
                        );
                        list.Add(new EnumItem
                        {
                            Name = enumText,
                            Value = value
                        });
                    }
                }
            }

            result = list;
            // Two threads that miss at the same time both build the list, and the last write
            // stays.
            EnumCache[key] = result;
        }

        return result;
    }

    public static string GetEnumDesc<T>(T? val) where T : struct, Enum
    {
        if (val == null)
        {
            return null;
        }
        var value = Convert.ToInt32(val);
        return GetEnumDesc<T>(value);
    }

    public static string GetEnumDesc<T>(T val) where T : Enum
    {
        var value = Convert.ToInt32(val);
        return GetEnumDesc<T>(value);
    }

    public static string GetEnumDesc<T>(int val) where T : Enum
    {
        // Returns null when no member has this value.
        var item = GetEnumList<T>().FirstOrDefault(t => t.Value == val);
        return item?.Name;
    }

    public static int? GetEnumValue<T>(string name) where T : Enum
    {
        // The text must match the display text exactly, including case.
        var item = GetEnumList<T>().FirstOrDefault(t => t.Name == name);
        if (item != null)
        {
            return item.Value;
        }

        return null;
    }

    public static T? GetEnum<T>(string name) where T : struct, Enum
    {
        var item = GetEnumList<T>().FirstOrDefault(t => t.Name == name);
        if (item != null)
        {
            var value = (T) Enum.ToObject(typeof(T), item.Value);
            return value;
        }

        return null;
    }
}
