/*
 * Runs the plugin inside a built scene driven by scenario text. The constructor subscribes a
 * camera post-render hook, optionally loads a second mod assembly and adds its plugin, then adds
 * Plugin. Play sends each line to Build until the first step line; that line calls FinishLevel,
 * which marks the level generated and running and opens the room, and every later line goes to
 * Step. Build and Step share _player, Map, the _modules lookup by name and the _points list.
 * Screenshot reports the GUI calls, the map renderers (with any difference from what the minimap
 * camera saw in the same frame), the extraction tiles, layers, HUD and cameras. Dispose removes
 * the hook and resets the shared static state so another host can follow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoMapFix;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The hosts' part, no more: starts the plugin as the loader does, builds the level from a scenario's level
    /// lines as the game does, and plays its steps through the engine's frame loop.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Only before the level is finished: after the first step, "teammate" is handled by Step
        /// instead, and any other of these words reaches Step's default case and throws
        /// FormatException.
        /// </summary>
        private static readonly string[] LevelWords = { "layer", "module", "player", "teammate", "extraction", "wall" };
        /// <summary>
        /// A 90 degree turn about x, which points a camera's forward axis straight down and lays a
        /// sprite flat on the x-z plane, so map tiles face the map camera.
        /// </summary>
        private static readonly Quaternion Flat = Quaternion.Euler(90f, 0f, 0f);

        private readonly Assembly _mods;
        /// <summary>
        /// Each map renderer's State text as it was when the camera named "Minimap Camera" last
        /// rendered; refilled on every such render.
        /// </summary>
        private readonly Dictionary<Renderer, string> _inMinimap = new Dictionary<Renderer, string>();
        private readonly Dictionary<string, Module> _modules = new Dictionary<string, Module>();
        private readonly List<ExtractionPoint> _points = new List<ExtractionPoint>();
        private Sprite _tile;
        private bool _levelDone;
        private GameObject _level;
        private GameObject _mapRoot;
        private PlayerAvatar _player;
        /// <summary>
        /// Time of the last recorded minimap render; -1 until the first one. Screenshot compares it
        /// with Time.time to use _inMinimap only when it comes from the current frame.
        /// </summary>
        private float _minimapRenderTime = -1f;

        public Host(bool mods)
        {
            // Subscribed before the plugin, so it sees the minimap camera's render before the plugin undoes it.
            Camera.onPostRender += RecordMinimapRender;
            var manager = new GameObject("BepInEx_Manager");
            if (mods)
            {
                // Without --mods, _mods stays null and the "menu" and "back" steps only print a
                // note.
                _mods = Assembly.Load("OtherMods");
                manager.AddComponent(_mods.GetType("Minimap.Plugin"));
            }

            // Added last, on the same manager object as the optional other plugin.
            Plugin = manager.AddComponent<Plugin>();
        }

        public Plugin Plugin { get; }

        public Map Map { get; private set; }

        /// <summary>Plays scenario lines: level lines build the level until the first step, the rest are steps.</summary>
        public void Play(params string[] lines)
        {
            foreach (var raw in lines)
            {
                // Text after '#' is dropped, then the line is split on spaces and tabs without
                // empty words, e.g. "module A 1 0 2 hidden  # start" gives module, A, 1, 0, 2,
                // hidden.
                var words = raw.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                // Accepted in both phases; it neither builds nor finishes the level.
                if (words[0] == "screen")
                {
                    Screen.width = int.Parse(words[1]);
                    Screen.height = int.Parse(words[2]);
                }
                else if (!_levelDone && LevelWords.Contains(words[0]))
                {
                    Build(words);
                }
                else
                {
                    // FinishLevel does its work only on the first call. A scenario with level
                    // lines but no step never finishes the level.
                    FinishLevel();
                    Step(words);
                }
            }
        }

        private void Build(string[] words)
        {
            // The first level line creates the fixed part of the scene.
            EnsureLevel();
            switch (words[0])
            {
                case "layer":
                    // "layer N": added to Map.Layers in scenario order.
                    var layer = Child(Map.transform, "Layer " + words[1]).AddComponent<MapLayer>();
                    layer.layer = int.Parse(words[1]);
                    Map.Layers.Add(layer);
                    break;
                case "module":
                    // "module NAME X Y Z FLAG": the sixth word is required, and only the word
                    // "hidden" puts the map module into Map.MapModules.
                    AddModule(words[1], Position(words, 2), words[5] == "hidden");
                    break;
                case "player":
                    // "player X Y Z YAW MODULE": the module must be defined by an earlier line, or
                    // the lookup throws KeyNotFoundException.
                    Move(words);
                    SetRoom(_modules[words[5]]);
                    break;
                case "teammate":
                    AddTeammate(words);
                    break;
                case "extraction":
                    // "extraction X Y Z STATE MODULE": STATE must be an ExtractionPoint.State name
                    // with matching case, and MODULE must already exist.
                    AddExtraction(Position(words, 1), (ExtractionPoint.State)Enum.Parse(typeof(ExtractionPoint.State), words[4]), _modules[words[5]]);
                    break;
                case "wall":
                    // "wall TYPE X Y Z YAW": TYPE is both part of the object's name and the
                    // WallType value. The wall goes under the level, not the map.
                    var wall = Child(_level.transform, "Wall " + words[1]).AddComponent<DirtFinderMapWall>();
                    wall.Type = (DirtFinderMapWall.WallType)Enum.Parse(typeof(DirtFinderMapWall.WallType), words[1]);
                    wall.transform.position = Position(words, 2);
                    wall.transform.rotation = Quaternion.Euler(0f, Number(words[5]), 0f);
                    break;
            }
        }

        private void Step(string[] words)
        {
            switch (words[0])
            {
                case "frames":
                    // "frames N" runs N frames; "key" and "type" each run one frame after the
                    // input.
                    FrameLoop.Run(int.Parse(words[1]));
                    break;
                case "key":
                    // The key name matches a KeyCode regardless of case.
                    Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                    FrameLoop.Run();
                    break;
                case "type":
                    // The text is rebuilt from the split words, so runs of spaces or tabs become
                    // one space.
                    Input.Type(string.Join(" ", words.Skip(1)));
                    FrameLoop.Run();
                    break;
                // "set SECTION KEY VALUE...": section and key must be single words. First throws
                // InvalidOperationException if no config entry matches.
                case "set":
                    // As the settings page does: the entry takes the value as the page shows it.
                    Plugin.Config.First(e => e.Key.Section == words[1] && e.Key.Key == words[2]).Value
                        .SetSerializedValue(string.Join(" ", words.Skip(3)));
                    break;
                case "move":
                    Move(words);
                    // Like a player line, but the room is the module nearest the new position by
                    // squared distance, e.g. from (0,0,0) a module at (1,0,1) (2) beats one at
                    // (3,0,4) (25). With no modules, First throws.
                    SetRoom(_modules.Values.OrderBy(m => (m.transform.position - _player.transform.position).sqrMagnitude).First());
                    break;
                case "tab":
                    // Any word other than "open" closes. The tool's visual, its private Active
                    // field and the map are all switched together.
                    var open = words[1] == "open";
                    var tool = MapToolController.instance;
                    tool.VisualTransform.gameObject.SetActive(open);
                    SetPrivate(tool, "Active", open);
                    Map.ActiveSet(open);
                    break;
                case "teammate":
                    AddTeammate(words);
                    break;
                case "receive":
                    // "receive A B C BOOL" hands the client an event with code 173 and three
                    // floats and a bool, as if it had arrived from the network.
                    PhotonNetwork.NetworkingClient.OnEvent(new EventData
                    {
                        Code = 173,
                        CustomData = new object[] { Number(words[1]), Number(words[2]), Number(words[3]), bool.Parse(words[4]) },
                    });
                    break;
                case "chat":
                    SemiFunc.TextInputActive = words[1] == "open";
                    break;
                case "leave":
                    SemiFunc.LevelRunning = false;
                    break;
                case "menu":
                    // Static methods of REPOConfig.ConfigMenu, looked up by name; "menu" opens the
                    // page for this plugin's GUID.
                    CallMod("OpenModPage", Plugin.PluginGuid);
                    break;
                case "back":
                    CallMod("ClosePage");
                    break;
                case "show":
                    // Program prints the screen once more after the last line.
                    Show();
                    break;
                default:
                    throw new FormatException("Unknown scenario line: " + string.Join(" ", words));
            }
        }

        private void CallMod(string method, params object[] arguments)
        {
            if (_mods == null)
            {
                Console.WriteLine("(the settings screen needs --mods)");
                return;
            }

            // A null target because the method is looked up and called as static.
            _mods.GetType("REPOConfig.ConfigMenu").GetMethod(method).Invoke(null, arguments);
        }

        /// <summary>The part of the level that is there whatever the scenario says: the map, the map player, the HUD.</summary>
        private void EnsureLevel()
        {
            if (_level != null)
            {
                return;
            }

            // One 16x16 texture at 16 pixels per unit, so each tile sprite is one unit square
            // before scaling. It is shared by the player arrow and every module graphic.
            _tile = Sprite.Create(new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "Map Tile" }, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f);
            _level = new GameObject("Level");
            var director = new GameObject("Game Director");
            director.AddComponent<GameDirector>();
            // AddTeammate and FinishLevel reach these later through MetaManager.instance and
            // LevelGenerator.Instance.
            director.AddComponent<MetaManager>();
            director.AddComponent<LevelGenerator>();
            _player = Child(_level.transform, "Player").AddComponent<PlayerAvatar>();
            _player.playerCosmetics = _player.gameObject.AddComponent<PlayerCosmetics>();
            _player.RoomVolumeCheck = _player.gameObject.AddComponent<RoomVolumeCheck>();
            // The local player is the first in PlayerList; teammates are appended after it.
            GameDirector.instance.PlayerList.Add(_player);

            _mapRoot = new GameObject("Map Root");
            // The map is built 100 units below the level.
            _mapRoot.transform.position = new Vector3(0f, -100f, 0f);
            Map = Child(_mapRoot.transform, "Map").AddComponent<Map>();
            Map.OverLayerParent = Child(Map.transform, "Over Layer").transform;
            Map.OverLayerParent.localPosition = new Vector3(0f, 0.2f, 0f);
            Map.ActiveParent = Child(Map.transform, "Active");
            Map.playerTransformSource = _player.transform;

            var mapPlayer = Child(_mapRoot.transform, "Dirt Finder Map Player").AddComponent<DirtFinderMapPlayer>();
            Backdrop(mapPlayer.transform, "Background", new Color(0.04f, 0.10f, 0.07f));
            Backdrop(mapPlayer.transform, "Fog", new Color(0f, 0f, 0f, 0.6f));
            Backdrop(mapPlayer.transform, "Scanlines", new Color(0.1f, 0.3f, 0.2f, 0.2f));
            var camera = Child(mapPlayer.transform, "Dirt Finder Map Camera").AddComponent<Camera>();
            camera.transform.localPosition = new Vector3(0f, 10f, 0f);
            camera.transform.localRotation = Flat;
            camera.orthographic = true;
            // Half-height 2.25, so the camera sees 4.5 units across into its 200x200 texture.
            camera.orthographicSize = 2.25f;
            camera.backgroundColor = Color.black;
            camera.targetTexture = new RenderTexture(200, 200, 16, RenderTextureFormat.ARGB32) { name = "Dirt Finder Map" };
            camera.targetTexture.Create();
            var arrow = Child(mapPlayer.transform, "Player Graphic").AddComponent<SpriteRenderer>();
            arrow.transform.localRotation = Flat;
            arrow.sprite = _tile;
            arrow.color = new Color(1f, 0.55f, 0.1f);
            // Above sprites left at the default order 0, such as the module graphics.
            arrow.sortingOrder = 90;
            Map.PlayerGraphicTransform = arrow.transform;

            var prefab = new GameObject("Map Custom Entity");
            // Inactive and unparented; Map keeps it in CustomObject.
            prefab.SetActive(false);
            var entity = prefab.AddComponent<MapCustomEntity>();
            entity.spriteRenderer = Child(prefab.transform, "Sprite").AddComponent<SpriteRenderer>();
            entity.spriteRenderer.transform.localRotation = Flat;
            Map.CustomObject = prefab;

            var tool = new GameObject("Map Tool").AddComponent<MapToolController>();
            tool.VisualTransform = Child(tool.transform, "Visual").transform;
            // Hidden until a "tab open" step.
            tool.VisualTransform.gameObject.SetActive(false);

            var hud = new GameObject("HUD");
            Hud<HaulUI>(hud, new Vector2(-20f, -20f));
            Hud<GoalUI>(hud, new Vector2(-20f, -70f));
            Hud<HealthUI>(hud, new Vector2(20f, -20f));
            Hud<EnergyUI>(hud, new Vector2(20f, -70f));
        }

        private void FinishLevel()
        {
            if (_levelDone)
            {
                return;
            }

            EnsureLevel();
            _levelDone = true;
            // The room is created with the player count at this moment; AddTeammate keeps it
            // current afterwards.
            LevelGenerator.Instance.Generated = true;
            SemiFunc.LevelRunning = true;
            PhotonNetwork.CurrentRoom = new Room { PlayerCount = GameDirector.instance.PlayerList.Count };
        }

        private void AddModule(string name, Vector3 position, bool hidden)
        {
            var module = Child(_level.transform, "Module " + name).AddComponent<Module>();
            module.transform.position = position;
            Child(module.transform, "Room " + name).AddComponent<RoomVolume>().Module = module;
            _modules[name] = module;

            // The map layer is chosen by height. With Map.Scale s, a module at (10, 0, -4) sits at
            // (10s, 0, -4s) inside that layer, at local height 0.
            var mapModule = Child(Map.GetLayerParent(position.y).transform, "Map Module " + name).AddComponent<MapModule>();
            mapModule.transform.localPosition = new Vector3(position.x * Map.Scale, 0f, position.z * Map.Scale);
            mapModule.module = module;
            var graphic = Child(mapModule.transform, "Graphic").AddComponent<SpriteRenderer>();
            graphic.sprite = _tile;
            graphic.transform.localRotation = Flat;
            graphic.transform.localScale = Vector3.one * 1.5f;
            mapModule.graphic = graphic.transform;
            if (hidden)
            {
                // Only modules flagged "hidden" are registered in Map.MapModules.
                Map.MapModules.Add(mapModule);
            }
        }

        private void AddExtraction(Vector3 position, ExtractionPoint.State state, Module module)
        {
            // Points are numbered in scenario order from 1.
            var point = Child(module.transform, "Extraction Point " + (_points.Count + 1)).AddComponent<ExtractionPoint>();
            point.transform.position = position;
            SetPrivate(point, "currentState", state);
            // One tile per state, and only the tile matching the given state starts active. A
            // state other than Idle, Active or Complete leaves all three hidden.
            point.mapInactive = new[] { Tile(point, "Inactive", new Color(1f, 0.5f, 0f), state == ExtractionPoint.State.Idle) };
            point.mapActive = new[] { Tile(point, "Active", new Color(0.2f, 1f, 0.2f), state == ExtractionPoint.State.Active) };
            point.mapUsed = new[] { Tile(point, "Used", new Color(0.4f, 0.4f, 0.4f), state == ExtractionPoint.State.Complete) };
            _points.Add(point);
        }

        private DirtFinderMapFloor Tile(ExtractionPoint point, string kind, Color color, bool shown)
        {
            var position = point.transform.position;
            var floor = Child(Map.GetLayerParent(position.y).transform, point.name + " Tile " + kind).AddComponent<DirtFinderMapFloor>();
            floor.Type = DirtFinderMapFloor.FloorType.Extraction;
            // 0.01 above the layer plane, where module graphics sit at 0.
            floor.transform.localPosition = new Vector3(position.x * Map.Scale, 0.01f, position.z * Map.Scale);
            var mapObject = Child(floor.transform, "Map Object").AddComponent<MapObject>();
            var renderer = Child(mapObject.transform, "Mesh").AddComponent<Renderer>();
            renderer.localBounds = new Bounds(Vector3.zero, new Vector3(0.3f, 0f, 0.3f));
            // _Color and _EmissionColor get the same colour; TileColour reads _Color back.
            renderer.sharedMaterial = new Material(Shader.Find("Map Tile")) { name = "Extraction " + kind };
            renderer.sharedMaterial.SetColor("_Color", color);
            renderer.sharedMaterial.SetColor("_EmissionColor", color);
            SetPrivate(floor, "MapObject", mapObject);
            floor.gameObject.SetActive(shown);
            return floor;
        }

        private void AddTeammate(string[] words)
        {
            EnsureLevel();
            var mate = Child(_level.transform, "Teammate " + words[1]).AddComponent<PlayerAvatar>();
            mate.transform.position = Position(words, 2);
            mate.playerCosmetics = mate.gameObject.AddComponent<PlayerCosmetics>();
            // Six hex digits without '#', two per channel, e.g. "ff8000" gives (1, 0.502, 0). A
            // shorter word throws.
            var hex = words[5];
            MetaManager.instance.colors.Add(new PlayerColor
            {
                color = new Color(Convert.ToInt32(hex.Substring(0, 2), 16) / 255f, Convert.ToInt32(hex.Substring(2, 2), 16) / 255f, Convert.ToInt32(hex.Substring(4, 2), 16) / 255f),
            });
            // All six slots are 0 except the last, which points at the colour just added (index
            // Count - 1).
            SetPrivate(mate.playerCosmetics, "colorsEquipped", new[] { 0, 0, 0, 0, 0, MetaManager.instance.colors.Count - 1 });
            // An optional seventh word "down" marks the teammate disabled.
            SetPrivate(mate, "isDisabled", words.Length > 6 && words[6] == "down");
            GameDirector.instance.PlayerList.Add(mate);
            // The room does not exist before FinishLevel, so this runs only for teammates added as
            // steps.
            if (PhotonNetwork.CurrentRoom != null)
            {
                PhotonNetwork.CurrentRoom.PlayerCount = GameDirector.instance.PlayerList.Count;
            }
        }

        private void Move(string[] words)
        {
            _player.transform.position = Position(words, 1);
            _player.transform.rotation = Quaternion.Euler(0f, Number(words[4]), 0f);
        }

        private void SetRoom(Module module)
        {
            // The player ends up in exactly one room: the module's first RoomVolume child.
            _player.RoomVolumeCheck.CurrentRooms.Clear();
            _player.RoomVolumeCheck.CurrentRooms.Add(module.GetComponentInChildren<RoomVolume>());
        }

        private static void Backdrop(Transform mapPlayer, string name, Color color)
        {
            var renderer = Child(mapPlayer, name).AddComponent<Renderer>();
            renderer.transform.localPosition = new Vector3(0f, -1f, 0f);
            renderer.localBounds = new Bounds(Vector3.zero, new Vector3(10f, 0f, 10f));
            renderer.sharedMaterial = new Material(Shader.Find("Map Backdrop")) { name = name };
            renderer.sharedMaterial.SetColor("_Color", color);
        }

        private static void Hud<T>(GameObject hud, Vector2 showPosition) where T : SemiUI
        {
            var ui = Child(hud.transform, typeof(T).Name).AddComponent<T>();
            ui.showPosition = showPosition;
            ui.textRectTransform = ui.transform;
        }

        private static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            // With worldPositionStays false, the new object keeps a zero local position and lands
            // on its parent's position.
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>Fills a private field the game's own data would fill.</summary>
        private static void SetPrivate(object target, string field, object value)
            => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>
        /// Invariant culture, so "1.5" reads as 1.5 on any machine.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static Vector3 Position(string[] words, int start)
            => new Vector3(Number(words[start]), Number(words[start + 1]), Number(words[start + 2]));

        private void RecordMinimapRender(Camera camera)
        {
            // Only the camera named "Minimap Camera", and only once the map exists.
            if (camera.name != "Minimap Camera" || _mapRoot == null)
            {
                return;
            }

            _minimapRenderTime = Time.time;
            _inMinimap.Clear();
            // Inactive renderers are included, matching the list in Screenshot.
            foreach (var renderer in _mapRoot.GetComponentsInChildren<Renderer>(true))
            {
                _inMinimap[renderer] = State(renderer);
            }
        }

        private static string State(Renderer renderer)
        {
            // A sprite's own colour, otherwise the material's _Color, or all-zero when there is no
            // material.
            var colour = renderer is SpriteRenderer sprite ? sprite.color : renderer.sharedMaterial?.GetColor("_Color") ?? default;
            return $"rot={renderer.transform.eulerAngles} scale={renderer.transform.lossyScale} colour={colour} enabled={renderer.enabled}";
        }

        /// <summary>Prints the screen: the last frame's GUI calls and the state of the map and the HUD.</summary>
        public void Show() => Console.Write(Screenshot());

        public string Screenshot()
        {
            var text = new StringBuilder("=== screen ===\n");
            foreach (var call in GUI.Calls)
            {
                text.AppendLine("GUI " + call);
            }

            if (_mapRoot == null)
            {
                return text.ToString();
            }

            text.AppendLine("--- map renderers ---");
            foreach (var renderer in _mapRoot.GetComponentsInChildren<Renderer>(true))
            {
                var state = State(renderer);
                text.Append($"{Path(renderer.transform)} pos={renderer.transform.position} {state}");
                // The minimap state is printed only when it was recorded in this same frame and
                // differs from the current state.
                if (_minimapRenderTime == Time.time && _inMinimap.TryGetValue(renderer, out var minimap) && minimap != state)
                {
                    text.Append(" | in minimap: " + minimap);
                }

                text.AppendLine();
            }

            text.AppendLine("--- extraction tiles ---");
            foreach (var point in _points)
            {
                text.AppendLine($"{point.name}: inactive={TileColour(point.mapInactive)} active={TileColour(point.mapActive)} used={TileColour(point.mapUsed)}");
            }

            text.AppendLine("--- layers ---");
            foreach (var layer in Map.Layers)
            {
                text.AppendLine($"{layer.name} y={layer.transform.localPosition.y:F2}");
            }

            text.AppendLine("--- HUD ---");
            // Reached only after EnsureLevel, so all four HUD objects exist.
            foreach (SemiUI ui in new SemiUI[] { HaulUI.instance, GoalUI.instance, HealthUI.instance, EnergyUI.instance })
            {
                text.AppendLine($"{ui.name} showPosition={ui.showPosition}");
            }

            text.AppendLine("--- map cameras ---");
            // Inactive cameras are included; a camera without a target texture prints blank sizes.
            foreach (var camera in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var texture = camera.targetTexture;
                text.AppendLine($"{camera.name} pos={camera.transform.position} size={camera.orthographicSize:F2} texture={texture?.width}x{texture?.height} AA={texture?.antiAliasing}");
            }

            return text.ToString();
        }

        private static string TileColour(DirtFinderMapFloor[] floors)
            => floors[0].GetComponentsInChildren<Renderer>(true)[0].sharedMaterial.GetColor("_Color").ToString();

        /// <summary>
        /// Builds the full path from the root, e.g. "Map Root/Dirt Finder Map Player/Player
        /// Graphic".
        /// </summary>
        private static string Path(Transform transform)
            => transform.parent == null ? transform.name : Path(transform.parent) + "/" + transform.name;

        /// <summary>Unloads the scene and leaves the room, so the next host starts from nothing.</summary>
        public void Dispose()
        {
            // Removes the handler so a later host's renders are not recorded into this one. Scene
            // objects are not destroyed here.
            Camera.onPostRender -= RecordMinimapRender;
            FrameLoop.Reset();
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.SentEvents.Clear();
            SemiFunc.LevelRunning = false;
            SemiFunc.TextInputActive = false;
        }
    }
}
