/*
 * Adds or removes an Explorer context-menu entry under the current user's registry classes.
 * Register writes a submenu key with one command per preset. Each command launches this executable
 * with --preset, the quoted name and the clicked file, which is the argument form App parses. It
 * then writes the top-level menu entry, limited to image and PDF extensions, pointing at that
 * submenu. Unregister deletes both keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace SimpleImageConverter
{
    public static class ContextMenuService
    {
        private const string MENU_TITLE = "シンプル画像コンバーター";
        private const string MAIN_KEY_PATH = @"Software\Classes\*\shell\SimpleImageConverter";
        private const string SUBMENU_PROGID = "SimpleImageConverter.SubMenu";
        private const string SUBMENU_KEY_PATH = @"Software\Classes\SimpleImageConverter.SubMenu";

        /// <summary>
        /// This is a filter on the file extension property: the menu appears only for files
        /// matching one of these extensions.
        /// </summary>
        private const string APPLIES_TO_FILTER = 
            "System.FileExtension:=.jpg OR System.FileExtension:=.jpeg OR " +
            "System.FileExtension:=.png OR System.FileExtension:=.webp OR " +
            "System.FileExtension:=.avif OR System.FileExtension:=.gif OR " +
            "System.FileExtension:=.bmp OR System.FileExtension:=.pdf OR " +
            "System.FileExtension:=.tiff OR System.FileExtension:=.tif";

        public static void Register(Dictionary<string, AppSettings> presets)
        {
            // The path of the running process is tried first. If it is missing or names a .dll,
            // the code looks for an .exe named after the assembly in the base directory, then for
            // a fixed file name there.
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? System.Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath) || exePath.EndsWith(".dll", System.StringComparison.OrdinalIgnoreCase))
            {
                var exeName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                exePath = System.IO.Path.Combine(System.AppContext.BaseDirectory, exeName + ".exe");
                if (!System.IO.File.Exists(exePath))
                {
                    exePath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "シンプル画像コンバーター.exe");
                }
            }
            
            if (!File.Exists(exePath)) 
                throw new FileNotFoundException($"実行ファイルが見つかりません: {exePath}");

            // 1. サブメニュー (HKCU\Software\Classes\SimpleImageConverter.SubMenu)
            using (var progKey = Registry.CurrentUser.CreateSubKey(SUBMENU_KEY_PATH))
            {
                if (progKey == null) throw new System.UnauthorizedAccessException("サブメニューキーの作成に失敗しました。");
                
                // Wipes the whole submenu tree, so presets removed since the last registration
                // disappear. The shell key below recreates the path.
                try { Registry.CurrentUser.DeleteSubKeyTree(SUBMENU_KEY_PATH, false); } catch { }

                using (var shellKey = Registry.CurrentUser.CreateSubKey($@"{SUBMENU_KEY_PATH}\shell"))
                {
                    int index = 1;
                    foreach (var presetName in presets.Keys)
                    {
                        // The two-digit padding (Preset_01 … Preset_99) keeps the key names in
                        // numeric order when compared as text.
                        var itemKey = $"Preset_{index++:D2}";
                        using (var presetKey = shellKey.CreateSubKey(itemKey))
                        {
                            if (presetKey == null) continue;
                            presetKey.SetValue("", $"⚡ {presetName} で変換");
                            presetKey.SetValue("MUIVerb", $"⚡ {presetName} で変換");
                            presetKey.SetValue("Icon", $"\"{exePath}\"");
                            
                            using (var commandKey = presetKey.CreateSubKey("command"))
                            {
                                if (commandKey != null)
                                {
                                    // Explorer replaces %1 with the clicked file path. The preset
                                    // name is escaped so any quotes or backslashes inside it
                                    // survive argument parsing.
                                    commandKey.SetValue("", $"\"{exePath}\" --preset \"{EscapeArgument(presetName)}\" \"%1\"");
                                }
                            }
                        }
                    }
                }
            }

            // 2. メインメニュー (HKCU\Software\Classes\*\shell\SimpleImageConverter)
            using (var key = Registry.CurrentUser.CreateSubKey(MAIN_KEY_PATH))
            {
                if (key == null) throw new System.UnauthorizedAccessException("メインメニューキーの作成に失敗しました。");
                
                key.SetValue("", MENU_TITLE);
                key.SetValue("MUIVerb", MENU_TITLE);
                key.SetValue("Icon", $"\"{exePath}\"");
                // Shows the entry only for files whose extension matches the filter above.
                key.SetValue("AppliesTo", APPLIES_TO_FILTER);

                // サブメニュー（プリセット一覧）の参照
                key.SetValue("ExtendedSubCommandsKey", SUBMENU_PROGID);

                // メインメニュー側には shell サブキーを作らない
                try { key.DeleteSubKeyTree("shell", false); } catch { }
                // Removing any shell subkey and SubCommands value means only the
                // ExtendedSubCommandsKey entries form the submenu.
                try { key.DeleteValue("SubCommands", false); } catch { }
            }
        }

        private static string EscapeArgument(string value)
        {
            // Follows the Windows command-line rules. Backslashes before a quote are doubled and
            // the quote is escaped, so a"b becomes a\"b.
            var escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
            // Trailing backslashes are doubled so they do not escape the closing quote that the
            // caller adds, for example dir\ becomes dir\\.
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }

        public static void Unregister()
        {
            // Each delete ignores errors and missing keys, so calling this when nothing is
            // registered has no effect.
            try { Registry.CurrentUser.DeleteSubKeyTree(MAIN_KEY_PATH, false); } catch (Exception) { }
            try { Registry.CurrentUser.DeleteSubKeyTree(SUBMENU_KEY_PATH, false); } catch (Exception) { }
        }
    }
}
