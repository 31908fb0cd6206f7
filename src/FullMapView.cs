/*
 * Adjusts the view of the full map while Map.Instance exists. Each Tick finds the map camera by
 * name and records its original zoom, local position and render texture size. It also collects the
 * backdrop children under DirtFinderMapPlayer with their original scale, position and measured
 * size. It then applies the north lock, camera centering or zoom, backdrop enlargement and render
 * quality, in that order, because the backdrop enlargement needs the zoom that ApplyView settled
 * on. Restore writes the recorded values back and then forgets the references. When the map
 * disappears, Forget drops the references without writing anything back.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoMapFix
{
    /// <summary>
    /// Tabマップの表示を調整する。北を上に固定し、地図の中心へ寄せ、拡大率と画質を変え、
    /// 背景を視野に合わせて広げる。
    /// </summary>
    internal sealed class FullMapView
    {
        /// <summary>
        /// 地図全体を収めるときの余白。
        /// </summary>
        private const float MapFitMargin = 1.1f;

        /// <summary>
        /// 背景を角まで広げるときの余白。
        /// </summary>
        private const float BackdropMargin = 1.6f;

        /// <summary>
        /// Found by object name in ResolveCamera; it stays null until a camera with that name
        /// exists.
        /// </summary>
        private UnityEngine.Camera _camera;
        /// <summary>
        /// -1 means no zoom has been recorded; the restore paths check for a positive value first.
        /// </summary>
        private float _vanillaZoom = -1f;
        /// <summary>
        /// Set by SetZoom once this class has changed the zoom, so the original can be put back
        /// later.
        /// </summary>
        private bool _zoomApplied;
        private bool _northApplied;
        /// <summary>
        /// Local position recorded when the camera is found; it undoes the map centering.
        /// </summary>
        private Vector3 _cameraLocalPosition;
        private bool _cameraMoved;
        /// <summary>
        /// Kept only for DescribeInto.
        /// </summary>
        private float _lastRequiredSize;
        private float _lastFactor;
        /// <summary>
        /// Parallel lists, indexed together and filled and cleared as a set by CollectBackdrop and
        /// Forget.
        /// </summary>
        private readonly List<Transform> _backdrop = new List<Transform>();
        private readonly List<Vector3> _backdropScales = new List<Vector3>();
        private readonly List<Vector3> _backdropPositions = new List<Vector3>();
        private readonly List<float> _backdropSizes = new List<float>();
        /// <summary>
        /// Refreshed at most every two seconds by RefreshModuleCache.
        /// </summary>
        private readonly List<MapModule> _moduleCache = new List<MapModule>();

        // 元の描画先の設定を覚えておき、戻すときに用いる。
        private RenderTexture _vanillaTexture;
        private int _vanillaWidth;
        private int _vanillaHeight;
        private int _vanillaAntiAliasing;
        private float _moduleCacheTimer;

        /// <summary>
        /// Faces straight down; module graphics use it directly, and the player graphic combines it
        /// with the heading.
        /// </summary>
        private static readonly Quaternion LookDown = Quaternion.Euler(90f, 0f, 0f);
        private static readonly Quaternion PlayerGraphicDefault = Quaternion.Euler(90f, 0f, 0f);

        internal void Tick(bool northFixed, bool centerOnMap,
            bool overrideZoom, float zoom,
            int resolution, int antiAliasing)
        {
            // Forget rather than Restore: with no map, the references are dropped without writing
            // old values back.
            if (Map.Instance == null)
            {
                Forget();
                return;
            }

            // CollectBackdrop runs before the view is set, and ApplyView returns the zoom that
            // ApplyBackdropScale sizes the backdrop against.
            ResolveCamera();
            CollectBackdrop();
            ApplyNorthFix(northFixed);
            float fittedZoom = ApplyView(centerOnMap, overrideZoom, zoom);
            ApplyBackdropScale(fittedZoom);
            ApplyQuality(resolution, antiAliasing);
        }

        private void Forget()
        {
            // Forget clears the camera and backdrop state but keeps the recorded render texture
            // and its size.
            _camera = null;
            _vanillaZoom = -1f;
            _zoomApplied = false;
            _northApplied = false;
            _cameraMoved = false;
            _backdrop.Clear();
            _backdropScales.Clear();
            _backdropPositions.Clear();
            _backdropSizes.Clear();
            _moduleCache.Clear();
            _moduleCacheTimer = 0f;
        }

        /// <summary>
        /// 変えた値を戻す。
        /// </summary>
        internal void Restore()
        {
            if (_camera != null)
            {
                if (_zoomApplied && _vanillaZoom > 0f)
                {
                    // Zoom is restored only if this class changed it and a real original was
                    // recorded.
                    _camera.orthographicSize = _vanillaZoom;
                }
                if (_cameraMoved)
                {
                    _camera.transform.localPosition = _cameraLocalPosition;
                }

                RenderTexture target = _camera.targetTexture;
                // Quality is reverted only on the texture whose size was recorded, not on a
                // different one the camera now uses.
                if (target != null && target == _vanillaTexture)
                {
                    SetQuality(target, _vanillaWidth, _vanillaHeight, _vanillaAntiAliasing);
                }
            }

            // Each backdrop's scale and local position are put back by index from the parallel
            // lists.
            for (int i = 0; i < _backdrop.Count; i++)
            {
                Transform t = _backdrop[i];
                if (t != null)
                {
                    t.localScale = _backdropScales[i];
                    t.localPosition = _backdropPositions[i];
                }
            }

            if (_northApplied)
            {
                DirtFinderMapPlayer dfmp = DirtFinderMapPlayer.Instance;
                if (dfmp != null)
                {
                    // Undoing the north lock points the map root along the player's current
                    // rotation and resets the player graphic.
                    dfmp.transform.rotation = GetPlayerRotation();
                }
                if (Map.Instance != null && Map.Instance.PlayerGraphicTransform != null)
                {
                    Map.Instance.PlayerGraphicTransform.localRotation = PlayerGraphicDefault;
                }
            }

            // Forget afterwards makes the next Tick find and record everything again.
            Forget();
        }

        /// <summary>
        /// 地図の図のカメラを名で探す。
        /// </summary>
        private void ResolveCamera()
        {
            if (_camera != null)
            {
                return;
            }

            // Inactive cameras are included, and the first one with the matching name is used.
            foreach (UnityEngine.Camera candidate in UnityEngine.Object.FindObjectsByType<UnityEngine.Camera>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (candidate.name != "Dirt Finder Map Camera")
                {
                    continue;
                }
                _camera = candidate;
                _vanillaZoom = candidate.orthographicSize;
                _cameraLocalPosition = candidate.transform.localPosition;

                RenderTexture texture = candidate.targetTexture;
                // The texture size is recorded only for a texture not seen before.
                if (texture != null && texture != _vanillaTexture)
                {
                    _vanillaTexture = texture;
                    _vanillaWidth = texture.width;
                    _vanillaHeight = texture.height;
                    _vanillaAntiAliasing = texture.antiAliasing;
                }
                return;
            }
        }

        /// <summary>
        /// 背景の図（<c>Background</c>、<c>Fog</c>、<c>Scanlines</c>）を集める。
        /// </summary>
        private void CollectBackdrop()
        {
            // The cache counts as valid while its first entry exists; if that entry is destroyed,
            // the whole list is rebuilt.
            if (_backdrop.Count > 0 && _backdrop[0] != null)
            {
                return;
            }

            _backdrop.Clear();
            _backdropScales.Clear();
            _backdropPositions.Clear();
            _backdropSizes.Clear();

            DirtFinderMapPlayer dfmp = DirtFinderMapPlayer.Instance;
            if (dfmp == null)
            {
                return;
            }

            // Only direct children of the player object are checked.
            foreach (Transform child in dfmp.transform)
            {
                if (child.name != "Background" && child.name != "Fog" && child.name != "Scanlines")
                {
                    continue;
                }
                _backdrop.Add(child);
                _backdropScales.Add(child.localScale);
                _backdropPositions.Add(child.localPosition);

                // 寸法は回転を外した状態で量る。
                Quaternion rotation = child.rotation;
                child.rotation = Quaternion.identity;
                _backdropSizes.Add(MeasureSize(child));
                child.rotation = rotation;
            }
        }

        /// <summary>
        /// カメラの倍率と位置を定める。
        /// </summary>
        /// <returns>背景の倍率の計算に用いる、現在の倍率。</returns>
        /// <remarks>
        /// 背景は拡大率に応じて広げる（<see cref="ApplyBackdropScale"/>）。
        /// </remarks>
        private float ApplyView(bool centerOnMap, bool overrideZoom, float zoom)
        {
            if (_camera == null)
            {
                // Without a camera this returns _vanillaZoom, possibly -1, and ApplyBackdropScale
                // then skips because the zoom is not positive.
                return _vanillaZoom;
            }

            if (centerOnMap && MapBounds.TryGet(out Bounds bounds))
            {
                Vector3 position = _camera.transform.position;
                // The camera moves over the centre of the bounds but keeps its height.
                _camera.transform.position = new Vector3(bounds.center.x, position.y, bounds.center.z);
                _cameraMoved = true;

                // 地図の広い方の半幅に余白を掛けた大きさにする。
                float fitted = Mathf.Max(bounds.extents.x, bounds.extents.z) * MapFitMargin;
                SetZoom(fitted);
                return fitted;
            }

            // When centering is turned off, the camera goes back to its recorded local position
            // once.
            if (_cameraMoved)
            {
                _camera.transform.localPosition = _cameraLocalPosition;
                _cameraMoved = false;
            }

            if (overrideZoom)
            {
                SetZoom(zoom);
                return zoom;
            }

            // With neither centering nor a zoom override, the original zoom is written back once
            // and the flag is cleared.
            if (_zoomApplied && _vanillaZoom > 0f)
            {
                _camera.orthographicSize = _vanillaZoom;
                _zoomApplied = false;
            }
            return _vanillaZoom;
        }

        private void SetZoom(float zoom)
        {
            // Only a changed value is written, but the zoom is always marked as applied so it will
            // be restored.
            if (_camera.orthographicSize != zoom)
            {
                _camera.orthographicSize = zoom;
            }
            _zoomApplied = true;
        }

        /// <summary>
        /// 地図を北に合わせて表示する設定を適用する。
        /// </summary>
        private void ApplyNorthFix(bool northFixed)
        {
            DirtFinderMapPlayer dfmp = DirtFinderMapPlayer.Instance;
            if (dfmp == null)
            {
                return;
            }

            // Turning the lock off undoes it once and then leaves the rotations alone.
            if (!northFixed)
            {
                if (_northApplied)
                {
                    _northApplied = false;
                    dfmp.transform.rotation = GetPlayerRotation();
                    if (Map.Instance.PlayerGraphicTransform != null)
                    {
                        Map.Instance.PlayerGraphicTransform.localRotation = PlayerGraphicDefault;
                    }
                }
                return;
            }

            // The player's yaw is read before the map root is reset, and then shown on the player
            // graphic instead.
            float heading = GetPlayerRotation().eulerAngles.y;
            if (dfmp.transform.rotation != Quaternion.identity)
            {
                dfmp.transform.rotation = Quaternion.identity;
            }

            // 向きはプレイヤーの絵の回転で表す。
            Transform graphic = Map.Instance.PlayerGraphicTransform;
            if (graphic != null)
            {
                // LookDown lays the graphic flat first, then the heading turns it about the
                // vertical axis; a heading of 90 turns the flat arrow a quarter turn.
                Quaternion want = Quaternion.Euler(0f, heading, 0f) * LookDown;
                if (graphic.localRotation != want)
                {
                    graphic.localRotation = want;
                }
            }

            RefreshModuleCache();
            // Module graphics are reset to LookDown in world space each tick, so rotating the map
            // root does not leave them tilted.
            foreach (MapModule module in _moduleCache)
            {
                if (module == null)
                {
                    continue;
                }
                Transform marker = module.graphic;
                if (marker != null && marker.rotation != LookDown)
                {
                    marker.rotation = LookDown;
                }
            }

            _northApplied = true;
        }

        private void RefreshModuleCache()
        {
            // Tick receives no time step, so this uses Time.deltaTime; the timer starts at zero,
            // so the first call fills the cache.
            _moduleCacheTimer -= Time.deltaTime;
            if (_moduleCacheTimer > 0f)
            {
                return;
            }
            _moduleCacheTimer = 2f;

            _moduleCache.Clear();
            _moduleCache.AddRange(UnityEngine.Object.FindObjectsByType<MapModule>(FindObjectsSortMode.None));
        }

        /// <remarks>
        /// 背景を視野の広さに余白を掛けた寸法まで広げる。
        /// </remarks>
        private void ApplyBackdropScale(float zoom)
        {
            if (_backdrop.Count == 0 || zoom <= 0f)
            {
                return;
            }

            // The backdrop must cover the view's full height, twice the orthographic size, times
            // the margin; zoom 44 gives 140.8.
            float required = zoom * 2f * BackdropMargin;
            _lastRequiredSize = required;

            for (int i = 0; i < _backdrop.Count; i++)
            {
                Transform t = _backdrop[i];
                float size = _backdropSizes[i];
                if (t == null || size <= 0.0001f)
                {
                    continue;
                }

                // A backdrop measuring 100 gets factor 1.408, and one measuring 200 stays at 1,
                // because the backdrop is never shrunk below its original size.
                float factor = Mathf.Max(1f, required / size);
                _lastFactor = factor;

                Vector3 original = _backdropScales[i];
                // Only the local X and Z scale grow; Y keeps its original value.
                Vector3 scale = new Vector3(
                    original.x * factor,
                    original.y,
                    original.z * factor);
                if (t.localScale != scale)
                {
                    t.localScale = scale;
                }

                // カメラを動かしたときは背景をカメラの真下へ寄せる。
                if (_cameraMoved)
                {
                    Vector3 world = t.position;
                    Vector3 center = _camera.transform.position;
                    // The backdrop moves under the camera's world X and Z and keeps its own
                    // height.
                    t.position = new Vector3(center.x, world.y, center.z);
                }
                else if (t.localPosition != _backdropPositions[i])
                {
                    // Without centering, the recorded local position is written back if it
                    // differs.
                    t.localPosition = _backdropPositions[i];
                }
            }
        }

        /// <summary>
        /// 倍率と背景の様子を書き出す。
        /// </summary>
        internal void DescribeInto(StringBuilder sb)
        {
            // Writes a diagnostic block: the original and current zoom, the camera position, the
            // view and required backdrop sizes, and each backdrop's measured size and transform.
            sb.AppendLine("--- Tabマップ ---");
            if (_camera == null)
            {
                sb.AppendLine("カメラ        : 未検出");
                return;
            }

            sb.AppendLine($"本来の拡大率  : {_vanillaZoom:F2}");
            sb.AppendLine($"現在の拡大率  : {_camera.orthographicSize:F2}");
            sb.AppendLine($"カメラ位置    : {_camera.transform.position}（中心へ移動={_cameraMoved}）");
            sb.AppendLine($"視界の広さ    : {_camera.orthographicSize * 2f:F2}");
            sb.AppendLine($"背景の必要広さ: {_lastRequiredSize:F2}（余白{BackdropMargin}倍込み）");
            // The factor shown is only the one computed for the last backdrop processed.
            sb.AppendLine($"背景の倍率    : {_lastFactor:F2}");

            for (int i = 0; i < _backdrop.Count; i++)
            {
                Transform t = _backdrop[i];
                if (t == null)
                {
                    sb.AppendLine($"  [{i}] 失われた参照");
                    continue;
                }
                // The current size is measured with the backdrop's rotation in place, so a rotated
                // backdrop shows its world-aligned box.
                sb.AppendLine($"  [{t.name}] 本来の広さ={_backdropSizes[i]:F2} 現在の広さ={MeasureSize(t):F2}");
                sb.AppendLine($"        位置={t.position} 大きさ={t.localScale}");
            }
        }

        private void ApplyQuality(int resolution, int antiAliasing)
        {
            if (_camera == null)
            {
                return;
            }

            RenderTexture texture = _camera.targetTexture;
            if (texture == null)
            {
                return;
            }
            // The configured resolution is used for both width and height.
            if (texture.width == resolution && texture.height == resolution
                && texture.antiAliasing == antiAliasing)
            {
                return;
            }

            SetQuality(texture, resolution, resolution, antiAliasing);
        }

        private static void SetQuality(RenderTexture texture, int width, int height, int antiAliasing)
        {
            if (texture.width == width && texture.height == height && texture.antiAliasing == antiAliasing)
            {
                return;
            }

            // The texture is released before its size and anti-aliasing change, and Create
            // allocates it again with the new values.
            texture.Release();
            texture.width = width;
            texture.height = height;
            texture.antiAliasing = antiAliasing;
            texture.Create();
        }

        /// <summary>図形の子要素を含む、水平面での大きい方の辺の長さを量る。</summary>
        private static float MeasureSize(Transform target)
        {
            // Renderers on inactive children are included in the measurement.
            Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
            bool found = false;
            Bounds combined = new Bounds();
            foreach (Renderer r in renderers)
            {
                if (!found)
                {
                    combined = r.bounds;
                    found = true;
                }
                else
                {
                    combined.Encapsulate(r.bounds);
                }
            }

            if (!found)
            {
                // With no renderers the size is 0, which ApplyBackdropScale treats as unusable and
                // skips.
                return 0f;
            }
            return Mathf.Max(combined.size.x, combined.size.z);
        }

        /// <summary>プレイヤーの向きを返す。</summary>
        private static Quaternion GetPlayerRotation()
        {
            Transform source = Map.Instance != null ? Map.Instance.playerTransformSource : null;
            // Identity is used when there is no map or no player source.
            return source != null ? source.rotation : Quaternion.identity;
        }
    }
}
