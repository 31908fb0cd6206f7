/*
 * Checks the configuration file and the input and logging built on it. It covers binding every
 * entry with its description, the one-time conversion of older files, key capture for the mark
 * key, the unlock phrase for the debug entries, the diagnostics report, the dated log mirror with
 * its pruning, and the message shown after a language change. Game.ConfigPath, Game.Entry and
 * Game.Log let each test read the file, a single bound entry and the logged lines.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace RepoMapFix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void AwakeBindsEverySettingIntoTheFileAndLogsSavedChanges()
        {
            using var game = new Game();
            game.Play("set ミニマップ 大きさ 300");

            var text = File.ReadAllText(Game.ConfigPath);
            Assert.Contains("[全般]", text);
            Assert.Contains("## このModの全ての機能をまとめて切り替える。OFFでゲーム本来の状態に戻る。", text);
            Assert.Contains("有効 = true", text);
            Assert.Contains("大きさ = 300", text);
            Assert.Contains("構造ログのキー = F10", text);
            Assert.Contains("設定の形式 = 2", text);
            // Lines that are not comments and contain " = " are the bound entries, and there are
            // 52 of them.
            Assert.Equal(52, text.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.Contains("Info: 設定変更: [ミニマップ] 大きさ = 300", game.Log);
        }

        [Fact]
        public void A4KFileIsHalvedOnceAndOldHudKeysCarryOver()
        {
            // The file carries the 4K preset, old names for the HUD push entries, and sizes
            // written for a 4K screen.
            using var game = new Game(configText: "[全般]\n解像度プリセット = _4K\n\n[ミニマップ]\n大きさ = 350\n画面端の余白 = 25\n右側の下げ幅 = 200\n\n[画質]\n描画解像度 = 900\n");

            var text = File.ReadAllText(Game.ConfigPath);
            // Sizes are halved with integer division (350 to 175, 25 to 12, 900 to 450). The other
            // resolution entry reads 400.
            Assert.Contains("大きさ = 175", text);
            Assert.Contains("画面端の余白 = 12", text);
            Assert.Contains("描画解像度 = 450", text);
            Assert.Contains("描画解像度 = 400", text);
            // The old right-side push of 200 carries over to the top-right push, and the top-left
            // push reads 130.
            Assert.Contains("右上の下げ幅 = 200", text);
            Assert.Contains("左上の下げ幅 = 130", text);
            Assert.Contains("設定の形式 = 2", text);

            // Format 2 marks the file as converted, so a second start leaves the text byte for
            // byte the same.
            game.Start();
            Assert.Equal(text, File.ReadAllText(Game.ConfigPath));
        }

        [Fact]
        public void AFileWithoutThe4KPresetIsOnlyMarkedAsConverted()
        {
            using var game = new Game(configText: "[ミニマップ]\n大きさ = 351\n");

            // Without the preset, 351 stays 351 and only the format entry changes, to 2.
            Assert.Equal(351, game.Entry("ミニマップ", "大きさ").BoxedValue);
            Assert.Equal(2, game.Entry("デバッグ", "設定の形式").BoxedValue);
        }

        [Fact]
        public void TheMarkKeyCaptureTakesTheNextKeyPressed()
        {
            using var game = new Game();
            game.PlayLevel("frames 1", "set 部屋チェック 印のキーを設定 true", "frames 1");
            // While capture is on, the prompt text is drawn.
            Assert.Contains(GUI.Calls, c => c.Text == "[PRESS NEW BUTTON]");

            game.Play("key F");

            // The next key pressed becomes the mark key and ends capture. That press does not also
            // mark a room; only the following press does.
            Assert.Equal("F", game.Entry("部屋チェック", "印のキー").BoxedValue);
            Assert.Equal(false, game.Entry("部屋チェック", "印のキーを設定").BoxedValue);
            Assert.DoesNotContain("Info: この部屋に印を付けました。", game.Log);
            game.Play("key F");
            Assert.Contains(game.Log, l => l == "Info: この部屋に印を付けました。");
        }

        [Fact]
        public void KeyCaptureIgnoresTheMouseButtonsAndEscapeCancels()
        {
            using var game = new Game();
            // Mouse buttons are skipped, so capture stays on after both clicks.
            game.PlayLevel("set 部屋チェック 印のキーを設定 true", "key Mouse0", "key Mouse1");
            Assert.Equal(true, game.Entry("部屋チェック", "印のキーを設定").BoxedValue);

            game.Play("key Escape");

            // Escape ends capture and logs the cancel, leaving the mark key at C.
            Assert.Equal(false, game.Entry("部屋チェック", "印のキーを設定").BoxedValue);
            Assert.Equal("C", game.Entry("部屋チェック", "印のキー").BoxedValue);
            Assert.Contains("Info: キーの割り当てを取り消しました。", game.Log);
        }

        [Fact]
        public void AMarkKeyThatCannotBeReadKeepsThePreviousKeyAndWarnsOnce()
        {
            using var game = new Game();
            game.PlayLevel("frames 1", "set 部屋チェック 印のキー NoSuchKey", "frames 3", "key C");

            // An unreadable key name is warned about once across several frames, and the old key C
            // keeps marking rooms.
            Assert.Single(game.Log, l => l == "Warning: キーの名前を読み解けませんでした: NoSuchKey");
            Assert.Contains("Info: この部屋に印を付けました。", game.Log);
        }

        [Fact]
        public void TypingThePhraseUnlocksAndRevealsTheDebugSettings()
        {
            using var game = new Game();
            // Hidden entries carry the HideREPOConfig tag, and unlocking clears the tags on the
            // key and path entries.
            Assert.Contains("HideREPOConfig", game.Entry("デバッグ", "構造ログのキー").Description.Tags);

            game.Play("type takasi");

            Assert.Equal(true, game.Entry("デバッグ", "解除済み").BoxedValue);
            Assert.Empty(game.Entry("デバッグ", "構造ログのキー").Description.Tags);
            Assert.Empty(game.Entry("デバッグ", "ログの保存先").Description.Tags);
        }

        [Fact]
        public void ThePhraseCountsWhenTypedInPiecesAndInCapitals()
        {
            using var game = new Game();
            // Input is gathered across calls and compared without regard to case, so "xxTAK", "aS"
            // and "I" complete the phrase only with the last piece.
            game.Play("type xxTAK", "type aS");
            Assert.Equal(false, game.Entry("デバッグ", "解除済み").BoxedValue);

            game.Play("type I");

            Assert.Equal(true, game.Entry("デバッグ", "解除済み").BoxedValue);
        }

        [Fact]
        public void TheDiagnosticsKeyWritesTheReportToTheLogAndTheFile()
        {
            using var game = new Game();
            // F10 writes no report until the debug settings are unlocked.
            game.PlayLevel("frames 1", "key F10");
            Assert.DoesNotContain(game.Log, l => l.Contains("RepoMapFix Diagnostics"));

            game.Play("type takasi", "key F10", "set デバッグ ログの保存先 reports/map.txt", "key F10");

            // With no path set, the report goes to the BepInEx root; with a relative path, it goes
            // there instead, and the report also goes to the log.
            var defaultFile = Path.Combine(Paths.BepInExRootPath, "RepoMapFix_diagnostics.txt");
            Assert.Contains("========== RepoMapFix Diagnostics ==========", File.ReadAllText(defaultFile));
            Assert.Contains("--- Minimap Camera (self) ---", File.ReadAllText("reports/map.txt"));
            Assert.Contains(game.Log, l => l.StartsWith("Info: \n========== RepoMapFix Diagnostics"));
            Assert.Contains("Info: 診断内容を書き出しました: reports/map.txt", game.Log);

            // Started again with that setting, the log is mirrored beside the report and the report is still written.
            File.Delete("reports/map.txt");
            game.Start();
            game.PlayLevel("key F10");

            // After a restart with that path set, one dated log file sits in the same folder as
            // the report.
            Assert.Single(Directory.GetFiles("reports", "MiniMapAndMapPlus-*.log"));
            Assert.Contains("========== RepoMapFix Diagnostics ==========", File.ReadAllText("reports/map.txt"));
        }

        [Fact]
        public void ADiagnosticsFileThatCannotBeWrittenOnlyWarns()
        {
            using var game = new Game();
            // A directory already holds the chosen path, so the file cannot be written. That
            // failure is only a warning, and the minimap keeps drawing, unlike an exception, which
            // stops the plugin.
            Directory.CreateDirectory("taken");
            game.PlayLevel("type takasi", "set デバッグ ログの保存先 taken", "key F10", "frames 1");

            Assert.Contains(game.Log, l => l.StartsWith("Warning: 診断内容の書き出しに失敗しました"));
            Assert.DoesNotContain(game.Log, l => l.StartsWith("Error"));
            Assert.Contains(GUI.Calls, c => c.Texture?.name == "RepoMapFix Minimap");
        }

        [Fact]
        public void TheLogIsMirroredToADatedFile()
        {
            using var game = new Game();
            // Starting creates exactly one dated log file in the log folder.
            var file = Assert.Single(Directory.GetFiles(@"C:\repo_mod\logs", "MiniMapAndMapPlus-*.log"));

            game.Play("set ミニマップ 大きさ 300");
            game.Host.Dispose();

            // The file is read after the host is disposed. It holds the loaded line with the
            // version, a "--- " separator, and the logged setting change.
            var text = File.ReadAllText(file);
            Assert.Contains(":Mini Map & Map+] Mini Map & Map+ 3.19.0 loaded.", text);
            Assert.Contains("--- ", text);
            Assert.Contains("設定変更: [ミニマップ] 大きさ = 300", text);
        }

        [Fact]
        public void TheLogMirrorKeepsTheNewestFifteenFiles()
        {
            using var game = new Game();
            game.Host.Dispose();
            var folder = @"C:\repo_mod\logs";
            foreach (var existing in Directory.GetFiles(folder))
            {
                File.Delete(existing);
            }

            // Writes 17 old files dated 30 down to 14 days ago. With the new start's file that
            // makes 18, so the three oldest (00 to 02) are deleted and 15 remain.
            for (var i = 0; i < 17; i++)
            {
                var old = Path.Combine(folder, $"MiniMapAndMapPlus-old{i:00}.log");
                File.WriteAllText(old, "old");
                File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(i - 30));
            }

            game.Start();

            var kept = Directory.GetFiles(folder).Select(Path.GetFileName).ToList();
            Assert.Equal(15, kept.Count);
            Assert.DoesNotContain("MiniMapAndMapPlus-old00.log", kept);
            Assert.DoesNotContain("MiniMapAndMapPlus-old01.log", kept);
            Assert.DoesNotContain("MiniMapAndMapPlus-old02.log", kept);
            Assert.Contains("MiniMapAndMapPlus-old03.log", kept);
        }

        [Fact]
        public void WithoutMenuLibALanguageChangeShowsAMessageForSixSeconds()
        {
            using var game = new Game();
            game.PlayLevel("set 全般 言語 日本語", "frames 1");
            const string message = "「Back」で設定画面を閉じ、「Mods」から開き直すと日本語になります。";
            // The message is drawn without MenuLib; it is still shown 341 frames after the change
            // and gone 30 frames later.
            Assert.Contains(GUI.Calls, c => c.Text == message);

            game.Play("frames 340");
            Assert.Contains(GUI.Calls, c => c.Text == message);

            game.Play("frames 30");
            Assert.DoesNotContain(GUI.Calls, c => c.Text == message);
        }
    }
}
