/*
 * Supplies NPoco's mapping data from builders cached per type. The cache is static and shared by
 * every factory instance, so a type's builder keeps the mapper collection of whichever factory
 * first asked for that type. ForType and TableInfoForType each build from that cached builder on
 * every call. ForObject goes through NPoco's static path and passes ForType to it for type
 * lookups.
 */
using System.Collections.Concurrent;
using NPoco;

namespace Petal.Framework;

/// <summary>
/// 用CustomPocoDataBuilder构建映射，使前缀、Ext与BaseIgnore生效；每个类型只构建一次
/// </summary>
public class CustomPocoDataFactory : IPocoDataFactory
{
    private static readonly ConcurrentDictionary<Type, InitializedPocoDataBuilder> Builders = new();
    private readonly IMapperCollection _mapper;

    public CustomPocoDataFactory(IMapperCollection mapper)
    {
        _mapper = mapper;
    }

    public PocoData ForType(Type type)
    {
        return Builder(type).Build();
    }

    public TableInfo TableInfoForType(Type type)
    {
        return Builder(type).BuildTableInfo();
    }

    public PocoData ForObject(object o, string primaryKeyName, bool autoIncrement)
    {
        return PocoDataFactory.ForObjectStatic(o, primaryKeyName, autoIncrement, ForType, _mapper);
    }

    private InitializedPocoDataBuilder Builder(Type type)
    {
        PocoDataFactory.Guard(type);
        // The cast throws InvalidCastException unless the injected collection is a
        // MapperCollection.
        return Builders.GetOrAdd(type, t => new CustomPocoDataBuilder(t, (MapperCollection) _mapper).Init());
    }
}
