/*
 * Checks the map markers the plugin adds: teammate dots, the player's own arrow, doorway bands,
 * extraction point icons and tile colours, and room marks shared through Photon events. Each test
 * starts a fresh Game and drives it with scripted commands such as set, frames, key and receive.
 * It then finds the plugin's objects by name through Game.Named and compares colours and positions
 * with Check.Near. In a Game.ScreenLine, the text before "| in minimap:" is a renderer's normal
 * state and the text after it is its state while the minimap camera draws. Outgoing events are
 * read back from PhotonNetwork.SentEvents.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace RepoMapFix.Tests
{
    public class MarkerTests
    {
        /// <summary>
        /// Expected icon colours for idle and active extraction points; the same values appear as
        /// the inactive and active tile colours in the screenshot text further down.
        /// </summary>
        private static readonly Color Yellow = new Color(1f, 0.83f, 0f);
        private static readonly Color Cyan = new Color(0f, 0.8f, 0.85f);

        /// <summary>
        /// Searches by object name on every read, so the result reflects markers created or removed
        /// since the previous read.
        /// </summary>
        private static SpriteRenderer[] TeammateMarkers
            => Game.Named<Transform>("RepoMapFix Player Marker").Select(t => t.GetComponentInChildren<SpriteRenderer>()).ToArray();

        [Fact]
        public void TeammatesAreMarkedInTheirHeadColourAndGreyWhenDown()
        {
            using var game = new Game();
            game.PlayLevel("frames 1");
            // Before the setting below is turned on, no teammate marker exists after the first
            // frame.
            Assert.Empty(TeammateMarkers);

            // Turns teammate markers on with a marker size of 2, then gives the level 31 frames to
            // build and colour them.
            game.Play("set マーカー 味方の位置を表示 true", "set マーカー マーカーの大きさ 2", "frames 31");

            // The two markers are told apart by colour. The downed teammate is light grey with
            // green 0.75, so the one with green below 0.5 is the live teammate, drawn in the head
            // colour (1, 64/255, 128/255).
            var alice = TeammateMarkers.Single(m => m.color.g < 0.5f);
            Check.Near(new Color(1f, 64f / 255f, 128f / 255f), alice.color);
            // The marker lies on the map plane at y -99.8, and the size setting lands on the
            // parent's scale, not on the sprite's.
            Check.Near(new Vector3(0.6f, -99.8f, -0.4f), alice.transform.position);
            Check.Near(Vector3.one * 2f, alice.transform.parent.localScale);
            // Outside the minimap render the sprite stays off until the Tab map option for
            // teammates is switched on; one frame after that, every marker is enabled.
            Assert.False(alice.enabled);
            var bob = TeammateMarkers.Single(m => m != alice);
            Check.Near(new Color(0.75f, 0.75f, 0.75f), bob.color);

            game.Play("set Tabマップ 味方マーカー true", "frames 1");
            Assert.All(TeammateMarkers, m => Assert.True(m.enabled));
        }

        [Fact]
        public void TheOwnMarkerIsSetApartForTheMinimapAndTheTabMap()
        {
            using var game = new Game();
            game.PlayLevel("set 自分の位置 色 赤", "set Tabマップ 自分の色 緑", "set Tabマップ 自分の波紋 true", "frames 2");

            // Outside the minimap render the arrow shows the Tab map colour, green (0.13, 0.80,
            // 0.20).
            var arrow = Map.Instance.PlayerGraphicTransform.GetComponent<SpriteRenderer>();
            Check.Near(new Color(0.13f, 0.80f, 0.20f), arrow.color);
            // The tail of the screen line is the arrow during the minimap render, where it takes
            // the red (0.85, 0.09, 0.09) chosen for the minimap.
            Assert.EndsWith("colour=RGBA(0.850, 0.090, 0.090, 1.000) enabled=True", game.ScreenLine("Player Graphic pos").TrimEnd());
            // The glow sprite is off both in the scene and in the normal part of its screen line.
            Assert.False(Game.Named<SpriteRenderer>("Minimap Player Glow").Single().enabled);
            Assert.Contains("enabled=False | in minimap:", game.ScreenLine("Minimap Player Glow"));
            // With ripples turned on for the Tab map, exactly two ripple sprites exist and both
            // are enabled.
            var ripples = Game.Named<SpriteRenderer>("Minimap Player Ripple 1").Concat(Game.Named<SpriteRenderer>("Minimap Player Ripple 2")).ToArray();
            Assert.Equal(2, ripples.Length);
            Assert.All(ripples, r => Assert.True(r.enabled));
        }

        [Fact]
        public void DoorwaysAndWindowsGetABandOnceTheLevelHasSettled()
        {
            using var game = new Game();
            game.PlayLevel("set マーカー ドアの色 赤", "frames 120");
            // 120 frames into the level no door band exists yet; the bands appear only after a
            // further 100 frames.
            Assert.Empty(Game.Named<Transform>("RepoMapFix Door Marker"));

            game.Play("frames 100");

            // Sorting by x scale puts the narrow band (0.5) first and the wide band (2) second,
            // whatever order the scene returns them in.
            var markers = Game.Named<SpriteRenderer>("RepoMapFix Door Marker").OrderBy(m => m.transform.localScale.x).ToArray();
            Assert.Equal(2, markers.Length);
            Check.Near(new Vector3(0.5f, 0.5f, 1f), markers[0].transform.localScale);
            Check.Near(new Vector3(0.8f, -100f, 0f), markers[0].transform.position);
            // The narrow band is turned 90 degrees about y, and the wide band carries the red door
            // colour set at the start.
            Assert.Equal(90f, markers[0].transform.eulerAngles.y, 3);
            Check.Near(new Vector3(2f, 0.5f, 1f), markers[1].transform.localScale);
            Check.Near(new Color(0.85f, 0.09f, 0.09f), markers[1].color);
        }

        [Fact]
        public void DiscoveredExtractionPointsAreMarkedByState()
        {
            using var game = new Game();
            // Turns on ripples for active extraction points and sets the icon size to 1.5; after
            // 200 frames, two discovered points have markers.
            game.PlayLevel("set マーカー 起動中の納品場所に波紋 true", "set マーカー 納品場所の印の大きさ 1.5", "frames 200");

            var markers = Game.Named<Transform>("RepoMapFix Extraction Marker");
            Assert.Equal(2, markers.Length);
            // The two markers are told apart by side: the idle point lies at positive x and the
            // active one at negative x.
            var idle = markers.Single(m => m.position.x > 0f);
            var active = markers.Single(m => m.position.x < 0f);
            Check.Near(new Vector3(0.4f, -99.8f, 0.4f), idle.position);
            var idleIcon = idle.GetComponentsInChildren<SpriteRenderer>().Single(r => r.name == "Icon");
            // The idle icon is yellow, and the size setting of 1.5 lands on the icon's own scale.
            Check.Near(Yellow, idleIcon.color);
            Check.Near(Vector3.one * 1.5f, idleIcon.transform.localScale);
            Check.Near(Cyan, active.GetComponentsInChildren<SpriteRenderer>().Single(r => r.name == "Icon").color);
            // Every sprite under the active marker is on, while the idle marker shows only its
            // icon and has its other sprites off.
            Assert.All(active.GetComponentsInChildren<SpriteRenderer>(), r => Assert.True(r.enabled));
            Assert.All(idle.GetComponentsInChildren<SpriteRenderer>().Where(r => r.name != "Icon"), r => Assert.False(r.enabled));

            // A point that is destroyed takes its marker with it at the next scan.
            Object.Destroy(Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).First(p => p.name == "Extraction Point 2"));
            game.Play("frames 70");
            // Within 70 frames only one marker is left, and it is the same Transform object as
            // before, not a rebuilt one.
            Assert.Same(idle, Assert.Single(Game.Named<Transform>("RepoMapFix Extraction Marker")));
        }

        [Fact]
        public void AnExtractionStateThatCannotBeReadCountsAsActive()
        {
            using var game = new Game();
            game.PlayLevel("frames 1");
            var point = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).First(p => p.name == "Extraction Point 1");
            // Writes 7, a value with no named case, into the private currentState field by
            // reflection.
            typeof(ExtractionPoint).GetField("currentState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(point, (ExtractionPoint.State)7);

            game.Play("frames 200");

            var marker = Game.Named<Transform>("RepoMapFix Extraction Marker").Single(m => m.position.x > 0f);
            // The affected point's marker, at positive x, falls back to cyan, the active colour.
            Check.Near(Cyan, marker.GetComponentsInChildren<SpriteRenderer>().Single(r => r.name == "Icon").color);
        }

        [Fact]
        public void ExtractionTilesAreRepaintedPerState()
        {
            using var game = new Game();
            game.PlayLevel("set 納品場所の色 納品済み 赤", "frames 1");

            // The screenshot text lists each point's tile colour per state. Inactive and active
            // show yellow and cyan, and the used state shows the red chosen by the setting.
            Assert.Contains("Extraction Point 3: inactive=RGBA(1.000, 0.830, 0.000, 1.000) active=RGBA(0.000, 0.800, 0.850, 1.000) used=RGBA(0.850, 0.090, 0.090, 1.000)", game.Host.Screenshot());
            var tile = Game.Named<Renderer>("Mesh").First();
            // The tile's emission colour equals its base colour, so the glow has the same colour
            // as the paint.
            Assert.Equal(tile.sharedMaterial.GetColor("_Color"), tile.sharedMaterial.GetColor("_EmissionColor"));

            // Set back to the game's own colour, that state shows it again at the next refresh; the others keep theirs.
            game.Play("set 納品場所の色 納品済み 標準のまま", "frames 70");

            // After 70 frames the used state reads grey 0.4 again, while yellow and cyan stay.
            Assert.Contains("Extraction Point 3: inactive=RGBA(1.000, 0.830, 0.000, 1.000) active=RGBA(0.000, 0.800, 0.850, 1.000) used=RGBA(0.400, 0.400, 0.400, 1.000)", game.Host.Screenshot());
        }

        [Fact]
        public void TheMarkKeyMarksTheRoomAndTellsTheOthers()
        {
            using var game = new Game();
            game.PlayLevel("frames 1", "key C");

            var mark = Game.Named<SpriteRenderer>("RepoMapFix Room Mark").Single();
            Check.Near(new Vector3(0f, -99.8f, 0f), mark.transform.position);
            // One press places a mark at the origin on the map plane and sends event 173 to the
            // other players only.
            var sent = Assert.Single(PhotonNetwork.SentEvents);
            Assert.Equal(173, sent.Code);
            Assert.Equal(ReceiverGroup.Others, sent.Receivers);
            // The payload is x, y and z as floats, followed by true for a placed mark.
            Assert.Equal(new object[] { 0f, 0f, 0f, true }, sent.Content);

            game.Play("key C");

            // A second press removes the mark and sends the same position with false.
            Assert.Empty(Game.Named<SpriteRenderer>("RepoMapFix Room Mark"));
            Assert.Equal(new object[] { 0f, 0f, 0f, false }, PhotonNetwork.SentEvents[1].Content);
        }

        [Fact]
        public void MarksFromOthersArePlacedOnceAndOddEventsAreIgnored()
        {
            using var game = new Game();
            // The same incoming mark arrives twice, but only one mark object results.
            game.PlayLevel("frames 1", "receive 20 5 10 true", "receive 20 5 10 true");
            var mark = Game.Named<Transform>("RepoMapFix Room Mark").Single();
            // The received point (20, 5, 10) lands at (2, -99.8, 1): x and z are scaled by a
            // tenth, and the height is replaced by the map plane's.
            Check.Near(new Vector3(2f, -99.8f, 1f), mark.position);

            // Three malformed events follow: a different code (172), only three values, and
            // integer coordinates instead of floats. None of them adds or removes a mark.
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 172, CustomData = new object[] { 1f, 0f, 1f, true } });
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 173, CustomData = new object[] { 1f, 0f, 1f } });
            PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 173, CustomData = new object[] { 1, 0, 1, true } });
            Assert.Single(Game.Named<Transform>("RepoMapFix Room Mark"));

            // A received false removes the mark, and handling received events never sends anything
            // back.
            game.Play("receive 20 5 10 false", "frames 1");
            Assert.Empty(Game.Named<Transform>("RepoMapFix Room Mark"));
            Assert.Empty(PhotonNetwork.SentEvents);
        }

        [Fact]
        public void MarksAreSentAgainWhenAPlayerJoins()
        {
            using var game = new Game();
            game.PlayLevel("frames 1", "key C", "frames 1");
            Assert.Single(PhotonNetwork.SentEvents);

            // When a teammate joins, the existing mark is sent again with the same origin position
            // and true.
            game.Play("teammate Carol 1 0 1 FFFFFF", "frames 1");

            Assert.Equal(2, PhotonNetwork.SentEvents.Count);
            Assert.Equal(new object[] { 0f, 0f, 0f, true }, PhotonNetwork.SentEvents[1].Content);
        }

        [Fact]
        public void NoMarkIsToggledWhileATextInputIsActive()
        {
            using var game = new Game();
            game.PlayLevel("frames 1");
            // The flag is static, so it is reset in finally; otherwise a failed step would leave
            // key input blocked for the rest of the run.
            SemiFunc.TextInputActive = true;
            try
            {
                game.Play("key C");
            }
            finally
            {
                SemiFunc.TextInputActive = false;
            }

            Assert.Empty(Game.Named<Transform>("RepoMapFix Room Mark"));
            Assert.Empty(PhotonNetwork.SentEvents);
        }

        [Fact]
        public void MarksFollowTheirSettingsAndHideWhenOff()
        {
            using var game = new Game();
            // Chooses blue, size 2, and no display on the Tab map, then marks the room the player
            // stands in.
            game.PlayLevel("set 部屋チェック 印の色 青", "set 部屋チェック 印の大きさ 2", "set 部屋チェック Tabにも表示 false", "frames 1", "key C", "frames 1");

            var mark = Game.Named<SpriteRenderer>("RepoMapFix Room Mark").Single();
            // Blue arrives as (0.16, 0.40, 1), and size 2 lands on the mark's own scale.
            Check.Near(new Color(0.16f, 0.40f, 1f), mark.color);
            Check.Near(Vector3.one * 2f, mark.transform.localScale);
            // With Tab display off, the sprite is disabled normally but enabled during the minimap
            // render.
            Assert.False(mark.enabled);
            Assert.EndsWith("enabled=True", game.ScreenLine("RepoMapFix Room Mark").TrimEnd());

            // Switching the room mark feature off keeps the sprite off and removes its minimap
            // override, so the screen line loses its minimap part.
            game.Play("set 部屋チェック 有効 false", "frames 1");

            Assert.False(mark.enabled);
            Assert.DoesNotContain("in minimap", game.ScreenLine("RepoMapFix Room Mark"));
        }
    }
}
