// Stand-in for Unity's renderer components: MeshFilter, Renderer and MeshRenderer, LineRenderer,
// TextMesh with its Font. They hold what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum TextAlignment
    {
        Left,
        Center,
        Right
    }

    public enum LineAlignment
    {
        View,
        TransformZ
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;

        public Mesh mesh
        {
            // This getter hands back the shared mesh itself, where Unity's mesh getter first makes
            // an instance copy, so edits through it here change every filter sharing that mesh.
            get => sharedMesh;
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        [NonSerialized] MaterialPropertyBlock block;

        // The block's values are copied in; null removes them.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = null;
            if (properties == null) return;
            block = new MaterialPropertyBlock();
            foreach (var pair in properties.values) block.values[pair.Key] = pair.Value;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class LineRenderer : Renderer
    {
        public bool useWorldSpace = true, loop;
        public float startWidth = 1, endWidth = 1;
        public Color startColor = Color.white, endColor = Color.white;
        public LineAlignment alignment;
        public List<Vector3> positions = new List<Vector3>();

        public int positionCount
        {
            get => positions.Count;
            set
            {
                while (positions.Count < value) positions.Add(Vector3.zero);
                if (positions.Count > value) positions.RemoveRange(value, positions.Count - value);
            }
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];

        public void SetPositions(Vector3[] values)
        {
            for (var i = 0; i < values.Length && i < positions.Count; i++) positions[i] = values[i];
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text = "";
        public int fontSize;
        public float characterSize = 1;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public Font font;
        public Color color = Color.white;
    }

    public sealed class Font : Object
    {
        public Material material;
    }
}
