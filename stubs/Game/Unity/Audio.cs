// Stand-in for Unity's AudioSource and AudioClip: a source plays a clip (nothing is heard).
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length;
    }

    public sealed class AudioSource : Behaviour
    {
    }
}
