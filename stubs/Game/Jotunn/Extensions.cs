// Stand-in for Jotunn's extension methods: the mod imports the namespace but calls none of them.
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
    }
}
