// Stand-in for Jotunn's RenderManager: an icon for a prefab. Nothing is drawn here; the icon is a
// blank 128x128 sprite named after the object.
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public Sprite Render(GameObject target, Quaternion rotation = default)
        {
            Texture2D texture = new Texture2D(128, 128) { name = target.name };
            return Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f));
        }
    }
}
