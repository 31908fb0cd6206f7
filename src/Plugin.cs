/*
 * Runs the minimap plugin: it binds every setting, converts values left over from older setting
 * names and formats, and then drives a set of map components from those settings each frame. Awake
 * reads legacy values from the config file before binding, binds the entries, migrates, and then
 * creates the components and hands the shared override lists to MinimapView. Update handles
 * keyboard input and bookkeeping, LateUpdate pushes the settings into the full map, the minimap
 * and the marker components, and OnGUI draws the minimap texture and on-screen prompts. An
 * exception in Update or LateUpdate sets _failed, restores the game's own map state and stops all
 * further processing for the session.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RepoMapFix
{
    /// <summary>
    /// With soft dependencies, the plugin loads after those plugins when they are installed, but
    /// still loads without them.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("Minimap", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("nickklmao.repoconfig", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake and in SuppressDigMinimapDrawing.
        /// </summary>
        public const string PluginGuid = "zaltaza.repo.mapfix";
        public const string PluginName = "Mini Map & Map+";
        public const string PluginVersion = "3.19.0";

        /// <summary>
        /// Set to the plugin's Logger in Awake so static code can log; it is null before Awake
        /// runs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// The entries are static so static members such as ShouldSuppressOtherMinimap and
        /// CurrentLanguage can read them. They stay null until Awake binds them, which is why those
        /// accessors check for null.
        /// </summary>
        static ConfigEntry<bool> _modEnabled;
        static ConfigEntry<Language> _language;

        /// <summary>
        /// Hidden marker: 0 means sizes have not yet been converted. MigrateToScreenRelativeSizes
        /// raises it to CurrentSettingsFormat so the conversion runs only once.
        /// </summary>
        static ConfigEntry<int> _settingsFormat;
        static ConfigEntry<bool> _minimapEnabled;
        static ConfigEntry<bool> _minimapNorthFixed;
        static ConfigEntry<ViewMode> _viewMode;
        static ConfigEntry<float> _zoom;
        static ConfigEntry<Corner> _corner;
        /// <summary>
        /// Size and margin are in pixels of a 1080-high screen; OnGUI multiplies them by
        /// ScreenScale.
        /// </summary>
        static ConfigEntry<int> _size;
        static ConfigEntry<int> _margin;
        static ConfigEntry<float> _opacity;
        static ConfigEntry<bool> _hideWhileFullMapOpen;
        static ConfigEntry<int> _hudOffsetRight;
        static ConfigEntry<int> _hudOffsetLeft;
        /// <summary>
        /// Passed through ScaledResolution before reaching MinimapView, so this is also a
        /// 1080-reference value.
        /// </summary>
        static ConfigEntry<int> _resolution;
        static ConfigEntry<int> _antiAliasing;
        static ConfigEntry<bool> _alwaysShowMarkers;
        static ConfigEntry<float> _extractionMarkerScale;
        static ConfigEntry<bool> _extractionRipple;
        static ConfigEntry<float> _extractionRippleScale;
        static ConfigEntry<bool> _doorMarkers;
        static ConfigEntry<PaletteColor> _doorColor;
        static ConfigEntry<bool> _showPlayers;
        static ConfigEntry<float> _entityMarkerScale;
        /// <summary>
        /// These three colours feed both ExtractionMarkers and ExtractionColors in UpdateMinimap.
        /// </summary>
        static ConfigEntry<PaletteColor> _colorInactive;
        static ConfigEntry<PaletteColor> _colorActive;
        static ConfigEntry<PaletteColor> _colorUsed;
        static ConfigEntry<PaletteColor> _playerColor;
        static ConfigEntry<bool> _playerGlow;
        static ConfigEntry<bool> _playerRipple;
        static ConfigEntry<float> _playerRippleScale;
        static ConfigEntry<bool> _fullMapNorthFixed;
        static ConfigEntry<ViewMode> _fullMapViewMode;
        static ConfigEntry<bool> _fullMapOverrideZoom;
        static ConfigEntry<float> _fullMapZoom;
        static ConfigEntry<int> _fullMapResolution;
        static ConfigEntry<int> _fullMapAntiAliasing;
        static ConfigEntry<bool> _showPlayersOnFullMap;
        static ConfigEntry<PaletteColor> _fullMapPlayerColor;
        static ConfigEntry<bool> _fullMapPlayerGlow;
        static ConfigEntry<bool> _fullMapPlayerRipple;
        static ConfigEntry<float> _fullMapPlayerRippleScale;

        static ConfigEntry<bool> _roomMarkEnabled;
        /// <summary>
        /// Stored as a key name string, not a KeyCode; GetRoomMarkKey parses and caches it.
        /// </summary>
        static ConfigEntry<string> _roomMarkKey;
        /// <summary>
        /// While true, HandleKeyCapture waits for a key press and HandleRoomMarkRequest ignores the
        /// mark key.
        /// </summary>
        static ConfigEntry<bool> _roomMarkKeyCapture;
        static ConfigEntry<PaletteColor> _roomMarkColor;
        static ConfigEntry<float> _roomMarkScale;
        static ConfigEntry<bool> _roomMarkOnFullMap;

        /// <summary>
        /// Hidden flag whose value, read at bind time in Awake, decides whether the diagnostics
        /// entries get the hide tag.
        /// </summary>
        static ConfigEntry<bool> _debugUnlocked;
        static ConfigEntry<KeyCode> _diagnosticsKey;
        static ConfigEntry<string> _diagnosticsPath;

        static ConfigEntry<FloorMode> _floorMode;

        internal enum FloorMode
        {
            自分のいる階,
            全ての階,
            地上1階で固定,
        }

        /// <summary>
        /// Compared against each map layer's layer number when the floor mode pins the ground
        /// floor.
        /// </summary>
        const int GroundFloor = 0;

        /// <summary>
        /// Rolling buffer of the most recently typed characters, trimmed to DebugPhrase's length by
        /// HandleDebugPhrase.
        /// </summary>
        string _typed = string.Empty;
        /// <summary>
        /// The parsed key and the string it came from. Because the cached string starts empty, the
        /// first non-empty setting is parsed on first use, while an empty setting keeps KeyCode.C
        /// without any parse.
        /// </summary>
        KeyCode _roomMarkKeyCode = KeyCode.C;
        string _roomMarkKeyCached = string.Empty;

        // 画面の高さに対する比率で大きさを決めるため、1920×1080で設計された大きさに
        // 掛ける倍率の基準。
        const float ReferenceScreenHeight = 1080f;

        // 「解像度(幅)」で指定していた画素数を「1920×1080の画面に対する大きさ」で指定する
        // ようになった版。この版で保存した値は換算済みだと分かるよう、値を1つ持つ。
        const int CurrentSettingsFormat = 2;
        /// <summary>
        /// Name of an old setting that is read raw from the file in Awake and is never bound.
        /// </summary>
        const string LegacyPresetKey = "解像度プリセット";

        /// <summary>
        /// Matched against the lowercase typed buffer to reveal the diagnostics entries.
        /// </summary>
        const string DebugPhrase = "takasi";

        /// <summary>
        /// Tag arrays passed as ConfigDescription tags; entries tagged with HideTag are the ones
        /// kept off the settings screen, and NoTags is the empty alternative.
        /// </summary>
        static readonly object[] HideTag = { "HideREPOConfig" };
        static readonly object[] NoTags = new object[0];

        /// <summary>
        /// The plugin owns these lists, and Awake hands them to MinimapView by reference. Each
        /// LateUpdate clears them and the marker components refill them, so they must never be
        /// replaced with new instances.
        /// </summary>
        readonly List<MinimapView.RendererOverride> _rendererOverrides = new List<MinimapView.RendererOverride>();
        readonly List<MinimapView.ScaleOverride> _scaleOverrides = new List<MinimapView.ScaleOverride>();
        readonly List<MinimapView.ColorOverride> _colorOverrides = new List<MinimapView.ColorOverride>();
        readonly List<Transform> _uprightOnMinimap = new List<Transform>();
        /// <summary>
        /// Moves HUD elements down beside a top-corner minimap; RestoreAll puts them back.
        /// </summary>
        readonly HudShift _hudShift = new HudShift();

        // このModの不具合か、別のMod・ゲームの不具合かを、利用者のログから切り分けるため、
        // 起動直後からファイルへ書き写す。
        readonly LogMirror _logMirror = new LogMirror();

        /// <summary>
        /// Created in Awake only, which is why OnDestroy reaches them through null-conditional
        /// calls.
        /// </summary>
        MinimapView _view;
        EntityMarkers _markers;
        ExtractionColors _extractionColors;
        DoorMarkers _doorMarkerView;
        ExtractionMarkers _extractionMarkerView;
        PlayerMarker _playerMarker;
        FullMapView _fullMap;
        RoomMarks _roomMarks;
        /// <summary>
        /// Once set, Update and LateUpdate return immediately for the rest of the session, and
        /// OnGUI skips the minimap and key prompt.
        /// </summary>
        bool _failed;
        /// <summary>
        /// Both start at 0, so the first Update always logs the screen size.
        /// </summary>
        int _reportedScreenWidth;
        int _reportedScreenHeight;

        /// <summary>
        /// The order matters: legacy values are read before binding, entries are bound before
        /// migration, and components are created before any event can fire.
        /// </summary>
        void Awake()
        {
            // 古い項目の値は、バインドより前にファイルから直接読んでおく。
            string legacyPreset = ReadRawValue("全般", LegacyPresetKey);

            // Entries are keyed by section and key name, so those names are what is saved in the
            // file. Renaming one loses its saved value, which is why the language setting only
            // changes display text.
            _modEnabled = Config.Bind(
                "全般", "有効", true,
                "このModの全ての機能をまとめて切り替える。OFFでゲーム本来の状態に戻る。");

            _language = Config.Bind(
                "全般", "言語", Language.English,
                "設定画面の表示言語。保存される項目名は変わらないため設定は失われない。\n" +
                "保存すると、開いている設定画面がその場で作り直されて反映される。");

            _minimapEnabled = Config.Bind("ミニマップ", "表示する", true,
                "画面隅のミニマップを表示する。OFFにしてもTabの地図への設定は効く。");
            _minimapNorthFixed = Config.Bind("ミニマップ", "北向きに固定", false,
                "ONで常に北が上。OFFならゲーム本来の地図と同じく自分の向きに合わせて回る。");
            _viewMode = Config.Bind("ミニマップ", "表示方式", ViewMode.プレイヤーに追従,
                "ステージ全体を固定表示：中心を固定し常に全体を映す。端まで行っても切れない。\n" +
                "プレイヤーに追従：自分を中心に映す。ズーム設定が有効になる。");
            // AcceptableValueRange makes BepInEx clamp loaded and assigned values into the given
            // range.
            _zoom = Config.Bind("ミニマップ", "ズーム", 4f,
                new ConfigDescription("数値が大きいほど広い範囲が映る。表示方式が「プレイヤーに追従」のときだけ有効。",
                    new AcceptableValueRange<float>(1f, 30f)));
            _corner = Config.Bind("ミニマップ", "表示位置", Corner.右上,
                "ミニマップを画面のどの隅に表示するか。");
            _size = Config.Bind("ミニマップ", "大きさ", 350,
                new ConfigDescription("画面上でのミニマップの一辺の大きさ。1920×1080の画面でのピクセル数で指定する。\n" +
                    "実際の画面の解像度に合わせて自動で拡大・縮小するため、モニターを変えても画面に対する大きさは変わらない。",
                    new AcceptableValueRange<int>(50, 2400)));
            _margin = Config.Bind("ミニマップ", "画面端の余白", 12,
                new ConfigDescription("画面の端とミニマップの間隔。1920×1080の画面でのピクセル数で指定し、画面の解像度に合わせて自動で拡大・縮小する。",
                    new AcceptableValueRange<int>(0, 800)));
            _opacity = Config.Bind("ミニマップ", "不透明度", 0.85f,
                new ConfigDescription("1で完全に不透明。小さくすると背後が透ける。",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            _hideWhileFullMapOpen = Config.Bind("ミニマップ", "Tab中は隠す", true,
                "Tabで地図を開いている間、画面隅のミニマップを隠す。");
            // The old key's saved value becomes the default for the new key. Bind uses a default
            // only when the new key is absent from the file, so the old value is carried over just
            // once.
            _hudOffsetRight = Config.Bind(
                "ミニマップ", "右上の下げ幅", MigrateInt("ミニマップ", "右側の下げ幅", 130),
                new ConfigDescription("ミニマップが右上のとき、所持金と納品数を下げる量。",
                    new AcceptableValueRange<int>(0, 1600)));
            _hudOffsetLeft = Config.Bind(
                "ミニマップ", "左上の下げ幅", MigrateInt("ミニマップ", "左側の下げ幅", 130),
                new ConfigDescription("ミニマップが左上のとき、体力とスタミナを下げる量。",
                    new AcceptableValueRange<int>(0, 1600)));
            _resolution = Config.Bind("画質", "描画解像度", 800,
                new ConfigDescription("ミニマップの描画解像度。低いと未探索エリアの点線が1ピクセル未満に潰れてチラつく。\n" +
                    "1920×1080の画面での値で、実際の画面の解像度に合わせて自動で上げ下げする。",
                    new AcceptableValueRange<int>(100, 4096)));
            // AcceptableValueList limits the value to the listed sample counts.
            _antiAliasing = Config.Bind("画質", "アンチエイリアス", 4,
                new ConfigDescription("細い線が消えるのを抑える。1で無効（ドット感が強い見た目）。",
                    new AcceptableValueList<int>(1, 2, 4, 8)));
            _floorMode = Config.Bind("全般", "映す階", FloorMode.地上1階で固定,
                "自分のいる階：ゲーム本来の動き。階を移動すると地図が切り替わる。\n" +
                "全ての階：全部を重ねて映す。切り替わらないが混み合って見える。\n" +
                "地上1階で固定：常に地上1階だけを映す。切り替わらず一番読みやすい。\n" +
                "いずれの場合も納品場所の位置は別に印で示すので見失わない。");
            _alwaysShowMarkers = Config.Bind("マーカー", "発見済み納品場所", true,
                "ONにしている間、発見済みの納品場所を必ず地図に表示する。\n" +
                "どの階を映していても、納品場所がどの状態でも、位置が分かるよう印を出す。");
            _showPlayers = Config.Bind("マーカー", "味方の位置を表示", false,
                "他のプレイヤーの位置を表示する。色はその人が装備している頭の色。倒れている人は灰色。");
            _entityMarkerScale = Config.Bind("マーカー", "マーカーの大きさ", 1f,
                new ConfigDescription("味方マーカーの大きさ。", new AcceptableValueRange<float>(0.2f, 6f)));
            _extractionMarkerScale = Config.Bind("マーカー", "納品場所の印の大きさ", 0.5f,
                new ConfigDescription("納品場所を示す印の大きさ。", new AcceptableValueRange<float>(0.2f, 6f)));
            _extractionRipple = Config.Bind("マーカー", "起動中の納品場所に波紋", false,
                "起動中の納品場所から、自分の位置と同じように波紋を広げて目立たせる。");
            _extractionRippleScale = Config.Bind("マーカー", "起動中の納品場所の波紋の広がり", 2.2f,
                new ConfigDescription("波紋が広がる大きさ。印そのものの大きさに対する倍率。",
                    new AcceptableValueRange<float>(1.5f, 10f)));
            _doorMarkers = Config.Bind("マーカー", "ドアを目立たせる", true,
                "地図のドアの位置に白い帯を重ねて見やすくする。\n" +
                "ゲームもドアを描いているが細くて壁に紛れるため、同じ位置に同じ向きで重ねる。\n" +
                "ふさがれて通れないドアには出さない。");
            _doorColor = Config.Bind("マーカー", "ドアの色", PaletteColor.白,
                "ドアの印の色。大きさは常に実際のドアの幅に合わせるため設定はない。");
            _colorInactive = Config.Bind("納品場所の色", "未起動", PaletteColor.黄色,
                "まだ起動していない納品場所の色。「標準のまま」でゲーム本来の色（オレンジ）になる。");
            _colorActive = Config.Bind("納品場所の色", "起動中", PaletteColor.水色,
                "今まさに納品すべき納品場所の色。");
            _colorUsed = Config.Bind("納品場所の色", "納品済み", PaletteColor.黄色,
                "納品が終わった納品場所の色。");
            _playerColor = Config.Bind("自分の位置", "色", PaletteColor.白,
                "自分の位置マーカーの色。");
            _playerGlow = Config.Bind("自分の位置", "光らせる", true,
                "マーカーの周りに淡い光をまとわせて見つけやすくする。");
            _playerRipple = Config.Bind("自分の位置", "波紋を出す", true,
                "マーカーから波紋を広げて見つけやすくする。");
            _playerRippleScale = Config.Bind("自分の位置", "波紋の大きさ", 3.5f,
                new ConfigDescription("波紋が広がる大きさ。",
                    new AcceptableValueRange<float>(1.5f, 10f)));
            _fullMapNorthFixed = Config.Bind("Tabマップ", "北向きに固定", false,
                "Tabで開く地図を回転させず北向きで固定する。自分の向きは位置マーカーで示される。");
            _fullMapViewMode = Config.Bind("Tabマップ", "表示方式", ViewMode.プレイヤーに追従,
                "ステージ全体を固定表示：中心を固定し常に全体を映す。拡大率の設定は使わない。\n" +
                "プレイヤーに追従：ゲーム標準どおり自分を中心に映す。");
            _fullMapOverrideZoom = Config.Bind("Tabマップ", "拡大率を変更", false,
                "Tabで開く地図の拡大率を下の設定に置き換える。OFFならゲーム標準のまま。");
            _fullMapZoom = Config.Bind("Tabマップ", "拡大率", 4f,
                new ConfigDescription("数値が大きいほど広い範囲が映る。ゲーム標準はおよそ2.25。",
                    new AcceptableValueRange<float>(1f, 30f)));
            _fullMapResolution = Config.Bind("Tabマップ", "描画解像度", 800,
                new ConfigDescription("ゲーム標準は200。拡大率を上げると壁の細い線が潰れて途切れるため、上げると解消する。\n" +
                    "1920×1080の画面での値で、実際の画面の解像度に合わせて自動で上げ下げする。",
                    new AcceptableValueRange<int>(100, 4096)));
            _fullMapAntiAliasing = Config.Bind("Tabマップ", "アンチエイリアス", 4,
                new ConfigDescription("細い線が消えるのを抑える。1で無効（ゲーム標準）。",
                    new AcceptableValueList<int>(1, 2, 4, 8)));
            _showPlayersOnFullMap = Config.Bind("Tabマップ", "味方マーカー", false,
                "味方の位置マーカーをTabの地図にも表示する。OFFならミニマップだけに出る。");
            _fullMapPlayerColor = Config.Bind("Tabマップ", "自分の色", PaletteColor.標準のまま,
                "Tabの地図での自分の位置マーカーの色。ミニマップとは別に決められる。");
            _fullMapPlayerGlow = Config.Bind("Tabマップ", "自分を光らせる", false,
                "Tabの地図で自分のマーカーの周りに淡い光をまとわせる。");
            _fullMapPlayerRipple = Config.Bind("Tabマップ", "自分の波紋", false,
                "Tabの地図で自分のマーカーから波紋を広げる。");
            _fullMapPlayerRippleScale = Config.Bind("Tabマップ", "波紋の大きさ", 3.5f,
                new ConfigDescription("Tabの地図での波紋が広がる大きさ。",
                    new AcceptableValueRange<float>(1.5f, 10f)));

            _roomMarkEnabled = Config.Bind("部屋チェック", "有効", true,
                "調べ終えた部屋に印を付ける機能を使う。OFFにすると印は隠れるが、付けた印は残る。");
            // Default stored as the key name "C"; GetRoomMarkKey turns it back into a KeyCode.
            _roomMarkKey = Config.Bind("部屋チェック", "印のキー", KeyCode.C.ToString(),
                "今いる部屋に地図上の印を付けるキー。下の項目から割り当てられる。");
            _roomMarkKeyCapture = Config.Bind("部屋チェック", "印のキーを設定", false,
                "ONにするとキーの入力待ちになる。割り当てたいキーを押すと決まる。Escで取り消し。");
            _roomMarkColor = Config.Bind("部屋チェック", "印の色", PaletteColor.白,
                "地図に付ける印の色。");
            _roomMarkScale = Config.Bind("部屋チェック", "印の大きさ", 0.8f,
                new ConfigDescription("地図に付ける印の大きさ。", new AcceptableValueRange<float>(0.3f, 8f)));
            _roomMarkOnFullMap = Config.Bind("部屋チェック", "Tabにも表示", true,
                "OFFならミニマップにだけ表示する。");

            // Bound before the diagnostics entries because its value picks their tags.
            _debugUnlocked = Config.Bind(
                "デバッグ", "解除済み", false, new ConfigDescription("内部用。", null, HideTag));
            // 解除されるまでは調査用の項目を設定画面から隠す。
            var diagTags = _debugUnlocked.Value ? NoTags : HideTag;
            // Tags are fixed when an entry is bound, so an unlock during the session has to swap
            // descriptions through RevealDebugEntries.
            _diagnosticsKey = Config.Bind("デバッグ", "構造ログのキー", KeyCode.F10,
                new ConfigDescription("地図まわりの実際のシーン構造と描画設定を書き出すキー。調査用。", null, diagTags));
            _diagnosticsPath = Config.Bind("デバッグ", "ログの保存先", string.Empty,
                new ConfigDescription("構造ログを書き出すファイルの場所。空欄ならBepInExのフォルダに置く。書き出した場所はログに残す。",
                    null, diagTags));
            // Bound last so MigrateToScreenRelativeSizes can read the marker and rewrite the
            // already-bound size and resolution entries.
            _settingsFormat = Config.Bind(
                "デバッグ", "設定の形式", 0,
                new ConfigDescription("内部用。古い形式の値を一度だけ換算したかどうかの目印。", null, HideTag));

            MigrateToScreenRelativeSizes(legacyPreset);

            Log = Logger;
            // The mirrored log goes next to the diagnostics file when a path is set; otherwise
            // null is passed and LogMirror picks its own place.
            if (_logMirror.Start(string.IsNullOrEmpty(_diagnosticsPath.Value) ? null : System.IO.Path.GetDirectoryName(_diagnosticsPath.Value)))
            {
                Logger.LogInfo("ログを書き写します: " + _logMirror.Path);
            }
            _view = new MinimapView();
            _markers = new EntityMarkers();
            _extractionColors = new ExtractionColors();
            _doorMarkerView = new DoorMarkers();
            _extractionMarkerView = new ExtractionMarkers();
            _playerMarker = new PlayerMarker();
            _fullMap = new FullMapView();
            _roomMarks = new RoomMarks();
            // These assignments share the same list instances, so the view sees whatever the
            // marker ticks put in them.
            _view.RendererOverrides = _rendererOverrides;
            _view.ScaleOverrides = _scaleOverrides;
            _view.ColorOverrides = _colorOverrides;
            _view.UprightTransforms = _uprightOnMinimap;
            // Every saved change is written to both the log and the mirror. A language change only
            // raises a flag, and the settings page rebuild runs later in Update through
            // HandleLanguageRefresh.
            Config.SettingChanged += (sender, args) =>
            {
                // 保存したことをログに残す。
                var line = "[" + args.ChangedSetting.Definition.Section + "] " +
                           args.ChangedSetting.Definition.Key + " = " + args.ChangedSetting.BoxedValue;
                Logger.LogInfo("設定変更: " + line);
                _logMirror.Mark("設定変更: " + line);
                if (ReferenceEquals(args.ChangedSetting, _language))
                {
                    _languageRefreshPending = true;
                }
            };
            // Runs after Logger is usable and the config is bound, since the patch it installs may
            // run as soon as the other plugin draws.
            SuppressDigMinimapDrawing();

            // ConfigLocalization.TryPatch receives this Harmony instance and the logger.
            var harmony = new Harmony(PluginGuid);
            ConfigLocalization.TryPatch(harmony, Logger);

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Called when the plugin object is destroyed; each component call is null-conditional
        /// because Awake may not have created it.
        /// </summary>
        void OnDestroy()
        {
            _view?.Dispose();
            _roomMarks?.StopListening();
            _logMirror?.Dispose();
        }

        /// <summary>
        /// dig-Minimapが導入されている場合、その描画処理を差し止めて二重表示を防ぐ。
        /// </summary>
        void SuppressDigMinimapDrawing()
        {
            try
            {
                // AccessTools.TypeByName returns null when no loaded assembly has this type, and
                // in that case there is nothing to suppress.
                var type = AccessTools.TypeByName("Minimap.Plugin");
                if (type == null)
                {
                    return;
                }

                // Only that type's OnGUI is patched. If it cannot be found, the user is warned
                // about a possible double minimap.
                var groupDraw = AccessTools.Method(type, "OnGUI");
                if (groupDraw == null)
                {
                    Logger.LogWarning("dig-Minimapの描画を止められませんでした。ミニマップが二重に表示される場合はdig-Minimapを外してください。");
                    return;
                }

                var mine = AccessTools.Method(typeof(MinimapVisibilityPatch), nameof(MinimapVisibilityPatch.DrawMinimapPrefix));
                // Harmony runs DrawMinimapPrefix before every call to that OnGUI; the patch uses a
                // second Harmony instance with the same id.
                new Harmony(PluginGuid).Patch(groupDraw, prefix: new HarmonyMethod(mine));
                Logger.LogInfo("dig-Minimapを検出したため、そちらのミニマップ描画は停止しました。dig-Minimapは不要です。");
            }
            catch (System.Exception exception)
            {
                Logger.LogWarning("dig-Minimapの描画停止に失敗しました: " + exception.Message);
            }
        }

        /// <summary>
        /// False until Awake has bound _modEnabled, and afterwards follows the main on/off switch.
        /// </summary>
        internal static bool ShouldSuppressOtherMinimap()
            => _modEnabled != null && _modEnabled.Value;

        internal enum Corner { 右上, 左上, 右下, 左下 }
        internal enum ViewMode { ステージ全体を固定表示, プレイヤーに追従 }

        /// <summary>設定画面の表示言語。</summary>
        internal enum Language { 日本語, English }

        /// <summary>
        /// Before binding this falls back to 日本語, although the bound default is English.
        /// </summary>
        internal static Language CurrentLanguage
            => _language != null ? _language.Value : Language.日本語;

        /// <summary>
        /// Input work runs in Update so key presses are read on the frame they happen; the _failed
        /// guard keeps a broken plugin from retrying every frame.
        /// </summary>
        void Update()
        {
            if (_failed)
            {
                return;
            }

            try
            {
                UpdateInput();
            }
            catch (System.Exception exception)
            {
                _failed = true;
                Logger.LogError($"入力の処理で例外が発生したため、以降の処理を停止します: {exception}");
                ShutDown();
            }
        }

        /// <summary>
        /// The handlers run in this order every frame. The diagnostics dump runs only after the
        /// debug phrase has unlocked it, including an unlock saved in an earlier session.
        /// </summary>
        void UpdateInput()
        {
            HandleRoomMarkRequest();
            HandleKeyCapture();
            HandleDebugPhrase();
            HandleLanguageRefresh();
            ReportScreenChange();
            if (_debugUnlocked.Value && Input.GetKeyDown(_diagnosticsKey.Value))
            {
                Diagnostics.Dump(Logger, _view, _markers, _fullMap, _diagnosticsPath.Value);
            }
        }

        /// <summary>
        /// Minimap work runs in LateUpdate, after every Update of the frame has run; an exception
        /// here shuts the plugin down just like one in Update.
        /// </summary>
        void LateUpdate()
        {
            if (_failed)
            {
                return;
            }

            try
            {
                UpdateMinimap();
            }
            catch (System.Exception exception)
            {
                _failed = true;
                Logger.LogError($"ミニマップの処理で例外が発生したため、以降の処理を停止します: {exception}");
                ShutDown();
            }
        }

        /// <summary>
        /// 例外で処理を諦めるとき、作った物を片付けてゲーム本来の状態へ戻す。
        /// </summary>
        void ShutDown()
        {
            // ShutDown catches its own exceptions so a failed cleanup cannot throw out of Update
            // or LateUpdate.
            try
            {
                RestoreAll();
                MapBounds.Forget();
            }
            catch (System.Exception exception)
            {
                Logger.LogError($"後始末の途中で例外が発生しました: {exception}");
            }
        }

        /// <summary>
        /// Tears down every component and empties the shared lists. It is called on every frame
        /// that is not in a level and on every frame while the mod is off, not only once.
        /// </summary>
        void RestoreAll()
        {
            _view.Teardown();
            _markers.Clear();
            _playerMarker.Clear();
            _roomMarks.Clear();
            _extractionMarkerView.Clear();
            _doorMarkerView.Clear();
            _extractionColors.Restore();
            _fullMap.Restore();
            _hudShift.Restore();
            _rendererOverrides.Clear();
            _scaleOverrides.Clear();
            _colorOverrides.Clear();
            _uprightOnMinimap.Clear();
        }

        void UpdateMinimap()
        {
            // Outside a level everything is restored and MapBounds is told to forget. The disabled
            // branch below restores but skips Forget.
            if (Map.Instance == null || !SemiFunc.RunIsLevel())
            {
                RestoreAll();
                MapBounds.Forget();
                return;
            }

            if (!_modEnabled.Value)
            {
                // OFFはゲーム本来の状態に戻す。
                RestoreAll();
                return;
            }

            // The full map is ticked even when the corner minimap is turned off, because its
            // settings are independent.
            _fullMap.Tick(
                _fullMapNorthFixed.Value,
                _fullMapViewMode.Value == ViewMode.ステージ全体を固定表示,
                _fullMapOverrideZoom.Value,
                _fullMapZoom.Value,
                ScaledResolution(_fullMapResolution.Value),
                _fullMapAntiAliasing.Value);

            // With the minimap off, the view is torn down each frame; ApplyHudOffset below then
            // passes false for both corners, so the HUD returns to place.
            if (!_minimapEnabled.Value)
            {
                _view.Teardown();
            }

            // Forces the game's map active while the mod runs.
            if (!Map.Instance.Active)
            {
                Map.Instance.ActiveSet(true);
            }

            // Layer positions are set before the view renders, so this frame's render already
            // reflects the floor mode.
            ApplyLayerVisibility();

            if (_minimapEnabled.Value)
            {
            // The view renders with the override lists as the marker ticks left them on the
            // previous frame, because they are cleared and refilled only further down.
            _view.Tick(
                _zoom.Value,
                ScaledResolution(_resolution.Value),
                _antiAliasing.Value,
                _viewMode.Value == ViewMode.ステージ全体を固定表示,
                _minimapNorthFixed.Value);
            }
            ApplyHudOffset();

            // Cleared here so markers that disappeared this frame leave no stale entries; each
            // Tick below appends its own.
            _rendererOverrides.Clear();
            _scaleOverrides.Clear();
            _colorOverrides.Clear();
            _uprightOnMinimap.Clear();

            _markers.Tick(Time.deltaTime, _showPlayers.Value, _showPlayersOnFullMap.Value, _entityMarkerScale.Value, _rendererOverrides);
            // Called every frame rather than once in Awake.
            _roomMarks.StartListening();
            _roomMarks.Tick(_roomMarkEnabled.Value, _roomMarkScale.Value, _roomMarkOnFullMap.Value, _rendererOverrides, _uprightOnMinimap, _roomMarkColor.Value);
            _playerMarker.Tick(Time.deltaTime,
                new PlayerMarker.Settings(_playerColor.Value, _playerGlow.Value, _playerRipple.Value, _playerRippleScale.Value),
                new PlayerMarker.Settings(_fullMapPlayerColor.Value, _fullMapPlayerGlow.Value, _fullMapPlayerRipple.Value, _fullMapPlayerRippleScale.Value),
                _rendererOverrides, _scaleOverrides, _colorOverrides);
            _doorMarkerView.Tick(Time.deltaTime, _doorMarkers.Value, _doorColor.Value);
            _extractionMarkerView.Tick(Time.deltaTime, _alwaysShowMarkers.Value, _extractionMarkerScale.Value, _colorInactive.Value, _colorActive.Value, _colorUsed.Value, _extractionRipple.Value, _extractionRippleScale.Value);
            // ExtractionColors is always passed true, while the separate marker view above follows
            // the always-show switch.
            _extractionColors.Tick(Time.deltaTime, true, _colorInactive.Value, _colorActive.Value, _colorUsed.Value);
        }

        /// <summary>
        /// Only acts while capture mode is on. Escape cancels instead of being assigned, and
        /// otherwise the first pressed key in KeyCode enum order is saved as its name and capture
        /// ends.
        /// </summary>
        void HandleKeyCapture()
        {
            if (!_roomMarkKeyCapture.Value)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _roomMarkKeyCapture.Value = false;
                Logger.LogInfo("キーの割り当てを取り消しました。");
                return;
            }

            if (!Input.anyKeyDown)
            {
                return;
            }

            // マウスの左右クリックは割り当てに使わない。
            foreach (KeyCode key in System.Enum.GetValues(typeof(KeyCode)))
            {
                // Left and right mouse clicks are skipped, so clicking the settings screen does
                // not become the mark key.
                if (key == KeyCode.Mouse0 || key == KeyCode.Mouse1)
                {
                    continue;
                }

                if (Input.GetKeyDown(key))
                {
                    _roomMarkKey.Value = key.ToString();
                    _roomMarkKeyCapture.Value = false;
                    Logger.LogInfo($"印のキーを {key} に設定しました。");
                    return;
                }
            }
        }

        /// <summary>
        /// Re-parses only when the setting string changes. For example "f" parses
        /// case-insensitively to KeyCode.F, while an unknown name logs one warning, keeps the
        /// previous key and records the string so the warning does not repeat.
        /// </summary>
        KeyCode GetRoomMarkKey()
        {
            if (_roomMarkKey.Value == _roomMarkKeyCached)
            {
                return _roomMarkKeyCode;
            }

            _roomMarkKeyCached = _roomMarkKey.Value;
            try
            {
                _roomMarkKeyCode = (KeyCode)System.Enum.Parse(typeof(KeyCode), _roomMarkKey.Value, true);
            }
            catch (System.Exception)
            {
                Logger.LogWarning("キーの名前を読み解けませんでした: " + _roomMarkKey.Value);
            }

            return _roomMarkKeyCode;
        }

        /// <summary>
        /// 決まった文字列が打ち込まれたら、調査用の項目を表示する。
        /// </summary>
        void HandleDebugPhrase()
        {
            if (_debugUnlocked.Value || string.IsNullOrEmpty(Input.inputString))
            {
                return;
            }

            _typed += Input.inputString.ToLowerInvariant();
            if (_typed.Length > DebugPhrase.Length)
            {
                _typed = _typed.Substring(_typed.Length - DebugPhrase.Length);
            }

            if (_typed != DebugPhrase)
            {
                return;
            }

            // 成功したら溜めた文字を捨てる。
            _typed = string.Empty;
            // Saving the flag keeps the entries visible on later launches, where diagTags picks
            // NoTags at bind time.
            _debugUnlocked.Value = true;
            RevealDebugEntries();
            Logger.LogInfo("調査用の項目を表示しました。設定画面を開き直すと現れます。");
        }

        /// <summary>
        /// すでに作ってある調査用の項目から、設定画面で隠す印を外す。
        /// </summary>
        void RevealDebugEntries()
        {
            try
            {
                var field = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
                if (field == null)
                {
                    return;
                }

                Reveal(field, _diagnosticsKey);
                Reveal(field, _diagnosticsPath);
            }
            catch (System.Exception exception)
            {
                Logger.LogWarning("表示の切り替えに失敗しました。次回の起動時には現れます: " + exception.Message);
            }
        }

        static void Reveal(System.Reflection.FieldInfo field, ConfigEntryBase entry)
        {
            // The replacement keeps the description text but passes no acceptable values and no
            // tags. The two diagnostics entries were bound without acceptable values, so only the
            // hide tag is removed.
            field.SetValue(entry, new ConfigDescription(entry.Description.Description, null, NoTags));
        }

        /// <summary>古い項目に保存されていた整数を読む。無ければ既定値を返す。</summary>
        int MigrateInt(string oldSection, string oldKey, int fallback)
        {
            var raw = ReadRawValue(oldSection, oldKey);
            int value;
            if (raw == null || !int.TryParse(raw, out value))
            {
                return fallback;
            }

            return value;
        }

        /// <summary>設定ファイルから項目の値を文字列のまま読む。見つからなければnull。</summary>
        string ReadRawValue(string section, string key)
        {
            try
            {
                var path = Config.ConfigFilePath;
                if (!System.IO.File.Exists(path))
                {
                    return null;
                }

                var header = "[" + section + "]";
                var prefix = key + " =";
                var inSection = false;
                foreach (var rawLine in System.IO.File.ReadAllLines(path))
                {
                    var line = rawLine.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        inSection = line == header;
                    }
                    else if (inSection && line.StartsWith(prefix))
                    {
                        return line.Substring(prefix.Length).Trim();
                    }
                }
            }
            catch (System.Exception)
            {
                // 読めなければ既定値を使う。
            }

            return null;
        }

        /// <summary>4Kプリセットで保存された値を、1920×1080の画面での値へ一度だけ換算する。</summary>
        void MigrateToScreenRelativeSizes(string legacyPreset)
        {
            if (_settingsFormat.Value >= CurrentSettingsFormat)
            {
                return;
            }

            if (legacyPreset == "_4K")
            {
                Logger.LogWarning("4Kプリセットで保存された値を、1920×1080の画面での値へ換算します（大きさ・余白・描画解像度を半分）。");
                _size.Value = Mathf.RoundToInt(_size.Value / 2f);
                _margin.Value = Mathf.RoundToInt(_margin.Value / 2f);
                _resolution.Value = Mathf.RoundToInt(_resolution.Value / 2f);
                _fullMapResolution.Value = Mathf.RoundToInt(_fullMapResolution.Value / 2f);
            }

            _settingsFormat.Value = CurrentSettingsFormat;
        }

        /// <summary>
        /// Screen height divided by 1080, for example 2 at 2160 and about 0.67 at 720. A
        /// non-positive height gives 1 instead of a zero or negative scale.
        /// </summary>
        static float ScreenScale
            => Screen.height <= 0 ? 1f : Screen.height / ReferenceScreenHeight;

        /// <summary>
        /// Scales a 1080-reference resolution to the real screen and clamps it to 64 to 4096. For
        /// example, 800 at 1440 high gives 1067, 100 at 480 high gives 44 and is clamped to 64, and
        /// 4096 at 2160 high gives 8192 and is capped at 4096.
        /// </summary>
        static int ScaledResolution(int value)
            => Mathf.Clamp(Mathf.RoundToInt(value * ScreenScale), 64, 4096);

        /// <summary>
        /// Logs only when the size differs from the last one reported, so a resize produces one
        /// line instead of one per frame.
        /// </summary>
        void ReportScreenChange()
        {
            if (Screen.width == _reportedScreenWidth && Screen.height == _reportedScreenHeight)
            {
                return;
            }

            _reportedScreenWidth = Screen.width;
            _reportedScreenHeight = Screen.height;
            Logger.LogInfo($"画面の大きさ: {Screen.width}x{Screen.height}（1920×1080に対する倍率 {ScreenScale:F2}）");
        }

        /// <summary>
        /// 言語の変更を開いている設定画面へ反映する。
        /// </summary>
        void HandleLanguageRefresh()
        {
            if (!_languageRefreshPending)
            {
                return;
            }

            // The flag is cleared before the attempt, so a failed refresh shows the popup once
            // instead of retrying every frame.
            _languageRefreshPending = false;

            if (!ConfigLocalization.TryRefreshOpenPage())
            {
                // 作り直せなければ、開き直すよう案内する。
                ShowLanguagePopup();
            }
        }

        /// <summary>
        /// Returns early while the mod, room marks or key capture say no. The key check comes
        /// first, so the level and text-input checks run only on the frame the key is pressed.
        /// </summary>
        void HandleRoomMarkRequest()
        {
            if (!_modEnabled.Value || !_roomMarkEnabled.Value || _roomMarkKeyCapture.Value)
            {
                return;
            }

            if (!Input.GetKeyDown(GetRoomMarkKey()) || !SemiFunc.RunIsLevel())
            {
                return;
            }

            if (!SemiFunc.NoTextInputsActive())
            {
                return;
            }

            // Toggle reports through message, which is logged only when non-empty.
            string message;
            _roomMarks.Toggle(out message);
            if (!string.IsNullOrEmpty(message))
            {
                Logger.LogInfo(message);
            }
        }

        /// <summary>
        /// Leaves layers alone in the game's own floor mode. Ground-fixed mode puts layer 0 at
        /// local y 0 and every other layer at -5. All-floors mode moves layers more than one away
        /// from PlayerLayer to the y of layer position 3; with PlayerLayer 2, layers 1 to 3 stay
        /// put while 0 and 4 move.
        /// </summary>
        void ApplyLayerVisibility()
        {
            if (_floorMode.Value == FloorMode.自分のいる階 || Map.Instance == null || Map.Instance.Layers == null)
            {
                return;
            }

            var clearedY = Map.Instance.GetLayerPosition(3).y;

            foreach (var layer in Map.Instance.Layers)
            {
                if (layer == null)
                {
                    continue;
                }

                float target;
                if (_floorMode.Value == FloorMode.地上1階で固定)
                {
                    target = layer.layer == GroundFloor ? 0f : -5f;
                }
                else
                {
                    // 自分のいる階と前後1層は動かさない。
                    if (Mathf.Abs(layer.layer - Map.Instance.PlayerLayer) <= 1)
                    {
                        continue;
                    }

                    target = clearedY;
                }

                var position = layer.transform.localPosition;
                // The position is written only when y differs, so an unchanged layer is not
                // touched every frame.
                if (position.y != target)
                {
                    layer.transform.localPosition = new Vector3(position.x, target, position.z);
                }
            }
        }

        /// <summary>
        /// The HUD is shifted only when the minimap is shown in a top corner. A bottom corner or a
        /// disabled minimap passes false for both sides, and each side uses its own offset.
        /// </summary>
        void ApplyHudOffset()
        {
            var enabled = _minimapEnabled.Value;
            var rightTop = enabled && _corner.Value == Corner.右上;
            var leftTop = enabled && _corner.Value == Corner.左上;
            _hudShift.Apply(rightTop, leftTop, _hudOffsetRight.Value, _hudOffsetLeft.Value);
        }

        /// <summary>
        /// The key prompt and language popup are drawn before the guards, so they appear even when
        /// the minimap is hidden, off or failed.
        /// </summary>
        void OnGUI()
        {
            DrawKeyCapturePrompt();
            DrawLanguagePopup();

            if (_failed || !_modEnabled.Value || !_minimapEnabled.Value || _view == null || !_view.IsReady)
            {
                return;
            }

            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            if (_hideWhileFullMapOpen.Value && IsMapToolVisible())
            {
                return;
            }

            // Placement in screen pixels: at 1920x1080 top-right with size 350 and margin 12, left
            // is 1920 - 350 - 12 = 1558 and top is 12. At 3840x2160 the scale is 2, giving size
            // 700, margin 24 and left 3116.
            float scale = ScreenScale;
            float size = _size.Value * scale;
            float margin = _margin.Value * scale;
            float left = _corner.Value == Corner.左上 || _corner.Value == Corner.左下
                ? margin
                : Screen.width - size - margin;
            float top = _corner.Value == Corner.右上 || _corner.Value == Corner.左上
                ? margin
                : Screen.height - size - margin;

            // GUI.color tints the texture with the opacity as alpha and is then restored, so later
            // GUI drawing is not faded.
            var previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, _opacity.Value);
            GUI.DrawTexture(new Rect(left, top, size, size), _view.Texture, ScaleMode.ScaleToFit, false);
            GUI.color = previous;
        }

        /// <summary>
        /// The null check also covers a GUI pass before the entry is bound. The box is centred, and
        /// its 3-pixel border comes from drawing a filled rectangle and then a smaller one over it.
        /// </summary>
        void DrawKeyCapturePrompt()
        {
            if (_failed || _roomMarkKeyCapture == null || !_roomMarkKeyCapture.Value)
            {
                return;
            }

            // At 1920x1080 the 520x64 box sits at x 700, y 508.
            var rect = new Rect((Screen.width - 520f) * 0.5f, (Screen.height - 64f) * 0.5f, 520f, 64f);
            var previous = GUI.color;

            GUI.color = new Color(0.15f, 0.45f, 1f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, false);
            var inner = new Rect(rect.x + 3f, rect.y + 3f, rect.width - 6f, rect.height - 6f);
            GUI.color = new Color(0.85f, 0.33f, 0.05f);
            GUI.DrawTexture(inner, Texture2D.whiteTexture, ScaleMode.StretchToFill, false);
            GUI.color = previous;

            var style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 26,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.25f, 0.09f, 0.02f) }
            };
            GUI.Label(inner, "[PRESS NEW BUTTON]", style);

            // The same style is reused for the smaller line under the box, which shows the
            // currently parsed key.
            style.fontSize = 14;
            style.fontStyle = FontStyle.Normal;
            style.normal.textColor = Color.white;
            GUI.Label(new Rect(rect.x, rect.yMax + 6f, 520f, 22f), $"現在: {GetRoomMarkKey()}    Esc で取り消し", style);
        }

        /// <summary>
        /// Fallback popup state: the message and the Time.time at which it stops being drawn.
        /// _languageRefreshPending is set by the SettingChanged handler in Awake.
        /// </summary>
        const float ScreenPopupSeconds = 6f;
        bool _languageRefreshPending;
        string _languagePopupMessage;
        float _languagePopupUntil;

        /// <summary>設定画面を開き直すよう案内する。設定画面へ出せなければ画面中央に出す。</summary>
        void ShowLanguagePopup()
        {
            var english = _language.Value == Language.English;
            var title = english ? "Settings" : "設定";
            var body = english
                ? "Press Back to close the settings, then open Mods again to see them in English."
                : "「Back」で設定画面を閉じ、「Mods」から開き直すと日本語になります。";

            if (ConfigLocalization.TryShowPopup(title, new Color(0.20f, 0.55f, 1f), body))
            {
                return;
            }

            _languagePopupMessage = body;
            _languagePopupUntil = Time.time + ScreenPopupSeconds;
        }

        /// <summary>
        /// The message is never cleared; the Time.time check alone hides it once the six seconds
        /// pass. The 780x160 box is centred with a 4-pixel border.
        /// </summary>
        void DrawLanguagePopup()
        {
            if (string.IsNullOrEmpty(_languagePopupMessage) || Time.time >= _languagePopupUntil)
            {
                return;
            }

            var rect = new Rect((Screen.width - 780f) * 0.5f, (Screen.height - 160f) * 0.5f, 780f, 160f);
            var previous = GUI.color;

            GUI.color = new Color(0.20f, 0.55f, 1f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, false);
            var inner = new Rect(rect.x + 4f, rect.y + 4f, rect.width - 8f, rect.height - 8f);
            GUI.color = new Color(0.08f, 0.08f, 0.10f, 0.97f);
            GUI.DrawTexture(inner, Texture2D.whiteTexture, ScaleMode.StretchToFill, false);
            GUI.color = previous;

            var style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 28,
                fontStyle = FontStyle.Bold,
                wordWrap = true,
                normal = { textColor = Color.white }
            };
            GUI.Label(inner, _languagePopupMessage, style);
        }

        /// <summary>
        /// Cached reflection lookup of MapToolController's Active field, filled on first successful
        /// lookup.
        /// </summary>
        static System.Reflection.FieldInfo _mapToolActiveField;

        /// <summary>
        /// Counts the map tool as visible when its visual object is active, or else when its Active
        /// field is true. When the field cannot be found the answer is false and the lookup is
        /// tried again on the next call, because only a found field is cached.
        /// </summary>
        static bool IsMapToolVisible()
        {
            var tool = MapToolController.instance;
            if (tool == null)
            {
                return false;
            }

            if (tool.VisualTransform != null && tool.VisualTransform.gameObject.activeSelf)
            {
                return true;
            }

            if (_mapToolActiveField == null)
            {
                _mapToolActiveField = typeof(MapToolController).GetField("Active", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (_mapToolActiveField == null)
                {
                    return false;
                }
            }

            return (bool)_mapToolActiveField.GetValue(tool);
        }
    }
}
