/*
 * Holds one enum member as display text and int value.
 */
namespace Petal.Framework;

public class EnumItem
{
    public string Name { get; set; }
    public int Value { get; set; }
}
