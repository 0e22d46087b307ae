/*
 * Applies a light or dark color palette as application-wide brushes and loads thumbnails for
 * history entries. Remote thumbnails come from a cache whose fetcher downloads each image and
 * whose third argument, SmallPreview, shrinks images to PNGs of at most 128 pixels. Local
 * thumbnails are decoded off the UI thread, kept in a map of up to 128 entries, and share one
 * pending task per key. A semaphore limits how many local decodes run at once. The cache is
 * rebuilt whenever the library directory changes, so it is reached through Thumbnails().
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Path = System.IO.Path;

namespace Brivizo;

public partial class MainWindow : Window {
	static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(
		Environment.SpecialFolder.LocalApplicationData), "Brivizo");
	static readonly ControlTemplate taskProgressTemplate = CreateTaskProgressTemplate();
	static readonly FontFamily DefaultUiFont = new("Segoe UI, Global User Interface");
	static readonly Dictionary<string, FontFamily> EastAsianUiFonts = new() {
		["zh"] = new("Segoe UI, Microsoft YaHei UI, Global User Interface"),
		["tw"] = new("Segoe UI, Microsoft JhengHei UI, Global User Interface"),
		["jp"] = new("Segoe UI, Yu Gothic UI, Global User Interface"),
		["ko"] = new("Segoe UI, Malgun Gothic, Global User Interface")
	};
	internal static TextBlock CaptionText(string text, bool centered = true) {
		// The MaxHeight of 44 clips long captions instead of letting the label grow.
		var label = Text(text, 12, false); label.Margin = new(0); label.TextAlignment = centered ? TextAlignment.Center : TextAlignment.Left; label.MaxHeight = 44; return label;
	}
	void AddPurchaseNote(string message, string color = "MutedText") { var label = Text(message, 13, false); label.TextAlignment = TextAlignment.Center; label.SetResourceReference(TextBlock.ForegroundProperty, color); purchaseSheet.Children.Add(label); }
	/// <summary>
	/// Refresh is offered only for active, non-local tasks that have a server id and are not
	/// already being retried.
	/// </summary>
	bool CanRefresh(ImageTask t) => !t.Local && t.Active && t.ServerId != null && !retrying.Contains(t.Id);
	void ApplyAppearance() {
		var dark = library.Preferences.Appearance == "dark";
		// With "system", the Windows personalization key decides the theme: AppsUseLightTheme
		// equal to 0 means dark. A missing key or a non-integer value leaves the light theme.
		if (library.Preferences.Appearance == "system")
			using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
				dark = key?.GetValue("AppsUseLightTheme") is int lightTheme && lightTheme == 0;
		// Each entry holds light and dark RGB hex values without the leading '#'. TaskAction and
		// TaskRemove use the same color in both modes.
		var palette = new Dictionary<string, (string Light, string Dark)> {
			["PageBackground"] = ("FFFFFF", "1C1C1E"),
			["SidebarBackground"] = ("F7F7F8", "18181A"),
			["SelectionBackground"] = ("EAEAEC", "303034"), ["TextColor"] = ("242428", "EDEDF0"),
			["ControlBackground"] = ("FAFAFA", "232325"), ["FieldBorder"] = ("E8E8EC", "353538"),
			["MutedText"] = ("6B6B73", "A2A2AB"), ["Accent"] = ("242428", "EDEDF0"), ["PrimaryText"] = ("FFFFFF", "171717"),
			["Danger"] = ("B42318", "E39C8C"), ["DangerTint"] = ("FBEFEB", "372B28"), ["Tint"] = ("F4F4F6", "2B2B2E"),
			["SuccessTint"] = ("EDF7F0", "1F2F25"), ["SuccessText"] = ("1A7F37", "79CF95"),
			["StatusYes"] = ("3AA757", "4CC06A"), ["StatusNo"] = ("E5484D", "EF6B66"),
			["PlanHighlight"] = ("F7F7F8", "262626"), ["UpgradeFill"] = ("2563EB", "8FB7FF"),
			["UpgradeText"] = ("FFFFFF", "102347"),
			["TaskAction"] = ("217B3B", "217B3B"), ["TaskRemove"] = ("B8362E", "B8362E")
		};
		// The brushes replace entries in Application.Current.Resources, so elements bound with
		// SetResourceReference, as in AddPurchaseNote, pick up the new colors.
		foreach (var (key, tone) in palette)
			Application.Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
				"#" + (dark ? tone.Dark : tone.Light)));
	}
	ThumbnailCache Thumbnails() {
		var directory = Path.Combine(library.DirectoryPath, "thumbnails");
		// A new cache is created only when the path changes. Otherwise the existing instance is
		// returned.
		if (directory != thumbnailDirectory) {
			thumbnailDirectory = directory;
			// The fetcher downloads into a fresh working directory and reads the bytes back. The
			// finally block removes that directory even when the download fails.
			thumbnailCache = new(directory, async url => {
				var work = WorkingFiles.NewDirectory();
				var file = Path.Combine(work, "preview.image");
				try {
					await api.Download(url.ToString(), file);
					return await File.ReadAllBytesAsync(file);
				} finally { WorkingFiles.RemoveDirectory(work); }
			}, SmallPreview);
		}
		return thumbnailCache;
	}
	static byte[] SmallPreview(byte[] data) {
		using var input = new MemoryStream(data);
		var original = new BitmapImage();
		original.BeginInit();
		original.CacheOption = BitmapCacheOption.OnLoad;
		// Decoding at width 128 keeps the aspect ratio, so tall images can still exceed 128 pixels
		// in height. For a 1000x3000 image, decoding gives 128x384, and the scale of 128/384 on
		// the next lines brings it to about 43x128.
		original.DecodePixelWidth = 128;
		original.StreamSource = input;
		original.EndInit();
		// OnLoad plus Freeze make the bitmap independent of the input stream, which is disposed
		// when the method returns.
		original.Freeze();
		BitmapSource source = original;
		if (original.PixelHeight > 128) source = new TransformedBitmap(original, new ScaleTransform(128d / original.PixelHeight, 128d / original.PixelHeight));
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(source));
		using var output = new MemoryStream();
		encoder.Save(output);
		return output.ToArray();
	}
	async Task<BitmapSource> LocalThumbnail(string key, string source) {
		if (localThumbnails.TryGetValue(key, out var cached)) return cached;
		// Concurrent requests for the same key await the same pending task instead of reading the
		// file twice.
		if (localThumbnailLoads.TryGetValue(key, out var loading)) return await loading.ConfigureAwait(true);
		var load = ReadLocalThumbnail(source);
		localThumbnailLoads.Add(key, load);
		// The finally block drops the pending entry whether the load succeeds or throws, so a
		// failed key can be tried again.
		try {
			var bitmap = await load.ConfigureAwait(true);
			// Once 128 entries are held, the key the dictionary enumerates first is evicted.
			if (localThumbnails.Count >= 128) localThumbnails.Remove(localThumbnails.Keys.First());
			localThumbnails[key] = bitmap;
			return bitmap;
		} finally { localThumbnailLoads.Remove(key); }
	}
	async Task<BitmapSource> ReadLocalThumbnail(string source) {
		// Resuming on the captured context returns the result to the UI thread, where the cache
		// dictionaries are used.
		await localThumbnailSlots.WaitAsync().ConfigureAwait(true);
		try {
			// Conversion and decoding run on a pool thread. Freeze lets the bitmap cross back to
			// the UI thread.
			return await Task.Run(() => {
				using var input = new MemoryStream(RasterConversion.Preview(source));
				var bitmap = new BitmapImage();
				bitmap.BeginInit();
				bitmap.CacheOption = BitmapCacheOption.OnLoad;
				bitmap.StreamSource = input;
				bitmap.EndInit();
				bitmap.Freeze();
				return bitmap;
			}).ConfigureAwait(true);
		} finally { localThumbnailSlots.Release(); }
	}
	async void LoadLocalThumbnail(Image target, ImageTask task, Action loaded) {
		try {
			// The key combines Id and Source, so a task whose source changes gets a new entry. On
			// failure the exception is swallowed and loaded is not called.
			target.Source = await LocalThumbnail(task.Id + ":" + task.Source, task.Source);
			loaded();
		} catch { }
	}
	/// <summary>
	/// Download or decode errors are swallowed, so target keeps its previous Source.
	/// </summary>
	async void LoadThumbnail(Image target, Uri url, string identity = null, Action loaded = null) {
		var cache = Thumbnails();
		try {
			using var stream = new MemoryStream(await cache.Get(url, identity));
			var bitmap = new BitmapImage();
			bitmap.BeginInit();
			bitmap.CacheOption = BitmapCacheOption.OnLoad;
			bitmap.StreamSource = stream;
			bitmap.EndInit();
			bitmap.Freeze();
			target.Source = bitmap;
			loaded?.Invoke();
		} catch { /* 封面保持中立底色 */ }
	}
	sealed class BatchDownloadProgress(string scope, int total) {
		public string Scope { get; } = scope;
		public int Total { get; } = total;
		public int Processed { get; set; }
		/// <summary>
		/// The percentage uses integer division and truncates: 1 of 3 gives "1/3 · 33%".
		/// </summary>
		public string Caption => $"{Processed}/{Total} · {Processed * 100 / Total}%";
	}

	sealed record HistoryRevision(ImageTask Task, string Source, TaskState State, string Error, string Saved, long? ResultBytes,
		OutputSettings Output, Parameters Parameters, bool DayHeader, bool Deleting);

	sealed record HistoryCard(HistoryRevision Revision, StackPanel Entry, Border Row, CheckBox Selection);

	sealed class HistoryList {
		public readonly StackPanel Toolbar = new();
		public readonly StackPanel Results = new();
		public List<ImageTask> Records = [];
		public List<HistoryCard> Cards = [];
		public bool AppendQueued;
	}

	private partial record Session(Account Account, string Cookies);
}
