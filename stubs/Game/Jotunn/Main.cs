// Stand-in for Jotunn's plugin class: only its GUID, which mods name as their dependency.
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
