/*
 * Holds the state and commands behind the main converter window. This covers the source file list,
 * the output format with its per-format options, and the resize, watermark, metadata,
 * output-location and PDF page settings, along with named presets. Property setters keep dependent
 * flags and command availability in step, so changing the format, resize mode or selection
 * immediately updates which option panels and inputs apply. A conversion sends each listed file
 * through ImageConverterService in parallel, passing the view model itself, and reports per-file
 * status and overall progress back on the UI thread. Settings and presets are saved as JSON with
 * enums written as names, and are read back during construction before the option panels are first
 * computed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ImageMagick;
using Ookii.Dialogs.Wpf;

namespace SimpleImageConverter
{
    public class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Relative file names, so they are resolved against the process's current directory, not
        /// necessarily the executable's folder.
        /// </summary>
        private const string SETTINGS_FILE = "settings.json";
        private const string PRESETS_FILE = "presets.json";

        /// <summary>
        /// Win32 colour picker; returns true only when the user confirms with OK, false on cancel
        /// or error, and on success writes the chosen colour back into rgbResult.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("comdlg32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool ChooseColor([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] ref CHOOSECOLOR cc);

        /// <summary>
        /// Sequential layout mirrors the native CHOOSECOLOR structure field for field; the CharSet
        /// here must agree with the one on the DllImport so lpTemplateName marshals in the same
        /// encoding as the entry point chosen.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private struct CHOOSECOLOR
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public int rgbResult;
            public IntPtr lpCustColors;
            public int Flags;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public string lpTemplateName;
        }

        /// <summary>
        /// The native dialog reads and writes exactly sixteen COLORREF values through lpCustColors;
        /// being static, custom colours picked by the user survive across openings of the dialog
        /// for the life of the process.
        /// </summary>
        private static readonly int[] CustomColors = new int[16];

        /// <summary>
        /// One instance serves both the parallel conversion workers and preview generation.
        /// </summary>
        private readonly ImageConverterService _converterService = new ImageConverterService();
        /// <summary>
        /// Non-null only while a conversion run is in progress; CancelConversion uses it and the
        /// run disposes and clears it when finished.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;
        private ObservableCollection<ImageFile> _imageFiles = new ObservableCollection<ImageFile>();
        public ObservableCollection<ImageFile> ImageFiles { get => _imageFiles; set => SetProperty(ref _imageFiles, value); }
        /// <summary>
        /// Computed on read; change notification for it comes from the CollectionChanged handler
        /// attached in the constructor.
        /// </summary>
        public bool HasNoFiles => ImageFiles.Count == 0;
        private ImageFile? _selectedFile;
        public ImageFile? SelectedFile
        {
            get => _selectedFile;
            set
            {
                // SetProperty returns false when the same file is selected again, so the command
                // refresh and PDF check run only on an actual change.
                if (SetProperty(ref _selectedFile, value))
                {
                    ShowPreviewCommand.NotifyCanExecuteChanged();
                    
                    // Lower-casing lets "scan.PDF" match as well as "scan.pdf"; clearing the
                    // selection yields an empty extension and hides the PDF options.
                    var ext = value != null ? System.IO.Path.GetExtension(value.FilePath).ToLower() : "";
                    IsPdfOptionsVisible = ext == ".pdf";
                }
            }
        }

        private OutputFormat _selectedFormat;
        public OutputFormat SelectedFormat
        {
            get => _selectedFormat;
            set
            {
                if (SetProperty(ref _selectedFormat, value))
                {
                    // ICO output forces resizing off, which through ResizeEnabled also disables
                    // the width and height inputs; selecting another format afterwards does not
                    // turn it back on.
                    if (value == OutputFormat.ICO)
                    {
                        ResizeEnabled = false;
                    }
                    UpdateVisibleOptions();
                }
            }
        }

        private int _avifWebpQuality = 80;
        public int AvifWebpQuality { get => _avifWebpQuality; set => SetProperty(ref _avifWebpQuality, value); }

        private int _avifSpeed = 4;
        public int AvifSpeed { get => _avifSpeed; set => SetProperty(ref _avifSpeed, value); }

        private bool _avifWebpLossless = false;
        public bool AvifWebpLossless { get => _avifWebpLossless; set => SetProperty(ref _avifWebpLossless, value); }

        private int _webpMethod = 4;
        public int WebpMethod { get => _webpMethod; set => SetProperty(ref _webpMethod, value); }

        private int _jpegQuality = 85;
        public int JpegQuality { get => _jpegQuality; set => SetProperty(ref _jpegQuality, value); }

        private int _pngCompressLevel = 6;
        public int PngCompressLevel { get => _pngCompressLevel; set => SetProperty(ref _pngCompressLevel, value); }

        /// <summary>
        /// Maps each icon edge length in pixels to whether that size is included; by default 16,
        /// 32, 48 and 256 are on. Flipping a value inside the dictionary raises no change
        /// notification, only replacing the whole dictionary does.
        /// </summary>
        private Dictionary<int, bool> _icoSizes = new Dictionary<int, bool>
        {
            {16, true}, {24, false}, {32, true}, {48, true}, {64, false}, {128, false}, {256, true}
        };
        public Dictionary<int, bool> IcoSizes { get => _icoSizes; set => SetProperty(ref _icoSizes, value); }

        private bool _targetFileSizeEnabled;
        public bool TargetFileSizeEnabled { get => _targetFileSizeEnabled; set => SetProperty(ref _targetFileSizeEnabled, value); }

        private int _targetFileSizeKB = 500;
        public int TargetFileSizeKB { get => _targetFileSizeKB; set => SetProperty(ref _targetFileSizeKB, value); }

        private bool _isAvifOptionsVisible;
        public bool IsAvifOptionsVisible { get => _isAvifOptionsVisible; set => SetProperty(ref _isAvifOptionsVisible, value); }

        private bool _isWebpOptionsVisible;
        public bool IsWebpOptionsVisible { get => _isWebpOptionsVisible; set => SetProperty(ref _isWebpOptionsVisible, value); }

        private bool _isJpegOptionsVisible;
        public bool IsJpegOptionsVisible { get => _isJpegOptionsVisible; set => SetProperty(ref _isJpegOptionsVisible, value); }

        private bool _isPngOptionsVisible;
        public bool IsPngOptionsVisible { get => _isPngOptionsVisible; set => SetProperty(ref _isPngOptionsVisible, value); }

        private bool _isGifOptionsVisible;
        public bool IsGifOptionsVisible { get => _isGifOptionsVisible; set => SetProperty(ref _isGifOptionsVisible, value); }

        private bool _isIcoOptionsVisible;
        public bool IsIcoOptionsVisible { get => _isIcoOptionsVisible; set => SetProperty(ref _isIcoOptionsVisible, value); }

        private bool _resizeEnabled;
        public bool ResizeEnabled
        {
            get => _resizeEnabled;
            set
            {
                // IsWidthEnabled and IsHeightEnabled are computed from this flag, so they are
                // re-announced whenever it changes.
                if (SetProperty(ref _resizeEnabled, value))
                {
                    OnPropertyChanged(nameof(IsWidthEnabled));
                    OnPropertyChanged(nameof(IsHeightEnabled));
                }
            }
        }

        private ResizeType _selectedResizeType;
        public ResizeType SelectedResizeType
        {
            get => _selectedResizeType;
            set
            {
                // Each of the five computed properties depends on the resize type, so all are
                // re-announced together.
                if (SetProperty(ref _selectedResizeType, value))
                {
                    OnPropertyChanged(nameof(IsPixelModeSelected));
                    OnPropertyChanged(nameof(IsPercentModeSelected));
                    OnPropertyChanged(nameof(IsAspectRatioModeSelected));
                    OnPropertyChanged(nameof(IsWidthEnabled));
                    OnPropertyChanged(nameof(IsHeightEnabled));
                }
            }
        }

        private PixelSizeMode _selectedPixelMode;
        public PixelSizeMode SelectedPixelMode
        {
            get => _selectedPixelMode;
            set
            {
                if (SetProperty(ref _selectedPixelMode, value))
                {
                    OnPropertyChanged(nameof(IsWidthEnabled));
                    OnPropertyChanged(nameof(IsHeightEnabled));
                }
            }
        }

        /// <summary>
        /// Held as text, so an empty box is a valid state; the default for both dimensions is an
        /// empty string.
        /// </summary>
        private string _resizeWidth = "";
        public string ResizeWidth { get => _resizeWidth; set => SetProperty(ref _resizeWidth, value); }

        private string _resizeHeight = "";
        public string ResizeHeight { get => _resizeHeight; set => SetProperty(ref _resizeHeight, value); }

        private int _resizePercent = 50;
        public int ResizePercent { get => _resizePercent; set => SetProperty(ref _resizePercent, value); }

        public ObservableCollection<string> AspectRatioList { get; } = new ObservableCollection<string>
        {
            "16:9", "4:3", "1:1", "3:2", "9:16"
        };

        /// <summary>
        /// The default equals the first entry of AspectRatioList.
        /// </summary>
        private string _selectedAspectRatio = "16:9";
        public string SelectedAspectRatio { get => _selectedAspectRatio; set => SetProperty(ref _selectedAspectRatio, value); }

        public bool IsPixelModeSelected => SelectedResizeType == ResizeType.Pixel;
        public bool IsPercentModeSelected => SelectedResizeType == ResizeType.Percent;
        public bool IsAspectRatioModeSelected => SelectedResizeType == ResizeType.AspectRatio;

        /// <summary>
        /// Width is editable only with resizing on, pixel mode chosen and a sub-mode that uses
        /// width: for example FitWidth enables width but not height, Custom enables both, and
        /// FitHeight enables only height.
        /// </summary>
        public bool IsWidthEnabled => ResizeEnabled && IsPixelModeSelected && (SelectedPixelMode == PixelSizeMode.FitWidth || SelectedPixelMode == PixelSizeMode.Custom);
        public bool IsHeightEnabled => ResizeEnabled && IsPixelModeSelected && (SelectedPixelMode == PixelSizeMode.FitHeight || SelectedPixelMode == PixelSizeMode.Custom);

        private bool _isConverting;
        public bool IsConverting
        {
            get => _isConverting;
            set
            {
                // The same flag gates starting, cancelling, clearing and previewing, so all four
                // commands re-evaluate CanExecute when it flips; preview generation also sets it.
                if (SetProperty(ref _isConverting, value))
                {
                    StartConversionCommand.NotifyCanExecuteChanged();
                    CancelConversionCommand.NotifyCanExecuteChanged();
                    ClearListCommand.NotifyCanExecuteChanged();
                    ShowPreviewCommand.NotifyCanExecuteChanged();
                }
            }
        }

        private string _statusText = "準備完了";
        public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

        private int _progressValue;
        public int ProgressValue { get => _progressValue; set => SetProperty(ref _progressValue, value); }

        /// <summary>
        /// Stays 100 until a run sets it to the number of files being converted.
        /// </summary>
        private int _progressMaximum = 100;
        public int ProgressMaximum { get => _progressMaximum; set => SetProperty(ref _progressMaximum, value); }

        private bool _debugMode;
        public bool DebugMode { get => _debugMode; set => SetProperty(ref _debugMode, value); }

        // ウォーターマーク
        private bool _wmEnabled;
        public bool WmEnabled { get => _wmEnabled; set => SetProperty(ref _wmEnabled, value); }

        private bool _wmIsTextType = true;
        public bool WmIsTextType { get => _wmIsTextType; set => SetProperty(ref _wmIsTextType, value); }

        private string _wmText = "© Your Name";
        public string WmText { get => _wmText; set => SetProperty(ref _wmText, value); }

        private string _wmFontFamilyName = "";
        public string WmFontFamilyName { get => _wmFontFamilyName; set => SetProperty(ref _wmFontFamilyName, value); }

        private int _wmFontSize = 36;
        public int WmFontSize { get => _wmFontSize; set => SetProperty(ref _wmFontSize, value); }

        /// <summary>
        /// Six hex digits in RRGGBB order without a leading '#', the form PickWmColor writes, for
        /// example "FF8000".
        /// </summary>
        private string _wmColor = "FFFFFF";
        public string WmColor { get => _wmColor; set => SetProperty(ref _wmColor, value); }

        // システムフォント一覧プロパティ
        public ObservableCollection<string> SystemFontNames { get; }

        private string _wmImagePath = "";
        public string WmImagePath { get => _wmImagePath; set => SetProperty(ref _wmImagePath, value); }

        private int _wmOpacity = 50;
        public int WmOpacity { get => _wmOpacity; set => SetProperty(ref _wmOpacity, value); }

        private Gravity _wmPosition = Gravity.Southeast;
        public Gravity WmPosition { get => _wmPosition; set => SetProperty(ref _wmPosition, value); }

        private int _wmPadding = 20;
        public int WmPadding { get => _wmPadding; set => SetProperty(ref _wmPadding, value); }

        // 共通
        private bool _preserveExif = true;
        public bool PreserveExif { get => _preserveExif; set => SetProperty(ref _preserveExif, value); }

        private bool _removeGps;
        public bool RemoveGps { get => _removeGps; set => SetProperty(ref _removeGps, value); }

        private bool _removeAllExif;
        public bool RemoveAllExif { get => _removeAllExif; set => SetProperty(ref _removeAllExif, value); }

        private bool _outputToSameFolder = true;
        public bool OutputToSameFolder { get => _outputToSameFolder; set => SetProperty(ref _outputToSameFolder, value); }

        private bool _outputToSubfolder;
        public bool OutputToSubfolder { get => _outputToSubfolder; set => SetProperty(ref _outputToSubfolder, value); }

        private bool _outputToCustomFolder;
        public bool OutputToCustomFolder { get => _outputToCustomFolder; set => SetProperty(ref _outputToCustomFolder, value); }

        private string _customOutputDirectory = "";
        public string CustomOutputDirectory { get => _customOutputDirectory; set => SetProperty(ref _customOutputDirectory, value); }

        private string _filenameSuffix = "_converted";
        public string FilenameSuffix { get => _filenameSuffix; set => SetProperty(ref _filenameSuffix, value); }

        private bool _canOpenLastFolder;
        public bool CanOpenLastFolder { get => _canOpenLastFolder; set => SetProperty(ref _canOpenLastFolder, value); }
        /// <summary>
        /// Directory offered by OpenLastOutputDirectory; set only after a run completes without
        /// cancellation.
        /// </summary>
        private string _lastOutputDirectory = "";

        private bool _isPdfOptionsVisible;
        public bool IsPdfOptionsVisible { get => _isPdfOptionsVisible; set => SetProperty(ref _isPdfOptionsVisible, value); }

        private PdfPageMode _selectedPdfPageMode;
        public PdfPageMode SelectedPdfPageMode { get => _selectedPdfPageMode; set => SetProperty(ref _selectedPdfPageMode, value); }

        private int _pdfSinglePage = 1;
        public int PdfSinglePage { get => _pdfSinglePage; set => SetProperty(ref _pdfSinglePage, value); }

        private string _pdfPageRange = "1-3";
        public string PdfPageRange { get => _pdfPageRange; set => SetProperty(ref _pdfPageRange, value); }

        // プリセット
        private ObservableCollection<string> _presetNames = new ObservableCollection<string>();
        public ObservableCollection<string> PresetNames { get => _presetNames; set => SetProperty(ref _presetNames, value); }

        private string? _selectedPresetName;
        /// <summary>
        /// Selecting a known preset name immediately copies that preset's values onto this view
        /// model; an empty or unknown name changes only the selection. Either way the delete
        /// command re-checks CanDeletePreset.
        /// </summary>
        public string? SelectedPresetName { get => _selectedPresetName; set { if (SetProperty(ref _selectedPresetName, value)) { if (!string.IsNullOrEmpty(value) && _presets.ContainsKey(value)) { _presets[value].ApplyToViewModel(this); } DeletePresetCommand.NotifyCanExecuteChanged(); } } }
        /// <summary>
        /// Preset snapshots keyed by name; this dictionary is what presets.json holds and what the
        /// context-menu registration receives.
        /// </summary>
        private Dictionary<string, AppSettings> _presets = new Dictionary<string, AppSettings>();

        // コマンド
        public IAsyncRelayCommand StartConversionCommand { get; }
        public IRelayCommand CancelConversionCommand { get; }
        public IRelayCommand PickWmColorCommand { get; }
        public IRelayCommand<string?> SetQuickColorCommand { get; }
        public IRelayCommand ClearListCommand { get; }
        public IAsyncRelayCommand ShowPreviewCommand { get; }
        public IRelayCommand BrowseOutputDirectoryCommand { get; }
        public IRelayCommand BrowseWmImageCommand { get; }
        public IRelayCommand SavePresetCommand { get; }
        public IRelayCommand DeletePresetCommand { get; }
        public IRelayCommand SaveCurrentSettingsCommand { get; }
        public IRelayCommand OpenLastOutputDirectoryCommand { get; }
        /// <summary>
        /// All of these are assigned in the constructor.
        /// </summary>
        public IRelayCommand RegisterContextMenuCommand { get; } = null!;
        public IRelayCommand UnregisterContextMenuCommand { get; } = null!;
        public IRelayCommand<ImageFile?> RemoveSingleFileCommand { get; } = null!;
        public IRelayCommand<ImageFile?> OpenFileLocationCommand { get; } = null!;
        public IRelayCommand<ImageFile?> OpenWithDefaultAppCommand { get; } = null!;

        public MainViewModel()
        {
            // Commands are created before any property is set below, because the setters of
            // SelectedFile, IsConverting and SelectedPresetName call NotifyCanExecuteChanged on
            // them.
            StartConversionCommand = new AsyncRelayCommand(StartConversionAsync, CanStartConversion);
            CancelConversionCommand = new RelayCommand(CancelConversion, () => IsConverting);
            ClearListCommand = new RelayCommand(ClearList, CanClearList);
            ShowPreviewCommand = new AsyncRelayCommand(ShowPreviewAsync, CanShowPreview);
            BrowseOutputDirectoryCommand = new RelayCommand(BrowseOutputDirectory);
            BrowseWmImageCommand = new RelayCommand(BrowseWmImage);
            SavePresetCommand = new RelayCommand(SavePreset);
            DeletePresetCommand = new RelayCommand(DeletePreset, CanDeletePreset);
            SaveCurrentSettingsCommand = new RelayCommand(SaveCurrentSettings);
            OpenLastOutputDirectoryCommand = new RelayCommand(OpenLastOutputDirectory);

            // 色選択コマンドの初期化
            PickWmColorCommand = new RelayCommand(PickWmColor);
            // Quick colour buttons pass a hex string as the parameter; null or empty leaves the
            // current colour.
            SetQuickColorCommand = new RelayCommand<string?>(hex =>
            {
                if (!string.IsNullOrEmpty(hex)) WmColor = hex;
            });

            // Windows右クリックメニュー登録コマンドを初期化
            RegisterContextMenuCommand = new RelayCommand(RegisterContextMenu);
            UnregisterContextMenuCommand = new RelayCommand(UnregisterContextMenu);

            // リストから個別に削除・場所を開く・アプリで開く
            RemoveSingleFileCommand = new RelayCommand<ImageFile?>(f => { if (f != null) ImageFiles.Remove(f); });
            // Explorer's /select switch opens the containing folder with the file highlighted; the
            // path is quoted so spaces survive.
            OpenFileLocationCommand = new RelayCommand<ImageFile?>(f =>
            {
                if (f != null && System.IO.File.Exists(f.FilePath))
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{f.FilePath}\"");
            });
            // UseShellExecute hands the path to the shell, which opens it in the app associated
            // with its extension.
            OpenWithDefaultAppCommand = new RelayCommand<ImageFile?>(f =>
            {
                if (f != null && System.IO.File.Exists(f.FilePath))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(f.FilePath) { UseShellExecute = true });
            });

            // システムフォント一覧を取得
            var japaneseCulture = System.Windows.Markup.XmlLanguage.GetLanguage("ja-JP");
            // Prefers each family's Japanese name when one exists, otherwise its source name,
            // skipping families whose source starts with "Global"; sorting and Distinct leave one
            // entry per displayed name even where two families share a Japanese name.
            SystemFontNames = new ObservableCollection<string>(
                Fonts.SystemFontFamilies
                    .Where(f => !f.Source.StartsWith("Global")) // システム共通の特殊フォントを除外
                    .Select(f => f.FamilyNames.ContainsKey(japaneseCulture)
                        ? f.FamilyNames[japaneseCulture]
                        : f.Source)
                    .OrderBy(name => name)
                    .Distinct()
            );

            // Falls back from Yu Gothic or メイリオ, to Arial, to whatever font sorts first.
            var defaultFont = SystemFontNames.FirstOrDefault(name => name.Contains("Yu Gothic") || name.Contains("メイリオ"))
                              ?? SystemFontNames.FirstOrDefault(name => name.Contains("Arial"))
                              ?? SystemFontNames.FirstOrDefault();

            WmFontFamilyName = defaultFont!;

            // Loading must follow the font default above so a saved font name overrides it.
            // UpdateVisibleOptions is called explicitly because if the loaded format equals the
            // current value the SelectedFormat setter does not fire, and the panel flags would all
            // stay false.
            LoadSettings();
            LoadPresets();
            LoadPresetNames();
            UpdateVisibleOptions();

            // リスト変更時に再チェック
            ImageFiles.CollectionChanged += (s, e) =>
            {
                // Attached to the collection held at construction, so adding, removing or clearing
                // items refreshes the empty-list flag and the start and clear commands.
                OnPropertyChanged(nameof(HasNoFiles));
                StartConversionCommand.NotifyCanExecuteChanged();
                ClearListCommand.NotifyCanExecuteChanged();
            };
        }

        /// <summary>
        /// Converts every listed file concurrently into the chosen output folder, tallying
        /// successes and failures and reporting progress, then records the last output folder.
        /// Cancellation stops the run and skips that bookkeeping.
        /// </summary>
        private async Task StartConversionAsync()
        {
            IsConverting = true;
            // The maximum is fixed at the count when the run starts, matching the snapshot the
            // workers enumerate.
            ProgressMaximum = ImageFiles.Count;
            ProgressValue = 0;
            _cts = new System.Threading.CancellationTokenSource();
            var token = _cts.Token;

            int successCount = 0;
            int failCount = 0;
            int processedCount = 0;

            // Written by every worker, so after the run it holds the output directory of one of
            // the processed files.
            string primaryOutputDir = "";
            // Output paths already chosen by this run, so two sources with the same base name
            // never get the same output path.
            var reservedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // With 8 logical processors this allows 7 concurrent files; with 1 processor, Max
                // keeps it at 1 rather than 0.
                var options = new ParallelOptions
                {
                    // UIフリーズ防止のためCPU使用率を抑える（最大並列度をCPUコア数-1、最低1に制限）
                    MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
                    CancellationToken = token
                };

                // A copy is enumerated, so removing or dropping files during the run changes no
                // list that the workers are reading.
                await Parallel.ForEachAsync(ImageFiles.ToList(), options, async (file, ct) =>
                {
                    file.Status = "変換中...";
                    try
                    {
                        // Same folder takes precedence, then the subfolder; the custom directory
                        // is used only when both are false. An empty custom path makes
                        // CreateDirectory throw, and that file is counted as a failure.
                        string outputDir = CustomOutputDirectory;
                        if (OutputToSameFolder)
                        {
                            outputDir = System.IO.Path.GetDirectoryName(file.FilePath)!;
                        }
                        else if (OutputToSubfolder)
                        {
                            outputDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file.FilePath)!, "画像圧縮済み");
                        }

                        // Does nothing if the directory already exists.
                        System.IO.Directory.CreateDirectory(outputDir);
                        primaryOutputDir = outputDir;

                        string fileName = System.IO.Path.GetFileNameWithoutExtension(file.FilePath);
                        // The enum name, lower-cased, becomes the extension: OutputFormat.WebP
                        // gives "webp", so "C:\pics\photo.png" with suffix "_converted" becomes
                        // "C:\pics\photo_converted.webp".
                        string extension = SelectedFormat.ToString().ToLower();
                        string outputFilePath = System.IO.Path.Combine(outputDir, $"{fileName}{FilenameSuffix}.{extension}");

                        // The name is never overwritten. With "photo_converted.jpeg" already
                        // present or taken by another file of this run, the output becomes
                        // "photo_converted(1).jpeg", then "(2)" and so on.
                        int count = 1;
                        // The existence check and the reservation must happen as one step;
                        // otherwise two workers could both see a name as free and write to the
                        // same file.
                        lock (reservedPaths)
                        {
                            while (System.IO.File.Exists(outputFilePath) || !reservedPaths.Add(outputFilePath))
                            {
                                outputFilePath = System.IO.Path.Combine(outputDir, $"{fileName}{FilenameSuffix}({count++}).{extension}");
                            }
                        }

                        // The service receives the view model itself together with the worker's
                        // token, so cancelling reaches the conversion in progress.
                        await _converterService.ConvertImageToFileAsync(file.FilePath, outputFilePath, this, ct);
                        file.Status = "成功";
                        Interlocked.Increment(ref successCount);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled file is neither a success nor a failure in the tallies.
                        file.Status = "中断";
                    }
                    catch (Exception ex)
                    {
                        file.Status = "失敗";
                        Interlocked.Increment(ref failCount);

                        if (DebugMode)
                        {
                            // ShowErrorWindow opens a modal window, which must be created on the
                            // UI thread; Invoke blocks this worker until the user closes it.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ShowErrorWindow("変換エラー", ex.ToString());
                            });
                        }
                    }
                    finally
                    {
                        // The incremented value is captured so the UI shows the count as of this
                        // file, not whatever processedCount holds when the dispatcher gets to it.
                        int current = Interlocked.Increment(ref processedCount);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            ProgressValue = current;
                            StatusText = $"変換中 ({current}/{ProgressMaximum})...";
                        });
                    }
                });

                // Reached only when the loop finishes without cancellation; after the await,
                // execution is back on the caller's context, so these properties are set on the UI
                // thread.
                _lastOutputDirectory = primaryOutputDir;
                CanOpenLastFolder = !string.IsNullOrEmpty(_lastOutputDirectory) && System.IO.Directory.Exists(_lastOutputDirectory);

                StatusText = $"変換完了: 成功 {successCount}件, 失敗 {failCount}件";
            }
            catch (OperationCanceledException)
            {
                // Parallel.ForEachAsync throws here once the token is cancelled, so the completion
                // message and last-folder update are skipped.
                StatusText = $"変換を中断しました (成功: {successCount}件)";
            }
            finally
            {
                // Runs on success, cancellation and any other exception, re-enabling the commands
                // and dropping the token source so a later Cancel finds nothing to act on.
                IsConverting = false;
                _cts?.Dispose();
                _cts = null;
            }
        }

        private void CancelConversion()
        {
            // Guards against a press after the run ended or a second press while already
            // cancelling; workers notice the request through their token.
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                _cts.Cancel();
                StatusText = "中断中...";
            }
        }

        private void OpenLastOutputDirectory()
        {
            if (!string.IsNullOrEmpty(_lastOutputDirectory) && System.IO.Directory.Exists(_lastOutputDirectory))
            {
                System.Diagnostics.Process.Start("explorer.exe", _lastOutputDirectory);
            }
        }

        private void RegisterContextMenu()
        {
            // Registration needs at least one preset; the whole preset dictionary is handed to
            // ContextMenuService.
            if (_presets.Count == 0)
            {
                System.Windows.MessageBox.Show("登録するプリセットがありません。\nまずは画面左上の「保存」ボタンからプリセットを作成してください。",
                                               "案内", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                ContextMenuService.Register(_presets);
                System.Windows.MessageBox.Show($"Windowsの右クリックメニューに {_presets.Count} 件のプリセットを登録しました！\n画像を右クリックしてご利用いただけます。",
                                               "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"右クリックメニューの登録に失敗しました:\n{ex.Message}",
                                               "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UnregisterContextMenu()
        {
            try
            {
                ContextMenuService.Unregister();
                System.Windows.MessageBox.Show("Windowsの右クリックメニューから削除しました。",
                                               "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"削除に失敗しました:\n{ex.Message}",
                                               "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool CanStartConversion() => ImageFiles.Any() && !IsConverting;

        private void ClearList() => ImageFiles.Clear();
        private bool CanClearList() => ImageFiles.Any() && !IsConverting;

        /// <summary>
        /// Builds a preview of the selected file with the current options and shows it in a
        /// non-modal window owned by the main window. IsConverting is reused to block conversion
        /// and other list actions while the preview is generated; it is released as soon as the
        /// window opens, not when it closes.
        /// </summary>
        private async Task ShowPreviewAsync()
        {
            if (SelectedFile == null) return;
            IsConverting = true;
            StatusText = "プレビューを生成中...";

            try
            {
                // The file's recorded size is passed along with its path.
                var preview = await _converterService.GeneratePreviewAsync(SelectedFile.FilePath, SelectedFile.ByteSize, this);
                var previewWindow = new PreviewWindow(preview, SelectedFile.FileName)
                {
                    Owner = Application.Current.MainWindow
                };
                previewWindow.Show();
            }
            catch (Exception ex)
            {
                if (DebugMode)
                    ShowErrorWindow("プレビュー生成エラー", ex.ToString());
                else
                    MessageBox.Show(ex.Message, "プレビュー生成エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsConverting = false;
                StatusText = "準備完了";
            }
        }
        private bool CanShowPreview() => SelectedFile != null && !IsConverting;

        private void BrowseOutputDirectory()
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "出力フォルダを選択",
                UseDescriptionForTitle = true
            };
            // Choosing a folder also selects custom output, so the picked path is used.
            if (dialog.ShowDialog(Application.Current.MainWindow) == true)
            {
                CustomOutputDirectory = dialog.SelectedPath;
                // フォルダを選択したら自動で「指定フォルダに出力」に切り替える
                OutputToCustomFolder = true;
            }
        }

        private void BrowseWmImage()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "画像ファイル|*.png;*.jpg;*.jpeg;*.bmp|すべてのファイル|*.*"
            };
            if (dialog.ShowDialog(Application.Current.MainWindow) == true)
            {
                WmImagePath = dialog.FileName;
            }
        }

        private void SavePreset()
        {
            // InputBox returns an empty string when the user cancels, which the whitespace check
            // below rejects.
            var name = Microsoft.VisualBasic.Interaction.InputBox("この設定に名前を付けてください:", "プリセット保存", "新しいプリセット");
            if (string.IsNullOrWhiteSpace(name)) return;

            // An existing preset with the same name is replaced without asking.
            _presets[name] = AppSettings.FromViewModel(this);
            bool saved = SavePresets();
            // The list is rebuilt before selecting, so the new name exists in PresetNames;
            // selecting it re-applies the snapshot just taken and enables delete. The success
            // message appears only if writing the file succeeded.
            LoadPresetNames();
            SelectedPresetName = name;
            if (saved) System.Windows.MessageBox.Show("プリセット '" + name + "' を保存しました。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void DeletePreset()
        {
            var result = System.Windows.MessageBox.Show("プリセット '" + SelectedPresetName + "' を本当に削除しますか？", "確認", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // CanDeletePreset guarantees a non-empty name that exists in the dictionary before
                // this command can run.
                _presets.Remove(SelectedPresetName!);
                SavePresets();
                LoadPresetNames();
            }
        }

        /// <summary>
        /// Opens the native colour dialog seeded with the current watermark colour and, on OK,
        /// stores the result as RRGGBB hex. Custom colours persist across calls through the pinned
        /// static array.
        /// </summary>
        private void PickWmColor()
        {
            var cc = new CHOOSECOLOR();
            cc.lStructSize = System.Runtime.InteropServices.Marshal.SizeOf(cc);
            cc.hwndOwner = new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle;
            cc.Flags = 0x00000003; // CC_RGBINIT | CC_FULLOPEN

            // 現在入力されている色を初期値にセット
            try
            {
                // A leading '#' and surrounding spaces are tolerated; anything shorter than six
                // characters, or invalid hex, leaves the seed at 0, which is black.
                string col = (WmColor ?? "FFFFFF").Trim().TrimStart('#');
                if (col.Length >= 6)
                {
                    int r = Convert.ToInt32(col.Substring(0, 2), 16);
                    int g = Convert.ToInt32(col.Substring(2, 2), 16);
                    int b = Convert.ToInt32(col.Substring(4, 2), 16);
                    // COLORREF keeps red in the lowest byte: "FF8000" gives r=255, g=128, b=0, so
                    // rgbResult = 255 | (128 << 8) = 0x80FF.
                    cc.rgbResult = r | (g << 8) | (b << 16);
                }
            }
            catch { }

            // 静的変数の参照を明示的に渡す
            var pinnedArray = System.Runtime.InteropServices.GCHandle.Alloc(CustomColors, System.Runtime.InteropServices.GCHandleType.Pinned);
            cc.lpCustColors = pinnedArray.AddrOfPinnedObject();

            try
            {
                if (ChooseColor(ref cc))
                {
                    int rgb = cc.rgbResult;
                    // Reverses the packing above: 0x80FF yields r=0xFF, g=0x80, b=0x00, written as
                    // "FF8000".
                    int r = rgb & 0xFF;
                    int g = (rgb >> 8) & 0xFF;
                    int b = (rgb >> 16) & 0xFF;
                    WmColor = $"{r:X2}{g:X2}{b:X2}";
                }
            }
            finally
            {
                // Frees the pin whether the user confirmed, cancelled or the call threw.
                pinnedArray.Free();
            }
        }
        /// <summary>
        /// Requires both a selection and a matching key, so a selected name no longer in the
        /// dictionary cannot be deleted again.
        /// </summary>
        private bool CanDeletePreset() => !string.IsNullOrEmpty(SelectedPresetName) && _presets.ContainsKey(SelectedPresetName!);

        /// <summary>
        /// Writes the current view model state to settings.json with indentation and enums as
        /// names, the same converter LoadSettings reads with; any error is swallowed.
        /// </summary>
        public void SaveCurrentSettings()
        {
            try
            {
                var settings = AppSettings.FromViewModel(this);
                var options = new JsonSerializerOptions { WriteIndented = true };
                options.Converters.Add(new JsonStringEnumConverter());
                string json = JsonSerializer.Serialize(settings, options);
                File.WriteAllText(SETTINGS_FILE, json);
            }
            catch (Exception)
            {
                // 保存失敗を無視
            }
        }

        /// <summary>
        /// Accepts dropped files and folders; folders are searched recursively. Only paths with a
        /// supported extension, compared case-insensitively, and not already in the list are added.
        /// </summary>
        public void AddFiles(string[] paths)
        {
            var supportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".jpg", ".jpeg", ".png", ".bmp", ".tiff", ".tif", ".gif", ".heif", ".heic", ".avif", ".webp", ".pdf"
            };

            var filePaths = new List<string>();

            // ドラッグ＆ドロップされたパス（フォルダとファイル）を処理
            foreach (var path in paths)
            {
                if (File.Exists(path))
                {
                    filePaths.Add(path);
                }
                else if (Directory.Exists(path))
                {
                    // フォルダであれば中身を再帰的に取得
                    try
                    {
                        // The query is lazy, so an access error surfaces while AddRange enumerates
                        // it, inside the try; it ends that folder's search without affecting other
                        // dropped paths.
                        var files = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories)
                                             .Where(f => supportedExtensions.Contains(Path.GetExtension(f)));
                        filePaths.AddRange(files);
                    }
                    catch (Exception) { /* アクセス権限エラー等を無視 */ }
                }
            }

            // Because ImageFiles grows as files are added, a file dropped both directly and inside
            // a dropped folder is added only once.
            foreach (var filePath in filePaths)
            {
                // 重複チェック
                if (ImageFiles.Any(f => f.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var ext = Path.GetExtension(filePath);
                // Directly dropped files are filtered here, since only folder contents were
                // filtered during collection.
                if (supportedExtensions.Contains(ext))
                {
                    // The size is read once here and kept with the entry.
                    var fileInfo = new FileInfo(filePath);
                    ImageFiles.Add(new ImageFile(filePath, fileInfo.Length));
                }
            }

            // 全コマンドの状態を更新
            StartConversionCommand.NotifyCanExecuteChanged();
            ClearListCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// When the format is one of these six, exactly one flag is true; for any other value all
        /// six are false.
        /// </summary>
        private void UpdateVisibleOptions()
        {
            IsAvifOptionsVisible = SelectedFormat == OutputFormat.AVIF;
            IsWebpOptionsVisible = SelectedFormat == OutputFormat.WebP;
            IsJpegOptionsVisible = SelectedFormat == OutputFormat.JPEG;
            IsPngOptionsVisible = SelectedFormat == OutputFormat.PNG;
            IsGifOptionsVisible = SelectedFormat == OutputFormat.GIF;
            IsIcoOptionsVisible = SelectedFormat == OutputFormat.ICO;
        }

        /// <summary>
        /// A missing file leaves the defaults in place; unreadable or invalid JSON is ignored, and
        /// a JSON null yields no settings to apply.
        /// </summary>
        private void LoadSettings()
        {
            if (!File.Exists(SETTINGS_FILE)) return;
            try
            {
                string json = File.ReadAllText(SETTINGS_FILE);
                var options = new JsonSerializerOptions();
                options.Converters.Add(new JsonStringEnumConverter());
                var settings = JsonSerializer.Deserialize<AppSettings>(json, options);
                settings?.ApplyToViewModel(this);
            }
            catch (Exception)
            {
                // 読み込み失敗を無視
            }
        }

        /// <summary>
        /// A missing file keeps the empty dictionary; a failed read or parse, or a JSON null,
        /// resets it to empty.
        /// </summary>
        private void LoadPresets()
        {
            if (!File.Exists(PRESETS_FILE)) return;
            try
            {
                string json = File.ReadAllText(PRESETS_FILE);
                var options = new JsonSerializerOptions();
                options.Converters.Add(new JsonStringEnumConverter());
                _presets = JsonSerializer.Deserialize<Dictionary<string, AppSettings>>(json, options) ?? new Dictionary<string, AppSettings>();
            }
            catch (Exception)
            {
                _presets = new Dictionary<string, AppSettings>();
            }
        }

        /// <summary>
        /// Writes every preset to presets.json, reporting failure in a message box and returning
        /// false so SavePreset can skip its success message.
        /// </summary>
        private bool SavePresets()
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                options.Converters.Add(new JsonStringEnumConverter());
                string json = JsonSerializer.Serialize(_presets, options);
                File.WriteAllText(PRESETS_FILE, json);
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"プリセットの保存に失敗しました:\n{ex.Message}",
                                               "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds PresetNames in sorted order from the dictionary keys, then re-selects the
        /// previous name only if it still exists; a null or removed name is simply not found.
        /// </summary>
        private void LoadPresetNames()
        {
            string? previousSelection = SelectedPresetName;
            PresetNames.Clear();
            foreach (var name in _presets.Keys.OrderBy(k => k))
            {
                PresetNames.Add(name);
            }

            if (PresetNames.Contains(previousSelection!))
            {
                SelectedPresetName = previousSelection;
            }
        }

        /// <summary>
        /// Opens the error window modally over the main window; callers on worker threads must
        /// marshal to the UI thread first.
        /// </summary>
        private void ShowErrorWindow(string title, string message)
        {
            var window = new ErrorWindow(title, message)
            {
                Owner = Application.Current.MainWindow
            };
            window.ShowDialog();
        }
    }
}
