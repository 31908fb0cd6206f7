/*
 * Keeps one overlay sprite for each marked room and keeps those marks in step with other Photon
 * clients. Each mark is keyed by the room anchor's world position rounded to half-unit cells.
 * Toggle and HandleEvent both go through Place and Remove, so local and remote changes use the
 * same key rule. Tick is meant to run every frame: it rebinds to a new overlay, re-sends marks
 * when players join, and applies scale, rotation, color and visibility. _marks and _positions are
 * added to and removed from together, so they hold the same keys.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoMapFix
{
    // Shared room markers. The local player toggles a mark on the room they are standing in.
    // Marks are synced to the other players through one event and re-sent when a player joins.
    internal sealed class RoomMarks
    {
        /// <summary>
        /// HandleEvent ignores any other code, so every client must use this same value.
        /// </summary>
        private const byte EventCode = 173;
        /// <summary>
        /// Coordinates are doubled and rounded, so positions in the same half-unit cell share a
        /// key. For example, x = 10.3 gives 20.6, which rounds to 21, and x = 10.4 gives 20.8,
        /// which also rounds to 21.
        /// </summary>
        private const float KeyQuantize = 2f;

        /// <summary>
        /// Values can be destroyed Unity objects that compare equal to null; Tick prunes them.
        /// </summary>
        private readonly Dictionary<Vector3Int, GameObject> _marks = new Dictionary<Vector3Int, GameObject>();
        /// <summary>
        /// Holds unscaled world positions, so re-broadcasts send the same coordinates the mark was
        /// created from.
        /// </summary>
        private readonly Dictionary<Vector3Int, Vector3> _positions = new Dictionary<Vector3Int, Vector3>();
        /// <summary>
        /// Reused buffer, because keys cannot be removed from _marks while it is being enumerated.
        /// </summary>
        private readonly List<Vector3Int> _stale = new List<Vector3Int>();

        /// <summary>
        /// Overlay the marks were created under; a different overlay makes Tick discard them.
        /// </summary>
        private Transform _boundOverlay;
        private Sprite _sprite;
        /// <summary>
        /// Prevents subscribing the handler twice.
        /// </summary>
        private bool _listening;
        private int _knownPlayers;

        internal int Count => _marks.Count;

        internal void StartListening()
        {
            // With no client nothing is subscribed and _listening stays false, so a later call can
            // retry.
            if (_listening || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived += HandleEvent;
            _listening = true;
        }

        internal void StopListening()
        {
            if (!_listening || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived -= HandleEvent;
            _listening = false;
        }

        internal void Toggle(out string message)
        {
            Transform anchor = GetCurrentAnchor();
            if (anchor == null)
            {
                message = "今いる部屋を特定できませんでした。";
                return;
            }

            Vector3 world = anchor.position;
            Vector3Int key = ToKey(world);
            // A mark already under this key means the toggle removes it.
            bool adding = !_marks.ContainsKey(key);
            if (adding)
            {
                // Place fails when the map overlay is missing; in that case nothing is broadcast.
                if (!Place(key, world))
                {
                    message = "印を置けませんでした。";
                    return;
                }
                message = "この部屋に印を付けました。";
            }
            else
            {
                Remove(key);
                message = "この部屋の印を消しました。";
            }

            // Sends the raw world position, not the key; receivers quantize it with the same
            // ToKey.
            Broadcast(world, adding);
        }

        internal void Tick(bool enabled, float scale, bool showOnFullMap,
            List<MinimapView.RendererOverride> overrides, List<Transform> uprightOnMinimap,
            PaletteColor colorChoice)
        {
            Map map = Map.Instance;
            if (map == null || map.OverLayerParent == null)
            {
                // Without a map, marks are destroyed rather than kept for a later map.
                Clear();
                return;
            }
            if (!enabled)
            {
                // Disabling only hides the renderers; the marks and their sync state stay.
                Hide();
                return;
            }
            if (_boundOverlay != map.OverLayerParent)
            {
                // Marks parented to the old overlay are discarded along with their positions.
                Clear();
                _boundOverlay = map.OverLayerParent;
            }

            ShareWithNewcomers();

            bool haveColor = MapPalette.TryResolve(colorChoice, out Color markColor);
            // Falls back to a yaw of 0 when there is no map player.
            float yaw = DirtFinderMapPlayer.Instance != null
                ? DirtFinderMapPlayer.Instance.transform.rotation.eulerAngles.y : 0f;
            Quaternion uprightRotation = Quaternion.Euler(90f, yaw, 0f);

            _stale.Clear();
            foreach (KeyValuePair<Vector3Int, GameObject> pair in _marks)
            {
                // Destroyed marks are collected here and removed after the loop.
                if (pair.Value == null)
                {
                    _stale.Add(pair.Key);
                    continue;
                }
                Transform markTransform = pair.Value.transform;

                // Keep the configured scale and face the mark along the map player's heading.
                if (markTransform.localScale != Vector3.one * scale)
                    markTransform.localScale = Vector3.one * scale;
                if (markTransform.rotation != uprightRotation)
                    markTransform.rotation = uprightRotation;
                // This list may be null; overrides is dereferenced without a check, so callers
                // must pass it whenever showOnFullMap is false.
                uprightOnMinimap?.Add(markTransform);

                SpriteRenderer spriteRenderer = pair.Value.GetComponent<SpriteRenderer>();
                if (spriteRenderer == null) continue;

                if (haveColor && spriteRenderer.color != markColor)
                    spriteRenderer.color = markColor;

                if (showOnFullMap)
                {
                    spriteRenderer.enabled = true;
                }
                else
                {
                    // Hidden here, while the override entry asks MinimapView to enable the
                    // renderer.
                    spriteRenderer.enabled = false;
                    overrides.Add(new MinimapView.RendererOverride(spriteRenderer, enabled: true));
                }
            }

            foreach (Vector3Int key in _stale)
            {
                _marks.Remove(key);
                _positions.Remove(key);
            }
        }

        /// <summary>
        /// Tick turns the renderers back on when marks are enabled again.
        /// </summary>
        private void Hide()
        {
            foreach (GameObject mark in _marks.Values)
            {
                if (mark == null) continue;
                SpriteRenderer spriteRenderer = mark.GetComponent<SpriteRenderer>();
                if (spriteRenderer != null && spriteRenderer.enabled)
                    spriteRenderer.enabled = false;
            }
        }

        /// <summary>
        /// Removes marks only locally; nothing is broadcast, so other players keep theirs.
        /// </summary>
        internal void Clear()
        {
            foreach (GameObject mark in _marks.Values)
            {
                if (mark != null) Object.Destroy(mark);
            }
            _marks.Clear();
            _positions.Clear();
            _boundOverlay = null;
            _knownPlayers = 0;
        }

        // When the player count grows, re-send every mark so newcomers receive them.
        private void ShareWithNewcomers()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                // Leaving the room resets the count, so the first count after joining counts as
                // growth.
                _knownPlayers = 0;
                return;
            }
            int players = PhotonNetwork.CurrentRoom.PlayerCount;
            if (players <= _knownPlayers)
            {
                // A drop only lowers the baseline. For example, going from 3 to 2 sends nothing,
                // and going back to 3 re-sends every mark.
                _knownPlayers = players;
                return;
            }
            _knownPlayers = players;
            // Goes to all other players; receivers skip keys they already have.
            foreach (Vector3 position in _positions.Values)
                Broadcast(position, added: true);
        }

        private void Broadcast(Vector3 position, bool added)
        {
            // When offline, marks stay local and are not queued.
            if (!PhotonNetwork.InRoom) return;
            // The payload layout is x, y, z as floats, then the added flag; HandleEvent checks the
            // same order and types.
            object[] data = { position.x, position.y, position.z, added };
            // The sender is excluded because it has already applied the change locally.
            PhotonNetwork.RaiseEvent(EventCode, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                ExitGames.Client.Photon.SendOptions.SendReliable);
        }

        private void HandleEvent(ExitGames.Client.Photon.EventData data)
        {
            // Events with a foreign code or a malformed payload are ignored silently.
            if (data.Code != EventCode || !(data.CustomData is object[] args) || args.Length < 4) return;
            if (!(args[0] is float x) || !(args[1] is float y) || !(args[2] is float z) || !(args[3] is bool added))
                return;

            Vector3 position = new Vector3(x, y, z);
            Vector3Int key = ToKey(position);
            if (added)
            {
                // If Place fails here, the remote mark is dropped until the sender re-broadcasts.
                if (!_marks.ContainsKey(key)) Place(key, position);
            }
            else
            {
                Remove(key);
            }
        }

        private void Remove(Vector3Int key)
        {
            // Entries are removed even when their object was already destroyed.
            if (_marks.TryGetValue(key, out GameObject mark) && mark != null)
                Object.Destroy(mark);
            _marks.Remove(key);
            _positions.Remove(key);
        }

        private static Vector3Int ToKey(Vector3 position)
        {
            // Mathf.RoundToInt rounds halves to even: 0.25 doubles to 0.5, which becomes 0, and
            // 0.75 doubles to 1.5, which becomes 2.
            return new Vector3Int(
                Mathf.RoundToInt(position.x * KeyQuantize),
                Mathf.RoundToInt(position.y * KeyQuantize),
                Mathf.RoundToInt(position.z * KeyQuantize));
        }

        // Uses the first room the local player is in, preferring its module's transform.
        private static Transform GetCurrentAnchor()
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar == null || avatar.RoomVolumeCheck == null) return null;
            List<RoomVolume> rooms = avatar.RoomVolumeCheck.CurrentRooms;
            if (rooms == null) return null;
            foreach (RoomVolume room in rooms)
            {
                if (room == null) continue;
                // Returns at the first non-null room, so the list's order decides which room is
                // used when rooms overlap.
                return room.Module != null ? room.Module.transform : room.transform;
            }
            return null;
        }

        private bool Place(Vector3Int key, Vector3 worldPosition)
        {
            Map map = Map.Instance;
            if (map == null || map.OverLayerParent == null) return false;

            GameObject mark = new GameObject("RepoMapFix Room Mark");
            mark.transform.SetParent(map.OverLayerParent, false);
            // Uses the overlay's layer so the mark is rendered and culled like the rest of the
            // overlay.
            mark.layer = map.OverLayerParent.gameObject.layer;
            SpriteRenderer spriteRenderer = mark.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = GetSprite();
            spriteRenderer.sortingOrder = 100;

            // Maps world to overlay space. For example, world (10, 2, 4) with Scale 0.1 and the
            // overlay at (100, 0, 0) gives (101, 0.2, 0.4).
            mark.transform.position = worldPosition * map.Scale + map.OverLayerParent.position;
            // Then flattens the mark onto the overlay plane by zeroing its local height.
            mark.transform.localPosition = new Vector3(
                mark.transform.localPosition.x, 0f, mark.transform.localPosition.z);

            // The indexer would overwrite an existing mark, so callers check ContainsKey first.
            _marks[key] = mark;
            _positions[key] = worldPosition;
            return true;
        }

        /// <summary>
        /// Builds a white two-stroke tick texture once and shares it across every mark.
        /// </summary>
        private Sprite GetSprite()
        {
            if (_sprite != null) return _sprite;

            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "RepoMapFix Room Mark",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            const int size = 64;
            Vector2 left = new Vector2(0.20f, 0.52f);
            Vector2 bend = new Vector2(0.42f, 0.28f);
            Vector2 right = new Vector2(0.80f, 0.76f);
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; ++y)
            {
                for (int x = 0; x < size; ++x)
                {
                    // Samples pixel centers in 0..1 space.
                    Vector2 point = new Vector2((x + 0.5f) / size, (y + 0.5f) / size);
                    float distance = Mathf.Min(
                        DistanceToSegment(point, left, bend),
                        DistanceToSegment(point, bend, right));
                    // Alpha is full within 0.0425 of a stroke and fades to zero at 0.085. For
                    // example, a distance of 0.06 gives 0.025 / 0.0425 ≈ 0.59, or alpha 150.
                    float coverage = Mathf.Clamp01((0.085f - distance) / 0.0425f);
                    // The texture is white so the SpriteRenderer color tints it directly.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(coverage * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // Builds no mipmaps and marks the texture non-readable, releasing the CPU copy.
            texture.Apply(false, true);
            // 64 pixels per unit makes the sprite one unit wide before scaling, with its pivot at
            // the center.
            _sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            _sprite.name = "RepoMapFix Room Mark";
            return _sprite;
        }

        /// <summary>
        /// Projects the point onto the segment, clamps t to 0..1, and measures to that nearest
        /// point.
        /// </summary>
        private static float DistanceToSegment(Vector2 point, Vector2 start, Vector2 end)
        {
            Vector2 direction = end - start;
            float lengthSquared = direction.sqrMagnitude;
            // A zero-length segment is treated as a single point, which avoids dividing by zero.
            if (lengthSquared <= 0.000001f) return Vector2.Distance(point, start);
            float t = Mathf.Clamp01(Vector2.Dot(point - start, direction) / lengthSquared);
            return Vector2.Distance(point, start + direction * t);
        }
    }
}
