/*
 * Draws a second map through its own camera, which is copied from the game's map camera, turned to
 * look straight down, hung under a rig and rendered into a square RenderTexture. Tick runs each
 * frame: it builds the rig when it is missing, keeps the texture in step with the settings, and
 * sets rotation, position and zoom from either the player or the map's bounds. Global
 * Camera.onPreCull and onPostRender hooks change shared scene objects only while this camera
 * renders. They hide the player's backdrop, show a private copy of it, apply the override lists
 * and can turn module graphics downward. RestoreSharedState then undoes every change from parallel
 * lists of recorded originals.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoMapFix;

// ミニマップを「もう一つの地図」として持つ。真上から見下ろす専用カメラで描く。
internal sealed class MinimapView
{
    /// <summary>
    /// Enabled state forced on a renderer only while the minimap camera renders, and put back
    /// afterward.
    /// </summary>
    internal readonly struct RendererOverride
    {
        internal readonly Renderer Renderer;
        internal readonly bool Enabled;

        internal RendererOverride(Renderer renderer, bool enabled)
        {
            Renderer = renderer;
            Enabled = enabled;
        }
    }

    /// <summary>
    /// Local scale given to a transform only during the minimap render.
    /// </summary>
    internal readonly struct ScaleOverride
    {
        internal readonly Transform Transform;
        internal readonly Vector3 Scale;

        internal ScaleOverride(Transform transform, Vector3 scale)
        {
            Transform = transform;
            Scale = scale;
        }
    }

    /// <summary>
    /// Sprite colour shown only during the minimap render.
    /// </summary>
    internal readonly struct ColorOverride
    {
        internal readonly SpriteRenderer Renderer;
        internal readonly Color Color;

        internal ColorOverride(SpriteRenderer renderer, Color color)
        {
            Renderer = renderer;
            Color = color;
        }
    }

    private const string RigName = "RepoMapFix Minimap Rig";
    /// <summary>
    /// Zoom factor when fitting the whole map. Extents of x=40 and z=25 give an orthographic size
    /// of 40 × 1.1 = 44.
    /// </summary>
    private const float MapFitMargin = 1.1f;
    /// <summary>
    /// Backdrop width factor: the copied plate is stretched to cover zoom × 2 × 1.8.
    /// </summary>
    private const float BackdropMargin = 1.8f;
    /// <summary>
    /// Pitch of 90° about X turns the forward axis straight down.
    /// </summary>
    private static readonly Quaternion LookDown = Quaternion.Euler(90f, 0f, 0f);

    private Transform _rig;
    private Camera _camera;
    /// <summary>
    /// Renderers under the player's Background, Fog and Scanlines children, hidden for this camera.
    /// </summary>
    private readonly List<Renderer> _sharedBackdrop = new List<Renderer>();
    /// <summary>
    /// Of the shared backdrop, only the renderers that were on at pre-cull, so restore turns just
    /// those back on.
    /// </summary>
    private readonly List<Renderer> _hiddenBackdrop = new List<Renderer>();
    private Color? _backdropColor;
    private RenderTexture _texture;
    private int _appliedResolution;
    private int _appliedAntiAliasing;
    private bool _northFixed = true;
    /// <summary>
    /// Paired by index with _swappedRotations, these hold transforms turned during one render and
    /// their previous world rotations.
    /// </summary>
    private readonly List<Transform> _swappedModules = new List<Transform>();
    private readonly List<Quaternion> _swappedRotations = new List<Quaternion>();
    /// <summary>
    /// -1 marks that no zoom has been applied, so the first ApplyZoom always sets the size and
    /// scales the backdrop.
    /// </summary>
    private float _appliedZoom = -1f;
    private readonly List<MapModule> _moduleCache = new List<MapModule>();
    /// <summary>
    /// These three lists are indexed together: each copied backdrop renderer, its base local scale,
    /// and its measured size.
    /// </summary>
    private readonly List<Renderer> _ownBackdrop = new List<Renderer>();
    private readonly List<Vector3> _ownBackdropScales = new List<Vector3>();
    private readonly List<float> _ownBackdropSizes = new List<float>();
    private float _moduleCacheTimer;
    /// <summary>
    /// Each pair of lists below records what one Apply step changed and what it replaces, kept for
    /// the matching Restore step.
    /// </summary>
    private readonly List<Renderer> _swappedRenderers = new List<Renderer>();
    private readonly List<bool> _originalEnabled = new List<bool>();
    private readonly List<Transform> _swappedScales = new List<Transform>();
    private readonly List<Vector3> _originalScales = new List<Vector3>();
    private readonly List<SpriteRenderer> _recoloredRenderers = new List<SpriteRenderer>();
    private readonly List<Color> _originalColors = new List<Color>();
    private Bounds _bounds;
    private bool _hasBounds;

    /// <summary>
    /// The hooks are static Unity events, so Dispose must run to unsubscribe them.
    /// </summary>
    internal MinimapView()
    {
        Camera.onPreCull += HandlePreCull;
        Camera.onPostRender += HandlePostRender;
    }

    internal void Dispose()
    {
        Camera.onPreCull -= HandlePreCull;
        Camera.onPostRender -= HandlePostRender;
        Teardown();
    }

    /// <summary>
    /// Shared state is restored first so nothing is left hidden, recoloured or rotated. Destroying
    /// the rig also destroys its child camera and backdrop copies.
    /// </summary>
    internal void Teardown()
    {
        RestoreSharedState();
        if (_rig != null)
        {
            Object.Destroy(_rig.gameObject);
        }

        if (_texture != null)
        {
            _texture.Release();
            Object.Destroy(_texture);
        }

        _rig = null;
        _camera = null;
        _texture = null;
        ResetAppliedState();
    }

    /// <summary>
    /// A zero resolution and an applied zoom of -1 force ApplyTexture and ApplyZoom to act on the
    /// next Tick.
    /// </summary>
    private void ResetAppliedState()
    {
        _sharedBackdrop.Clear();
        _ownBackdrop.Clear();
        _ownBackdropScales.Clear();
        _ownBackdropSizes.Clear();
        _backdropColor = null;
        _hasBounds = false;
        _swappedModules.Clear();
        _swappedRotations.Clear();
        _appliedZoom = -1f;
        _appliedResolution = 0;
        _appliedAntiAliasing = 0;
        _moduleCache.Clear();
        _moduleCacheTimer = 0f;
    }

    internal RenderTexture Texture => _texture;

    internal bool IsReady => _camera != null && _texture != null;

    internal Camera Camera => _camera;

    internal void DescribeFitInto(StringBuilder sb)
    {
        sb.AppendLine("--- Map Fit ---");
        // Bounds are only recorded by the centred path, so a view that follows the player reports
        // them as unmeasured.
        if (!_hasBounds)
        {
            sb.AppendLine("地図の広がり  : 未計測");
            return;
        }

        sb.AppendLine($"中心          : {_bounds.center}");
        sb.AppendLine($"大きさ        : {_bounds.size}");
        sb.AppendLine($"半径(X,Z)     : {_bounds.extents.x:F2}, {_bounds.extents.z:F2}");
        sb.AppendLine($"適用ズーム    : {_appliedZoom:F2}（必要値の{MapFitMargin}倍）");
        if (_rig != null)
        {
            sb.AppendLine($"カメラ中心    : {_rig.position}");
            sb.AppendLine($"中心とのズレ  : X={_rig.position.x - _bounds.center.x:F2} Z={_rig.position.z - _bounds.center.z:F2}");
        }
    }

    /// <summary>
    /// These lists are assigned from outside; null skips that step, and null entries are ignored.
    /// </summary>
    internal List<RendererOverride> RendererOverrides { get; set; }

    internal List<ScaleOverride> ScaleOverrides { get; set; }

    internal List<ColorOverride> ColorOverrides { get; set; }

    internal List<Transform> UprightTransforms { get; set; }

    internal void Tick(float zoom, int resolution, int antiAliasing, bool centerOnMap, bool northFixed)
    {
        var mapPlayer = DirtFinderMapPlayer.Instance;
        if (Map.Instance == null || mapPlayer == null)
        {
            return;
        }

        // A rig or camera destroyed by Unity compares equal to null, so the remains are torn down
        // and rebuilt. When Build finds no map camera, _rig stays null and the next Tick tries
        // again.
        if (_rig == null || _camera == null)
        {
            Teardown();
            Build(mapPlayer);
            if (_rig == null)
            {
                return;
            }
        }

        // This must follow Build because it assigns the texture to _camera.
        ApplyTexture(resolution, antiAliasing);

        _northFixed = northFixed;
        // With north fixed the rig keeps identity rotation; otherwise it turns with the player's
        // yaw, and the child camera's downward pitch stays the same.
        _rig.rotation = northFixed ? Quaternion.identity : Quaternion.Euler(0f, GetPlayerYaw(), 0f);

        RefreshModuleCache();

        if (centerOnMap && TryGetMapBounds(out var bounds))
        {
            // The rig sits over the map's centre at the player's height, so the camera's local
            // height above the rig is kept.
            _rig.position = new Vector3(bounds.center.x, mapPlayer.transform.position.y, bounds.center.z);
            ApplyZoom(Mathf.Max(bounds.extents.x, bounds.extents.z) * MapFitMargin);
        }
        else
        {
            // Otherwise the view follows the player with the configured zoom.
            _rig.position = mapPlayer.transform.position;
            ApplyZoom(zoom);
        }
    }

    /// <summary>
    /// Yaw is 0 when there is no map or no player transform source.
    /// </summary>
    private static float GetPlayerYaw()
    {
        var source = Map.Instance != null ? Map.Instance.playerTransformSource : null;
        return source != null ? source.rotation.eulerAngles.y : 0f;
    }

    /// <summary>
    /// The timer starts at 0, so the first call scans at once; after that, MapModule objects are
    /// rescanned every 2 seconds of frame time.
    /// </summary>
    private void RefreshModuleCache()
    {
        _moduleCacheTimer -= Time.deltaTime;
        if (_moduleCacheTimer > 0f)
        {
            return;
        }

        _moduleCacheTimer = 2f;
        _moduleCache.Clear();
        _moduleCache.AddRange(Object.FindObjectsByType<MapModule>(FindObjectsSortMode.None));
    }

    /// <summary>
    /// Successful bounds are copied for DescribeFitInto, and a failure leaves the previous copy
    /// untouched.
    /// </summary>
    private bool TryGetMapBounds(out Bounds bounds)
    {
        var found = MapBounds.TryGet(out bounds);
        if (found)
        {
            _bounds = bounds;
            _hasBounds = true;
        }

        return found;
    }

    private void Build(DirtFinderMapPlayer mapPlayer)
    {
        var mapCamera = FindMapCamera();
        if (mapCamera == null)
        {
            return;
        }

        // The rig is parented next to the map when the map has a parent, and under the map itself
        // otherwise.
        var containerParent = Map.Instance.transform.parent != null ? Map.Instance.transform.parent : Map.Instance.transform;

        var rigObject = new GameObject(RigName);
        rigObject.transform.SetParent(containerParent, false);
        _rig = rigObject.transform;

        var cameraObject = new GameObject("Minimap Camera");
        cameraObject.transform.SetParent(_rig, false);

        _camera = cameraObject.AddComponent<Camera>();
        _camera.CopyFrom(mapCamera);
        // Only the map camera's local height is kept, so the camera sits straight above the rig's
        // origin.
        cameraObject.transform.localPosition = new Vector3(0f, mapCamera.transform.localPosition.y, 0f);
        // The position and rotation are set after CopyFrom, which also copies the map camera's
        // transform, and the target and rect are reset, so the copy renders full-frame into its
        // own texture.
        cameraObject.transform.localRotation = LookDown;
        _camera.targetTexture = null;
        _camera.rect = new Rect(0f, 0f, 1f, 1f);

        // The backdrop copy supplies the clear colour, so this must run before the background is
        // set; black is used when no colour was found.
        CollectSharedBackdrop(mapPlayer);
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = _backdropColor ?? Color.black;

        Plugin.Log?.LogInfo(
            $"ミニマップカメラを作成: 元カメラのrect={mapCamera.rect} aspect={mapCamera.aspect} " +
            $"元カメラの背景色={mapCamera.backgroundColor}（未使用） " +
            $"板から取得した色={_backdropColor} / " +
            $"背景の描画物={_sharedBackdrop.Count}件（複製{_ownBackdrop.Count}件）");
    }

    // プレイヤー配下の背景・霧・走査線は自分のカメラでは隠す。背景の「板」は自分のリグへ複製し、
    // 複製は自分のカメラで描くときだけ表示して元の地図と二重にしない。背景色は複製した板の素材から取る。
    private void CollectSharedBackdrop(DirtFinderMapPlayer mapPlayer)
    {
        // Only direct children with these three names are taken; a child with any other name is
        // left alone.
        foreach (Transform child in mapPlayer.transform)
        {
            if (child.name != "Background" && child.name != "Fog" && child.name != "Scanlines")
            {
                continue;
            }

            _sharedBackdrop.AddRange(child.GetComponentsInChildren<Renderer>(true));

            if (child.name != "Background")
            {
                continue;
            }

            // The copy is parented to the rig so it moves and turns with the minimap view. World
            // rotation is reset first, so the measured bounds reflect the plate's unrotated size;
            // the local rotation is restored at the end.
            var copy = Object.Instantiate(child.gameObject, _rig);
            copy.name = "Minimap Background";
            copy.transform.localPosition = child.localPosition;
            copy.transform.localScale = child.localScale;
            copy.transform.rotation = Quaternion.identity;
            foreach (var copyRenderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                // The size is read before the copy is switched off, because a disabled renderer
                // reports empty bounds.
                var backdropSize = copyRenderer.bounds.size;
                // Copies start disabled and are switched on only during this camera's pre-cull.
                copyRenderer.enabled = false;
                _ownBackdrop.Add(copyRenderer);
                _ownBackdropScales.Add(copyRenderer.transform.localScale);
                _ownBackdropSizes.Add(Mathf.Max(backdropSize.x, backdropSize.z));

                // The first renderer whose material has _Color sets the background colour, with
                // alpha forced to 1.
                if (_backdropColor != null)
                {
                    continue;
                }

                var material = copyRenderer.sharedMaterial;
                if (material != null && material.HasProperty("_Color"))
                {
                    var materialColor = material.GetColor("_Color");
                    _backdropColor = new Color(materialColor.r, materialColor.g, materialColor.b, 1f);
                }
            }

            copy.transform.localRotation = child.localRotation;
        }
    }

    // 複製した板をカメラの見える範囲に合わせて広げる。
    private void ScaleBackdrop(float zoom)
    {
        // At zoom 20 the view width is 72. A plate measuring 10 then gets a scale factor of 7.2 on
        // X and Z, while Y keeps its base scale.
        var viewWidth = zoom * 2f * BackdropMargin;
        // The count is limited to the shortest of the three parallel lists.
        var pairs = Mathf.Min(_ownBackdrop.Count, Mathf.Min(_ownBackdropScales.Count, _ownBackdropSizes.Count));
        for (var i = 0; i < pairs; i++)
        {
            var renderer = _ownBackdrop[i];
            var pairSize = _ownBackdropSizes[i];
            if (renderer == null || pairSize <= 0.0001f)
            {
                continue;
            }

            // Max(1, …) means a plate is never shrunk below its original scale.
            var scale = Mathf.Max(1f, viewWidth / pairSize);
            var baseScale = _ownBackdropScales[i];
            renderer.transform.localScale = new Vector3(baseScale.x * scale, baseScale.y, baseScale.z * scale);
        }
    }

    private void ApplyTexture(int resolution, int antiAliasing)
    {
        // The texture is rebuilt only when resolution or anti-aliasing changes or when the camera
        // has lost it as its target.
        if (_texture != null && _appliedResolution == resolution && _appliedAntiAliasing == antiAliasing && _camera.targetTexture == _texture)
        {
            return;
        }

        if (_texture != null)
        {
            _texture.Release();
            Object.Destroy(_texture);
        }

        // The texture is square with a 16-bit depth buffer.
        var renderTexture = new RenderTexture(resolution, resolution, 16, RenderTextureFormat.ARGB32);
        renderTexture.name = "RepoMapFix Minimap";
        renderTexture.filterMode = FilterMode.Point;
        renderTexture.antiAliasing = antiAliasing;
        _texture = renderTexture;
        _texture.Create();
        _camera.targetTexture = _texture;
        _appliedResolution = resolution;
        _appliedAntiAliasing = antiAliasing;
    }

    private void ApplyZoom(float zoom)
    {
        // Exact float equality skips resizing while the zoom is unchanged. The centred path yields
        // the same value only while the bounds stay the same.
        if (_appliedZoom == zoom)
        {
            return;
        }

        _camera.orthographicSize = zoom;
        _appliedZoom = zoom;
        ScaleBackdrop(zoom);
    }

    private static Camera FindMapCamera()
    {
        // The search includes inactive objects and returns the first camera with this exact name,
        // or null.
        foreach (var camera in Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (camera.name == "Dirt Finder Map Camera")
            {
                return camera;
            }
        }

        return null;
    }

    private void HandlePreCull(Camera camera)
    {
        // The hook fires for every camera in the scene, and this method acts only for the minimap
        // camera.
        if (camera == null || camera != _camera)
        {
            return;
        }

        SetSharedBackdropVisible(false);
        SetRenderers(_ownBackdrop, true);
        ApplyRendererOverrides();
        ApplyScaleOverrides();
        ApplyColorOverrides();

        // Rotation records are cleared even when north is not fixed, so a later restore turns
        // nothing back.
        _swappedModules.Clear();
        _swappedRotations.Clear();
        if (!_northFixed)
        {
            return;
        }

        foreach (var mapModule in _moduleCache)
        {
            if (mapModule == null)
            {
                continue;
            }

            var graphic = mapModule.graphic;
            if (graphic == null)
            {
                continue;
            }

            _swappedModules.Add(graphic);
            _swappedRotations.Add(graphic.rotation);
            // With north fixed the camera's world rotation equals LookDown, so these graphics take
            // the camera's own orientation for this render.
            graphic.rotation = LookDown;
        }

        if (UprightTransforms == null)
        {
            return;
        }

        foreach (var item in UprightTransforms)
        {
            if (item == null)
            {
                continue;
            }

            _swappedModules.Add(item);
            _swappedRotations.Add(item.rotation);
            item.rotation = LookDown;
        }
    }

    private void HandlePostRender(Camera camera)
    {
        if (camera == null || camera != _camera)
        {
            return;
        }

        // Running after each render of this camera, this returns the scene to how the main map
        // expects it before the next camera draws.
        RestoreSharedState();
    }

    /// <summary>
    /// This is also called by Teardown; with empty records it only switches the backdrop copies off
    /// again.
    /// </summary>
    private void RestoreSharedState()
    {
        SetSharedBackdropVisible(true);
        SetRenderers(_ownBackdrop, false);
        RestoreRendererOverrides();
        RestoreScaleOverrides();
        RestoreColorOverrides();

        for (var i = 0; i < _swappedModules.Count; i++)
        {
            var module = _swappedModules[i];
            if (module != null)
            {
                module.rotation = _swappedRotations[i];
            }
        }

        _swappedModules.Clear();
        _swappedRotations.Clear();
    }

    private void SetSharedBackdropVisible(bool visible)
    {
        // Only the renderers that were on are hidden and shown again, so one the map had off
        // stays off.
        if (visible)
        {
            SetRenderers(_hiddenBackdrop, true);
            _hiddenBackdrop.Clear();
            return;
        }

        // Only renderers that are on now are recorded, which is why a renderer the map had turned
        // off stays off after restore.
        foreach (var renderer in _sharedBackdrop)
        {
            if (renderer != null && renderer.enabled)
            {
                _hiddenBackdrop.Add(renderer);
            }
        }

        SetRenderers(_sharedBackdrop, false);
    }

    private void ApplyColorOverrides()
    {
        // Records from the previous render are dropped before new ones are taken, so restore only
        // touches what this render changed.
        _recoloredRenderers.Clear();
        _originalColors.Clear();
        if (ColorOverrides == null)
        {
            return;
        }

        foreach (var item in ColorOverrides)
        {
            if (item.Renderer == null)
            {
                continue;
            }

            _recoloredRenderers.Add(item.Renderer);
            _originalColors.Add(item.Renderer.color);
            item.Renderer.color = item.Color;
        }
    }

    private void RestoreColorOverrides()
    {
        for (var i = 0; i < _recoloredRenderers.Count; i++)
        {
            var renderer = _recoloredRenderers[i];
            if (renderer != null)
            {
                renderer.color = _originalColors[i];
            }
        }

        _recoloredRenderers.Clear();
        _originalColors.Clear();
    }

    /// <summary>
    /// Each renderer is written only when its state differs from the requested one.
    /// </summary>
    private static void SetRenderers(List<Renderer> renderers, bool enabled)
    {
        foreach (var renderer in renderers)
        {
            if (renderer != null && renderer.enabled != enabled)
            {
                renderer.enabled = enabled;
            }
        }
    }

    /// <summary>
    /// The original enabled flag is recorded before overwriting, in the same order as
    /// _swappedRenderers, for RestoreRendererOverrides.
    /// </summary>
    private void ApplyRendererOverrides()
    {
        _swappedRenderers.Clear();
        _originalEnabled.Clear();
        if (RendererOverrides == null)
        {
            return;
        }

        foreach (var item in RendererOverrides)
        {
            if (item.Renderer == null)
            {
                continue;
            }

            _swappedRenderers.Add(item.Renderer);
            _originalEnabled.Add(item.Renderer.enabled);
            item.Renderer.enabled = item.Enabled;
        }
    }

    /// <summary>
    /// A renderer destroyed since pre-cull is skipped, while its index still stays paired with its
    /// recorded flag.
    /// </summary>
    private void RestoreRendererOverrides()
    {
        for (var i = 0; i < _swappedRenderers.Count; i++)
        {
            var renderer = _swappedRenderers[i];
            if (renderer != null)
            {
                renderer.enabled = _originalEnabled[i];
            }
        }

        _swappedRenderers.Clear();
        _originalEnabled.Clear();
    }

    /// <summary>
    /// Each transform's local scale is recorded before the override is written, paired by index for
    /// RestoreScaleOverrides.
    /// </summary>
    private void ApplyScaleOverrides()
    {
        _swappedScales.Clear();
        _originalScales.Clear();
        if (ScaleOverrides == null)
        {
            return;
        }

        foreach (var item in ScaleOverrides)
        {
            if (item.Transform == null)
            {
                continue;
            }

            _swappedScales.Add(item.Transform);
            _originalScales.Add(item.Transform.localScale);
            item.Transform.localScale = item.Scale;
        }
    }

    /// <summary>
    /// Scales are restored by index, and destroyed transforms are skipped.
    /// </summary>
    private void RestoreScaleOverrides()
    {
        for (var i = 0; i < _swappedScales.Count; i++)
        {
            var transform = _swappedScales[i];
            if (transform != null)
            {
                transform.localScale = _originalScales[i];
            }
        }

        _swappedScales.Clear();
        _originalScales.Clear();
    }
}
