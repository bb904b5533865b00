// Stand-in for the engine's built-in components (UnityEngine): cameras, renderers, meshes,
// lights and text meshes, holding only what the parts set and read; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        [field: SerializeField] public float nearClipPlane { get; set; } = .3f;
        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
    }

    public class Mesh : Object { }
    public class Material : Object { }
    public class Texture : Object { }
    public sealed class Texture2D : Texture { public static Texture2D whiteTexture { get; } = new() { name = "white" }; }
    public sealed class Font : Object { }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// Keeps nothing here; a Unity block stores the colour for renderers.
        /// </summary>
        public void SetColor(string property, Color color) { }
    }

    public class Renderer : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public Material sharedMaterial { get; set; }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        /// <summary>
        /// Does nothing here, unlike Unity, where the renderer draws with the block's values.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public sealed class Light : Behaviour { }

    public sealed class TextMesh : Component
    {
        [field: SerializeField] public string text { get; set; } = string.Empty;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class CanvasGroup : Component
    {
        public bool blocksRaycasts { get; set; } = true;
    }
}
