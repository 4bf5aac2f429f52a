/*
 * Runs the application in one of two modes. If the arguments contain --preset, no window opens.
 * The named preset is read from the presets file and each given file is converted, then the app
 * shuts down. Otherwise the main window is shown. In silent mode the preset is applied to a fresh
 * MainViewModel, which then carries every option to ImageConverterService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace SimpleImageConverter
{
    public partial class App : System.Windows.Application
    {
        private const string PRESETS_FILE = "presets.json";

        /// <summary>
        /// This is async void because it overrides a startup event handler. Shutdown is called only
        /// after the silent conversion has been awaited, so the process stays alive until every
        /// file is written.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // サイレント変換モード
            if (e.Args.Length > 0 && e.Args.Contains("--preset"))
            {
                await HandleSilentConversionAsync(e.Args);
                Shutdown();
                return;
            }

            // 通常のGUI起動
            var mainWindow = new MainWindow();
            mainWindow.Show();
        }

        private async System.Threading.Tasks.Task HandleSilentConversionAsync(string[] args)
        {
            try
            {
                string? presetName = null;
                var filePaths = new List<string>();

                // Each --preset takes the next argument as the preset name. Any other argument
                // counts as a file only if it does not start with -- and exists on disk. Example:
                // --preset Web a.jpg gone.png gives the name Web and the file list [a.jpg].
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--preset" && i + 1 < args.Length)
                    {
                        presetName = args[++i];
                    }
                    else if (!args[i].StartsWith("--") && File.Exists(args[i]))
                    {
                        filePaths.Add(args[i]);
                    }
                }

                if (string.IsNullOrEmpty(presetName) || filePaths.Count == 0) return;

                var presetsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PRESETS_FILE);
                if (!File.Exists(presetsPath)) return;

                string json = await File.ReadAllTextAsync(presetsPath);
                var presets = JsonSerializer.Deserialize<Dictionary<string, AppSettings>>(json, 
                    new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } });

                // Lookup uses the dictionary's default comparer, so the name must match the stored
                // key in case as well.
                if (presets == null || !presets.ContainsKey(presetName)) return;

                var settings = presets[presetName];
                var vm = new MainViewModel();
                settings.ApplyToViewModel(vm);

                var converter = new ImageConverterService();
                
                foreach (var filePath in filePaths)
                {
                    // 出力先決定
                    string outDir = vm.CustomOutputDirectory;
                    // A subfolder setting takes priority over everything else. If it is off, the
                    // source file's folder is used when same-folder output is on or the custom
                    // directory is empty. Otherwise the custom directory is used.
                    if ((vm.OutputToSameFolder || string.IsNullOrEmpty(outDir)) && !vm.OutputToSubfolder)
                    {
                        outDir = Path.GetDirectoryName(filePath)!;
                    }
                    else if (vm.OutputToSubfolder)
                    {
                        outDir = Path.Combine(Path.GetDirectoryName(filePath)!, "画像圧縮済み");
                    }

                    Directory.CreateDirectory(outDir);
                    
                    string baseName = Path.GetFileNameWithoutExtension(filePath);
                    string ext = vm.SelectedFormat.ToString().ToLower();
                    // A null suffix concatenates as empty, so photo.png with no suffix and WebP
                    // output gives photo.webp.
                    string outPath = Path.Combine(outDir, baseName + vm.FilenameSuffix + "." + ext);

                    // Existing files are never overwritten. If photo.webp exists, the name becomes
                    // photo(1).webp, then photo(2).webp, and so on.
                    int count = 1;
                    while (File.Exists(outPath))
                    {
                        outPath = Path.Combine(outDir, $"{baseName}{vm.FilenameSuffix}({count++}).{ext}");
                    }

                    // Files are converted one after another and cannot be cancelled.
                    await converter.ConvertImageToFileAsync(filePath, outPath, vm, System.Threading.CancellationToken.None);
                }

                // 完了通知音
                System.Media.SystemSounds.Asterisk.Play();
            }
            catch (Exception)
            {
            }
        }
    }
}
