// Stand-in for the engine (Unity): renderers, materials, textures, sprites and cameras. No pixel is rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Renderer : Component
    {
        private Material _material;
        private bool _instanced;

        public bool enabled { get; set; } = true;

        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }

        /// <summary>The renderer's own box before its transform; the scene sets it for renderers other than sprites.</summary>
        public Bounds localBounds { get; set; }

        public Material sharedMaterial
        {
            get => _material;
            set
            {
                _material = value;
                _instanced = false;
            }
        }

        /// <summary>A copy of the shared material that belongs to this renderer alone, made on first read.</summary>
        public Material material
        {
            get
            {
                if (!_instanced && _material != null)
                {
                    _material = new Material(_material) { name = _material.name + " (Instance)" };
                    _instanced = true;
                }

                return _material;
            }
        }

        /// <summary>The axis-aligned world box around the local box carried through the transform; empty while the renderer is off or its GameObject inactive.</summary>
        public Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy)
                {
                    return default;
                }

                var local = localBounds;
                var world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (var corner = 1; corner < 8; corner++)
                {
                    world.Encapsulate(transform.TransformPoint(new Vector3(
                        (corner & 1) == 0 ? local.min.x : local.max.x,
                        (corner & 2) == 0 ? local.min.y : local.max.y,
                        (corner & 4) == 0 ? local.min.z : local.max.z)));
                }

                return world;
            }
        }

        internal override Component CloneFor(GameObject owner)
        {
            var clone = (Renderer)base.CloneFor(owner);
            clone._instanced = false;
            return clone;
        }
    }

    public class SpriteRenderer : Renderer
    {
        private Sprite _sprite;

        public Color color { get; set; } = Color.white;

        public Sprite sprite
        {
            get => _sprite;
            set
            {
                _sprite = value;
                if (value == null)
                {
                    localBounds = default;
                    return;
                }

                var size = new Vector3(value.rect.width / value.pixelsPerUnit, value.rect.height / value.pixelsPerUnit, 0f);
                localBounds = new Bounds(new Vector3((0.5f - value.pivot.x) * size.x, (0.5f - value.pivot.y) * size.y, 0f), size);
            }
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Any name gives a shader, made and cached on first request, whereas Unity's Shader.Find
        /// returns null for a shader it does not know.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Shaders.TryGetValue(name, out var shader))
            {
                Shaders[name] = shader = new Shader { name = name };
            }

            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
        }

        public Shader shader { get; set; }

        /// <summary>
        /// True only for names already given a colour through SetColor or copied from a source
        /// material; Unity answers from the shader's declared properties.
        /// </summary>
        public bool HasProperty(string name) => _colors.ContainsKey(name);

        public Color GetColor(string name) => _colors.TryGetValue(name, out var color) ? color : default;

        public void SetColor(string name, Color value) => _colors[name] = value;
    }

    public class Texture : Object
    {
        public int width { get; set; }

        public int height { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;

        /// <summary>
        /// The format and mip-chain arguments are ignored; only the size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var white = new Color32[16];
                    for (var i = 0; i < white.Length; i++)
                    {
                        white[i] = new Color32(255, 255, 255, 255);
                    }

                    _white.SetPixels32(white);
                }

                return _white;
            }
        }

        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();

        /// <summary>
        /// Does nothing here; in Unity it uploads the pixels set before it to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public class RenderTexture : Texture
    {
        private bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public RenderTextureFormat format { get; }

        public int antiAliasing { get; set; } = 1;

        /// <summary>
        /// Only a flag is set; unlike Unity, no GPU resource is made.
        /// </summary>
        public bool Create() => _created = true;

        public void Release() => _created = false;

        public bool IsCreated() => _created;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        /// <summary>The pivot as a fraction of the rect, (0.5, 0.5) being the centre.</summary>
        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;

        public static CameraCallback onPostRender;

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        public float aspect { get; set; } = 1f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public int cullingMask { get; set; } = -1;

        public float depth { get; set; }

        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; }

        public RenderTexture targetTexture { get; set; }

        /// <summary>The texture this camera draws into: its target while one is set.</summary>
        public RenderTexture activeTexture => targetTexture;

        /// <summary>Copies the other camera's settings, and its transform and layer as the engine does.</summary>
        public void CopyFrom(Camera other)
        {
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            aspect = other.aspect;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask;
            depth = other.depth;
            rect = other.rect;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
        }
    }
}
