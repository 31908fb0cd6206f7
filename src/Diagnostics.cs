/*
 * Builds one text report about the minimap and the game's map objects, then writes it both to the
 * BepInEx log and to a file. Dump appends sections in a fixed order to a single StringBuilder. The
 * sections are: screen and canvas scale, the own minimap camera, what the view, marker and
 * full-map objects describe about themselves, extraction tile colours and points, the map camera
 * and its ancestors, the map root, the player marker and a few map modules. Most sections print
 * NOT FOUND or a placeholder when their object is missing, so the report continues. Only Save
 * catches exceptions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RepoMapFix
{
    /// <summary>
    /// Silences an editor analysis hint only; it has no effect at runtime.
    /// </summary>
    [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
    internal static class Diagnostics
    {
        internal static void Dump(ManualLogSource logger, MinimapView view, EntityMarkers markers, FullMapView fullMap, string savePath)
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("========== RepoMapFix Diagnostics ==========");
            DumpScreen(sb);
            DumpMinimapCamera(sb, view);
            // view, markers and fullMap may be null. The ?. calls then drop those sections
            // entirely, header included, while the static dumps always run.
            view?.DescribeFitInto(sb);
            markers?.DescribeInto(sb);
            fullMap?.DescribeInto(sb);
            DumpExtractionColors(sb);

            DumpCamera(sb);
            DumpMapRoot(sb);
            DumpPlayerMarker(sb);
            DumpModules(sb);
            sb.AppendLine("========== End Diagnostics ==========");
            // The log and the file receive the same text, built by two separate ToString calls.
            logger.LogInfo(sb.ToString());
            Save(logger, sb.ToString(), savePath);
        }

        private static void Save(ManualLogSource logger, string text, string savePath)
        {
            try
            {
                // A null or empty savePath falls back to a fixed file name under the BepInEx root
                // folder. Any other value is used as given, relative or absolute.
                var path = string.IsNullOrEmpty(savePath)
                    ? System.IO.Path.Combine(Paths.BepInExRootPath, "RepoMapFix_diagnostics.txt")
                    : savePath;
                // 相対パスはゲームフォルダで解決される。書き出し先のフォルダが無ければ作る。
                var directory = System.IO.Path.GetDirectoryName(path);
                // GetDirectoryName gives an empty string for a bare file name, so no folder is
                // created then. CreateDirectory also creates any missing parent folders.
                if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }
                // WriteAllText replaces an existing file, so each dump overwrites the last one at
                // the same path. A bad path or missing permission ends in the warning below, not
                // an exception.
                System.IO.File.WriteAllText(path, text);
                logger.LogInfo("診断内容を書き出しました: " + path);
            }
            catch (System.Exception e)
            {
                logger.LogWarning("診断内容の書き出しに失敗しました: " + e.Message);
            }
        }

        // 画面の大きさと、ルートのCanvasごとの拡大率を書く。
        private static void DumpScreen(StringBuilder sb)
        {
            sb.AppendLine("--- 画面とUIの拡大率 ---");
            sb.AppendLine($"画面            : {Screen.width}x{Screen.height}");
            var canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            foreach (var c in canvases)
            {
                if (!c.isRootCanvas)
                {
                    continue;
                }
                sb.AppendLine($"  [{c.name}] 拡大率={c.scaleFactor:F3}");
                // A root canvas without a CanvasScaler gets only its scale line.
                var scaler = c.GetComponent<CanvasScaler>();
                if (scaler != null)
                {
                    sb.AppendLine($"        方式={scaler.uiScaleMode} 基準={scaler.referenceResolution}");
                }
            }
        }

        private static void DumpMinimapCamera(StringBuilder sb, MinimapView view)
        {
            sb.AppendLine("--- Minimap Camera (self) ---");
            // view.Camera is checked too, so a view that exists but has no camera yet reports NOT
            // BUILT.
            if (view == null || view.Camera == null)
            {
                sb.AppendLine("NOT BUILT");
                return;
            }
            var cam = view.Camera;
            sb.AppendLine("path            : " + GetPath(cam.transform));
            sb.AppendLine($"enabled         : {cam.enabled} activeInHierarchy={cam.gameObject.activeInHierarchy}");
            sb.AppendLine($"world position  : {cam.transform.position}");
            sb.AppendLine($"world rotation  : {cam.transform.rotation.eulerAngles}");
            sb.AppendLine($"orthographic    : {cam.orthographic} size={cam.orthographicSize}");
            sb.AppendLine($"clip            : near={cam.nearClipPlane} far={cam.farClipPlane}");
            sb.AppendLine($"cullingMask     : {cam.cullingMask}");
            sb.AppendLine($"clearFlags      : {cam.clearFlags} color={cam.backgroundColor}");
            sb.AppendLine($"depth           : {cam.depth} rect={cam.rect}");
            DumpTexture(sb, "targetTexture", cam.targetTexture);
            if (view.Texture != null)
            {
                // IsCreated reports whether the render texture's GPU resource currently exists. It
                // can be false even though the object is assigned.
                sb.AppendLine($"texture created : {view.Texture.IsCreated()}");
            }
        }

        // 納品場所の状態ごとに使われる地図タイルの色を書く。
        private static void DumpExtractionColors(StringBuilder sb)
        {
            sb.AppendLine("--- 納品所の地図タイルの色 ---");
            // Returning here also skips DumpExtractionPoints, which reads Map.Instance without a
            // check of its own.
            if (Map.Instance == null)
            {
                sb.AppendLine("NOT FOUND");
                return;
            }
            DumpPrefabColor(sb, "起動中(Active)相当の通常床", Map.Instance.FloorObject1x1);
            DumpPrefabColor(sb, "納品済み(Used)の床", Map.Instance.FloorUsed);
            DumpPrefabColor(sb, "納品済み(Used)の壁", Map.Instance.WallUsed);
            DumpPrefabColor(sb, "未起動(Inactive)の床", Map.Instance.FloorInactive);
            DumpPrefabColor(sb, "未起動(Inactive)の壁", Map.Instance.WallInactive);
            DumpPrefabColor(sb, "トラックの床", Map.Instance.FloorTruck);

            DumpExtractionPoints(sb);
        }

        // 納品場所ごとに、状態と階、差し替えるタイルの枚数と種類を書く。
        private static void DumpExtractionPoints(StringBuilder sb)
        {
            var points = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
            sb.AppendLine($"--- 納品所 {points.Length}個 ---");
            // currentState is read by reflection. If the field is absent, stateField is null and
            // every point's state prints the unavailable placeholder.
            var stateField = AccessTools.Field(typeof(ExtractionPoint), "currentState");
            sb.AppendLine($"  プレイヤーの階 : {Map.Instance.PlayerLayer}");
            for (int i = 0; i < points.Length; i++)
            {
                var point = points[i];
                var state = stateField != null ? stateField.GetValue(point) : null;
                // The layer is looked up 0.01 above the point's y; for example, a point at y=4.00
                // is looked up at 4.01.
                var pointLayer = Map.Instance.GetLayerParent(point.transform.position.y + 0.01f).layer;
                var layerGap = Mathf.Abs(pointLayer - Map.Instance.PlayerLayer);
                // The label treats a point as shown when its layer is within one of the player's.
                // With the player on layer 2, a point on 3 gives gap 1 and the shown text. A point
                // on 0 gives gap 2 and the not-shown text with 2.
                var showing = layerGap <= 1 ? "表示される階" : $"表示されない階（{layerGap}階ぶん離れている）";
                sb.AppendLine($"  [{i}] 状態={state ?? "取得不可"} 施錠={point.isLocked}");
                sb.AppendLine($"      階={pointLayer} → {showing}");
                sb.AppendLine("      未起動時のタイル : " + DescribeTypes(point.mapInactive));
                sb.AppendLine("      起動中のタイル   : " + DescribeTypes(point.mapActive));
                sb.AppendLine("      納品済みのタイル : " + DescribeTypes(point.mapUsed));
            }
        }

        private static string DescribeTypes(DirtFinderMapFloor[] floors)
        {
            if (floors == null || floors.Length == 0)
            {
                return "なし";
            }
            // Type names are deduplicated by the HashSet, in no fixed order. The count is the full
            // array length, null entries included, so three tiles of one type print as 3 with one
            // name.
            var types = new System.Collections.Generic.HashSet<string>();
            foreach (var floor in floors)
            {
                if (floor != null)
                {
                    types.Add(floor.Type.ToString());
                }
            }
            return $"{floors.Length}枚 [{string.Join(", ", types)}]";
        }

        private static void DumpPrefabColor(StringBuilder sb, string label, GameObject prefab)
        {
            if (prefab == null)
            {
                sb.AppendLine($"{label,-26}: なし");
                return;
            }
            // Passing true includes inactive children, so renderers on disabled objects are still
            // found.
            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                sb.AppendLine($"{label,-26}: 描画物なし");
                return;
            }
            // 素材を持つ最初の描画物だけ見る。色が違うかどうかの確認に十分。
            foreach (var renderer in renderers)
            {
                var mat = renderer.sharedMaterial;
                if (mat == null)
                {
                    continue;
                }
                // Shaders without a _Color or _EmissionColor property get a placeholder instead of
                // a colour value.
                var color = mat.HasProperty("_Color") ? mat.GetColor("_Color").ToString() : "（色の項目なし）";
                var emission = mat.HasProperty("_EmissionColor") ? mat.GetColor("_EmissionColor").ToString() : "-";
                sb.AppendLine($"{label,-26}: shader={mat.shader?.name} color={color} emission={emission}");
                return;
            }
            // Reached only when every renderer has a null sharedMaterial.
            sb.AppendLine($"{label,-26}: 素材なし");
        }


        private static void DumpCamera(StringBuilder sb)
        {
            Camera cam = null;
            // The camera is found by exact GameObject name, inactive ones included. If several
            // share the name, the first in an unspecified order is used.
            foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (c.gameObject.name == "Dirt Finder Map Camera")
                {
                    cam = c;
                    break;
                }
            }
            sb.AppendLine("--- Map Camera ---");
            if (cam == null)
            {
                sb.AppendLine("NOT FOUND");
                return;
            }
            sb.AppendLine("path            : " + GetPath(cam.transform));
            sb.AppendLine($"world rotation  : {cam.transform.rotation.eulerAngles}");
            sb.AppendLine($"local rotation  : {cam.transform.localRotation.eulerAngles}");
            sb.AppendLine($"local position  : {cam.transform.localPosition}");
            sb.AppendLine($"orthographic    : {cam.orthographic} size={cam.orthographicSize}");
            sb.AppendLine($"cullingMask     : {cam.cullingMask}");
            DumpTexture(sb, "targetTexture", cam.targetTexture);
            DumpTexture(sb, "activeTexture", cam.activeTexture);

            sb.AppendLine("--- Camera ancestors (rotation of each) ---");
            // Starts at the parent and walks up to the scene root, so the camera itself is not
            // repeated.
            var t = cam.transform.parent;
            while (t != null)
            {
                sb.AppendLine($"  {t.name,-32} localRot={t.localRotation.eulerAngles} worldRot={t.rotation.eulerAngles}");
                t = t.parent;
            }
            if (cam.transform.parent != null)
            {
                sb.AppendLine("--- Siblings under camera's parent ---");
                // The camera's own object is listed too, as it is a child of the same parent.
                foreach (Transform child in cam.transform.parent)
                {
                    var r = child.GetComponent<Renderer>();
                    sb.AppendLine($"  {child.name,-32} active={child.gameObject.activeSelf} renderer={(r == null ? "-" : r.GetType().Name)} localRot={child.localRotation.eulerAngles}");
                }
            }
        }

        private static void DumpTexture(StringBuilder sb, string label, RenderTexture rt)
        {
            if (rt == null)
            {
                sb.AppendLine($"{label,-16}: null");
                return;
            }
            sb.AppendLine($"{label,-16}: {rt.width}x{rt.height} AA={rt.antiAliasing} filter={rt.filterMode} format={rt.format}");
        }

        private static void DumpMapRoot(StringBuilder sb)
        {
            sb.AppendLine("--- Map.Instance ---");
            if (Map.Instance == null)
            {
                sb.AppendLine("NOT FOUND");
                return;
            }
            sb.AppendLine("path            : " + GetPath(Map.Instance.transform));
            sb.AppendLine($"world rotation  : {Map.Instance.transform.rotation.eulerAngles}");
            sb.AppendLine($"Active          : {Map.Instance.Active}");
            sb.AppendLine($"Scale           : {Map.Instance.Scale}");
            sb.AppendLine($"PlayerLayer     : {Map.Instance.PlayerLayer}");
            // OverLayerParent goes through GetPath and .rotation, so it is used as a Transform
            // here.
            if (Map.Instance.OverLayerParent != null)
            {
                sb.AppendLine($"OverLayerParent : {GetPath(Map.Instance.OverLayerParent)} worldRot={Map.Instance.OverLayerParent.rotation.eulerAngles}");
            }
            if (Map.Instance.ActiveParent != null)
            {
                sb.AppendLine("--- Children under Map.ActiveParent ---");
                // Only direct children are listed, not deeper descendants.
                foreach (Transform child in Map.Instance.ActiveParent.transform)
                {
                    var r = child.GetComponent<Renderer>();
                    sb.AppendLine($"  {child.name,-32} active={child.gameObject.activeSelf} renderer={(r == null ? "-" : r.GetType().Name)} worldRot={child.rotation.eulerAngles}");
                }
            }
        }

        private static void DumpPlayerMarker(StringBuilder sb)
        {
            sb.AppendLine("--- DirtFinderMapPlayer ---");
            if (DirtFinderMapPlayer.Instance == null)
            {
                sb.AppendLine("NOT FOUND");
                return;
            }
            var t = DirtFinderMapPlayer.Instance.transform;
            sb.AppendLine("path            : " + GetPath(t));
            sb.AppendLine($"world rotation  : {t.rotation.eulerAngles}");
            sb.AppendLine($"local rotation  : {t.localRotation.eulerAngles}");
            sb.AppendLine("--- Children ---");
            foreach (Transform child in t)
            {
                sb.AppendLine($"  {child.name,-32} localRot={child.localRotation.eulerAngles}");
            }
            // PlayerGraphicTransform is read through Map.Instance, so this line is omitted when
            // the map root is missing, even if the player marker exists.
            if (Map.Instance != null && Map.Instance.PlayerGraphicTransform != null)
            {
                var g = Map.Instance.PlayerGraphicTransform;
                sb.AppendLine($"PlayerGraphic   : {GetPath(g)} worldRot={g.rotation.eulerAngles}");
            }
        }

        private static void DumpModules(StringBuilder sb)
        {
            sb.AppendLine("--- MapModule (first 3) ---");
            var modules = Object.FindObjectsByType<MapModule>(FindObjectsSortMode.None);
            sb.AppendLine($"count           : {modules.Length}");
            // The list is capped at three. With 10 modules, the count line shows 10 and entries 0
            // to 2 follow; with 2 modules, both print. The order from FindObjectsByType is
            // unspecified.
            int count = modules.Length < 3 ? modules.Length : 3;
            for (int i = 0; i < count; i++)
            {
                var m = modules[i];
                sb.AppendLine($"  [{i}] {GetPath(m.transform)}");
                sb.AppendLine($"      worldRot={m.transform.rotation.eulerAngles} scale={m.transform.localScale}");
                if (m.graphic != null)
                {
                    sb.AppendLine($"      graphic={GetPath(m.graphic)} worldRot={m.graphic.rotation.eulerAngles}");
                }
            }
        }

        private static string GetPath(Transform t)
        {
            if (t == null)
            {
                return "(null)";
            }
            var sb = new StringBuilder(t.name);
            var p = t.parent;
            while (p != null)
            {
                // Each parent name is put at the front, so a camera under Child under Root reads
                // Root/Child/Camera.
                sb.Insert(0, p.name + "/");
                p = p.parent;
            }
            return sb.ToString();
        }
    }
}
