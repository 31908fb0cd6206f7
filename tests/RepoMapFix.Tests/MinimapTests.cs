/*
 * Checks how the plugin draws its own minimap and reshapes the game's Tab map. It covers the
 * minimap texture's placement, size and opacity on screen, the dedicated orthographic camera and
 * its render texture, and the overrides that hold only during that camera's render. It also covers
 * floor layering and HUD panel offsets. Finally, it checks that the Tab map camera, the panels and
 * the extraction colours return to the values asserted here as the game's own when the plugin is
 * turned off, when the level is left, or when an exception stops it. GUI.Calls lists the draw
 * calls that the assertions inspect.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace RepoMapFix.Tests
{
    public class MinimapTests
    {
        /// <summary>
        /// The plugin's own minimap camera, looked up by name on each read.
        /// </summary>
        private static Camera MinimapCamera => Game.Named<Camera>("Minimap Camera").Single();

        /// <summary>
        /// The camera whose size, texture and position the Tab map settings act on.
        /// </summary>
        private static Camera MapCamera => Game.Named<Camera>("Dirt Finder Map Camera").Single();

        [Fact]
        public void TheMinimapIsDrawnInTheChosenCornerScaledToTheScreen()
        {
            using var game = new Game();
            game.Play("screen 2560 1440");
            game.PlayLevel("set ミニマップ 表示位置 左下", "set ミニマップ 不透明度 0.5", "frames 1");

            // At 2560x1440 the scale is 2560/1920 = 1.33. A 350-pixel minimap therefore becomes
            // 466.667, and a 12-pixel margin becomes 16. In the bottom-left corner the rect's y is
            // 1440 - 466.667 - 16, because GUI y runs down from the top of the screen.
            var call = Assert.Single(GUI.Calls);
            Assert.Equal("RepoMapFix Minimap", call.Texture.name);
            Assert.Equal(16f, call.Rect.x, 3);
            Assert.Equal(1440f - 466.667f - 16f, call.Rect.y, 2);
            Assert.Equal(466.667f, call.Rect.width, 2);
            // The opacity setting of 0.5 reaches the draw call as the colour's alpha.
            Assert.Equal(0.5f, call.Color.a);
            Assert.Contains("Info: 画面の大きさ: 2560x1440（1920×1080に対する倍率 1.33）", game.Log);
        }

        [Fact]
        public void TheMinimapIsHiddenWhileTheTabMapIsOpenAndWhenNotShown()
        {
            using var game = new Game();
            game.PlayLevel("tab open", "frames 1");
            // With the Tab map open, nothing is drawn; once hiding during Tab is turned off, a
            // single call appears.
            Assert.Empty(GUI.Calls);

            game.Play("set ミニマップ Tab中は隠す false", "frames 1");
            Assert.Single(GUI.Calls);

            // With the minimap switched off, no draw call is made and no camera by that name
            // remains.
            game.Play("tab close", "set ミニマップ 表示する false", "frames 1");
            Assert.Empty(GUI.Calls);
            Assert.Empty(Game.Named<Camera>("Minimap Camera"));
        }

        [Fact]
        public void TheMinimapCameraFollowsThePlayerOrFitsTheStage()
        {
            using var game = new Game();
            game.PlayLevel("set ミニマップ ズーム 6", "frames 2");

            var camera = MinimapCamera;
            var mapPlayer = DirtFinderMapPlayer.Instance.transform;
            // The follow view is orthographic, with a size equal to the zoom of 6, and sits 10
            // units above the map player.
            Assert.True(camera.orthographic);
            Assert.Equal(6f, camera.orthographicSize);
            Check.Near(mapPlayer.position + new Vector3(0f, 10f, 0f), camera.transform.position);
            // The view turns with its parent rig, here 90 degrees about y, and renders into its
            // own 800-wide, 4x antialiased texture rather than the Tab map's.
            Assert.Equal(90f, camera.transform.parent.eulerAngles.y, 3);
            Assert.Equal(800, camera.targetTexture.width);
            Assert.Equal(4, camera.targetTexture.antiAliasing);
            Assert.NotSame(MapCamera.targetTexture, camera.targetTexture);
            // Its own backdrop is widened to the view: zoom 6 on a 10-unit plate gives 6 * 2 * 1.8 / 10.
            Assert.Equal(2.16f, Game.Named<Transform>("Minimap Background").Single().localScale.x, 4);

            // In north-up, fit-stage mode the camera centres on the map bounds, and its size is
            // the larger horizontal extent plus ten percent; extents of 20 and 15 would give 22.
            // The rig's rotation drops to 0.
            game.Play("set ミニマップ 北向きに固定 true", "set ミニマップ 表示方式 ステージ全体を固定表示", "frames 1");

            Assert.True(MapBounds.TryGet(out var bounds));
            Assert.Equal(Mathf.Max(bounds.extents.x, bounds.extents.z) * 1.1f, camera.orthographicSize, 4);
            Assert.Equal(bounds.center.x, camera.transform.position.x, 4);
            Assert.Equal(bounds.center.z, camera.transform.position.z, 4);
            Assert.Equal(0f, camera.transform.parent.eulerAngles.y, 3);
        }

        [Fact]
        public void TheMinimapTextureFollowsTheScreenWithinItsLimits()
        {
            using var game = new Game();
            game.Play("screen 1280 540");
            game.PlayLevel("set 画質 描画解像度 100", "frames 1");
            // The texture follows the resolution setting within limits: on a 1280x540 screen a
            // request of 100 rises to 64 and a request of 3000 is cut to 1500.
            Assert.Equal(64, MinimapCamera.targetTexture.width);

            game.Play("set 画質 描画解像度 3000", "frames 1");
            Assert.Equal(1500, MinimapCamera.targetTexture.width);

            // On a 3840x2160 screen a request of 4000 yields a texture 4096 pixels high.
            game.Play("screen 3840 2160");
            game.Play("set 画質 描画解像度 4000", "frames 1");
            Assert.Equal(4096, MinimapCamera.targetTexture.height);
        }

        [Fact]
        public void TheMinimapOverridesHoldOnlyWhileItsCameraRenders()
        {
            using var game = new Game();
            game.PlayLevel("set マーカー 味方の位置を表示 true", "frames 2");

            // The game's backdrop is on normally and off in the minimap render, while the plugin's
            // copy of it in its rig is the reverse.
            var backdrop = game.ScreenLine("Map Player/Background pos");
            Assert.Contains("enabled=True | in minimap:", backdrop);
            Assert.EndsWith("enabled=False", backdrop.TrimEnd());
            var copy = game.ScreenLine("RepoMapFix Minimap Rig/Minimap Background");
            Assert.Contains("enabled=False | in minimap:", copy);
            Assert.EndsWith("enabled=True", copy.TrimEnd());
            var teammate = game.ScreenLine("RepoMapFix Player Marker/Sprite");
            Assert.Contains("enabled=False | in minimap:", teammate);
            // The arrow is orange (1, 0.55, 0.1) normally and white during the minimap render.
            var arrow = game.ScreenLine("Player Graphic pos");
            Assert.Contains("colour=RGBA(1.000, 0.550, 0.100, 1.000) enabled=True | in minimap:", arrow);
            Assert.EndsWith("colour=RGBA(1.000, 1.000, 1.000, 1.000) enabled=True", arrow.TrimEnd());

            // A backdrop renderer the map has off stays off after the minimap's render.
            var fog = Game.Named<Renderer>("Fog").Single();
            // A renderer switched off by hand is still off one frame later, so the render override
            // returns each renderer to the state it had before, not to on.
            fog.enabled = false;
            game.Play("frames 1");
            Assert.False(fog.enabled);
        }

        [Fact]
        public void TheTabMapTurnsNorthUpZoomsAndIsPutBackWhenOff()
        {
            using var game = new Game();
            game.PlayLevel("set Tabマップ 北向きに固定 true", "set Tabマップ 拡大率を変更 true", "set Tabマップ 拡大率 6",
                "set Tabマップ 描画解像度 400", "set Tabマップ アンチエイリアス 2", "frames 1");

            var mapPlayer = DirtFinderMapPlayer.Instance.transform;
            var background = Game.Named<Renderer>("Background").Single(r => r.transform.parent == mapPlayer).transform;
            // With north-up on, the map player's yaw is held at 0 and the player graphic turns
            // instead, to (90, 90, 0).
            Assert.Equal(0f, mapPlayer.eulerAngles.y, 3);
            Check.Near(new Vector3(90f, 90f, 0f), Map.Instance.PlayerGraphicTransform.eulerAngles);
            // Zoom 6 becomes the size, the texture is 400 wide with 2x antialiasing, and the
            // background plate is widened to 6 * 2 * 1.6 / 10 = 1.92.
            Assert.Equal(6f, MapCamera.orthographicSize);
            Assert.Equal(400, MapCamera.targetTexture.width);
            Assert.Equal(2, MapCamera.targetTexture.antiAliasing);
            Assert.Equal(6f * 2f * 1.6f / 10f, background.localScale.x, 4);

            game.Play("set Tabマップ 表示方式 ステージ全体を固定表示", "frames 1");
            Assert.True(MapBounds.TryGet(out var bounds));
            // The fit-stage mode on the Tab map uses the same rule as the minimap: the larger
            // extent times 1.1, centred on the bounds.
            Assert.Equal(Mathf.Max(bounds.extents.x, bounds.extents.z) * 1.1f, MapCamera.orthographicSize, 4);
            Assert.Equal(bounds.center.x, MapCamera.transform.position.x, 4);

            game.Play("set 全般 有効 false", "frames 1");

            // With the whole plugin off, the Tab map reads size 2.25 again, along with a camera 10
            // units up, a 200-wide texture without antialiasing, a plate scale of 1 and the
            // graphic's local rotation of (90, 0, 0).
            Assert.Equal(2.25f, MapCamera.orthographicSize);
            Check.Near(new Vector3(0f, 10f, 0f), MapCamera.transform.localPosition);
            Assert.Equal(200, MapCamera.targetTexture.width);
            Assert.Equal(1, MapCamera.targetTexture.antiAliasing);
            Check.Near(Vector3.one, background.localScale);
            Check.Near(new Vector3(90f, 0f, 0f), Map.Instance.PlayerGraphicTransform.localRotation.eulerAngles);
        }

        [Fact]
        public void TheFloorModeMovesTheFloors()
        {
            using var game = new Game();
            // Builds three map layers and a found lobby module, with the player on floor 0.
            game.Play("layer 0", "layer 1", "layer 2", "module Lobby 0 0 0 found", "player 0 0 0 0 Lobby", "set 全般 映す階 自分のいる階", "frames 1");
            float[] Heights() => Map.Instance.Layers.Select(l => l.transform.localPosition.y).ToArray();
            Assert.Equal(new[] { 0f, 0f, 0f }, Heights());

            game.Play("set 全般 映す階 全ての階", "frames 1");
            // The all-floors mode lowers layer 2 to -30, while the fixed ground-floor mode lowers
            // layers 1 and 2 to -5; the current-floor mode leaves every layer at 0.
            Assert.Equal(new[] { 0f, 0f, -30f }, Heights());

            game.Play("set 全般 映す階 地上1階で固定", "frames 1");
            Assert.Equal(new[] { 0f, -5f, -5f }, Heights());
        }

        [Fact]
        public void TheHudMovesDownUnderATopCornerFromItsFirstPosition()
        {
            using var game = new Game();
            game.PlayLevel("frames 1");
            // With the minimap top right, right-side panels are pushed down by 130 (Haul -20 to
            // -150, Goal -70 to -200), while the left-side Health panel stays at -20.
            Assert.Equal(new Vector2(-20f, -150f), HaulUI.instance.showPosition);
            Assert.Equal(new Vector2(-20f, -200f), GoalUI.instance.showPosition);
            Assert.Equal(new Vector2(20f, -20f), HealthUI.instance.showPosition);

            // The push is measured from each panel's first position, not added up: after 50 and
            // then 60, Health sits at -20 - 60 = -80 and Energy at -130.
            game.Play("set ミニマップ 表示位置 左上", "set ミニマップ 左上の下げ幅 50", "frames 1", "set ミニマップ 左上の下げ幅 60", "frames 1");
            Assert.Equal(new Vector2(-20f, -20f), HaulUI.instance.showPosition);
            Assert.Equal(new Vector2(20f, -80f), HealthUI.instance.showPosition);
            Assert.Equal(new Vector2(20f, -130f), EnergyUI.instance.showPosition);

            // In a bottom corner no panel is pushed, so Health and Goal are back at -20 and -70.
            game.Play("set ミニマップ 表示位置 右下", "frames 1");
            Assert.Equal(new Vector2(20f, -20f), HealthUI.instance.showPosition);
            Assert.Equal(new Vector2(-20f, -70f), GoalUI.instance.showPosition);

            // A lost panel tracked ahead of a live one on the same side leaves the live one where it was.
            game.Play("set ミニマップ 表示位置 右上", "frames 1");
            Object.Destroy(HaulUI.instance.gameObject);
            game.Play("frames 1");
            Assert.Equal(new Vector2(-20f, -200f), GoalUI.instance.showPosition);
        }

        [Fact]
        public void SwitchingOffPutsEverythingBack()
        {
            using var game = new Game();
            // Before the switch, teammate markers, extraction markers after 200 frames and a room
            // mark all exist.
            game.PlayLevel("set マーカー 味方の位置を表示 true", "frames 200", "key C", "frames 1");
            Assert.NotEmpty(Game.Named<Transform>("RepoMapFix Room Mark"));

            game.Play("set 全般 有効 false", "frames 1");

            Assert.Empty(GUI.Calls);
            // Nothing named with the RepoMapFix prefix remains, including inactive objects, and
            // the extraction colours read orange, green and grey.
            Assert.DoesNotContain(Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None), t => t.name.StartsWith("RepoMapFix"));
            Assert.Contains("Extraction Point 1: inactive=RGBA(1.000, 0.500, 0.000, 1.000) active=RGBA(0.200, 1.000, 0.200, 1.000) used=RGBA(0.400, 0.400, 0.400, 1.000)", game.Host.Screenshot());
            Assert.Equal(new Vector2(-20f, -20f), HaulUI.instance.showPosition);
            Assert.Equal(200, MapCamera.targetTexture.width);

            // While off, the mark key neither marks nor sends; switched on again, it does both.
            game.Play("key C");
            Assert.Empty(Game.Named<Transform>("RepoMapFix Room Mark"));
            // Pressing the key while off sends nothing, so the one event from before is still the
            // only one.
            Assert.Single(PhotonNetwork.SentEvents);

            game.Play("set 全般 有効 true", "frames 1", "key C");
            Assert.NotEmpty(Game.Named<Transform>("RepoMapFix Room Mark"));
            // Once the plugin is on again, the same press places a mark and sends true.
            Assert.Equal(new object[] { 0f, 0f, 0f, true }, PhotonNetwork.SentEvents.Last().Content);
        }

        [Fact]
        public void LeavingTheLevelPutsEverythingBack()
        {
            using var game = new Game();
            game.PlayLevel("frames 200");

            // After leaving, the minimap is not drawn, the extraction markers are gone, the tile
            // colours are the orange and green ones, and Goal is back at -70.
            game.Play("leave", "frames 1");

            Assert.Empty(GUI.Calls);
            Assert.Empty(Game.Named<Transform>("RepoMapFix Extraction Marker"));
            Assert.Contains("Extraction Point 2: inactive=RGBA(1.000, 0.500, 0.000, 1.000) active=RGBA(0.200, 1.000, 0.200, 1.000)", game.Host.Screenshot());
            Assert.Equal(new Vector2(-20f, -70f), GoalUI.instance.showPosition);
        }

        [Fact]
        public void AnExceptionStopsThePluginAndPutsEverythingBack()
        {
            using var game = new Game();
            // Unlocks the debug settings, then empties the map's layer list so that the work
            // behind F10 meets an empty list and throws.
            game.PlayLevel("type takasi", "frames 200");
            Map.Instance.Layers.Clear();

            game.Play("key F10", "frames 2");

            // The exception is logged as an error, and the plugin stops and restores the same
            // values as when it is switched off.
            Assert.Contains(game.Log, l => l.StartsWith("Error: 入力の処理で例外が発生したため、以降の処理を停止します"));
            Assert.Empty(GUI.Calls);
            Assert.Empty(Game.Named<Transform>("RepoMapFix Door Marker"));
            Assert.Equal(new Vector2(-20f, -20f), HaulUI.instance.showPosition);
            Assert.Equal(200, MapCamera.targetTexture.width);
        }
    }
}
