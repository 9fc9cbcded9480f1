/*
 * String-keyed string map; the second constructor copies entries from another map.
 */
namespace MibeNex.Identity.Models;

[Serializable]
public class Attributes : Dictionary<string, string>
{
    public Attributes()
    {
    }

    public Attributes(Attributes items) : base(items)
    {
    }
}
