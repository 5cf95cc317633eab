/*
 * Turns salon settings and saved JSON into storefront data: an hours summary, a return policy, and
 * base64 JPEGs for slides, product photos and category banners. Slide and banner lists round-trip
 * through JSON with Read/Write and ReadBanners/WriteBanners, and Slides and Banners load the saved
 * file paths and reencode each image. Every reencode goes through ShrinkJpeg, which queues the
 * work on one shared STA thread and waits up to three seconds. Once any wait times out, a static
 * flag makes all later image requests return null, and nothing in this class clears it. Missing,
 * failed or oversize images give null rather than an exception.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using dalsaNo.Helpers;
using dalsaNo.Models;

namespace dalsaNo.Services.Storefront;

public static class CustomerAppProfile
{
	/// <summary>
	/// Case-insensitive matching lets saved JSON bind to SavedSlide and SavedBanner whatever the
	/// property casing; the same options are used when writing.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

	public static string FormatHours(SalonSettings settings)
	{
		var schedule = BusinessHoursSchedule.FromSettings(settings);
		var lines = new List<string>();
		// Enum.GetValues starts at Sunday, so the text always has seven lines running Sunday to
		// Saturday.
		foreach (var day in Enum.GetValues<DayOfWeek>())
		{
			// The first three letters of the English enum name, e.g. Wednesday gives "Wed".
			var label = day.ToString()[..3];
			// Days are matched by their integer value (Sunday = 0); a day with no schedule entry
			// passes null to NormalizeType.
			var type = BusinessHoursSchedule.NormalizeType(schedule.Days.FirstOrDefault(d => d.Day == (int)day)?.DayType);
			if (type is "CLOSED" or "HOLIDAY")
			{
				lines.Add($"{label} Closed");
				continue;
			}

			// The salon-wide open and close times are handed to the per-day lookups together with
			// the day.
			var open = schedule.OpenOn(day, settings.OpenTime);
			var close = schedule.CloseOn(day, settings.CloseTime);
			lines.Add($"{label} {BusinessHoursSchedule.FormatAmPm(open)} – {BusinessHoursSchedule.FormatAmPm(close)}");
		}

		return string.Join("\n", lines);
	}

	public static string? ReturnPolicy(SalonSettings settings)
	{
		// A customer return policy wins; receipt text is used only when its enabled flag is set.
		// Both are trimmed and cut to 2000 characters, and the result is null when neither
		// applies.
		if (!string.IsNullOrWhiteSpace(settings.CustomerReturnPolicy))
			return Clip(settings.CustomerReturnPolicy, 2000);
		if (settings.ReceiptPolicyEnabled && !string.IsNullOrWhiteSpace(settings.ReceiptPolicyText))
			return Clip(settings.ReceiptPolicyText, 2000);
		return null;
	}

	public static string? JpegBase64(string? path)
	{
		// Hero-size settings: 1280 px wide, quality 72, rejected above 900,000 bytes. Null covers
		// a missing file, a timeout, a decode failure or an oversize result.
		var bytes = ShrinkJpeg(path, 1280, 72, 900_000);
		return bytes is { Length: > 0 } ? Convert.ToBase64String(bytes) : null;
	}

	/// <summary>
	/// Product photo reencoded small (400px, quality 60, at most 70 KB) for the storefront grid.
	/// </summary>
	public static string? ProductJpeg(string? path)
	{
		var bytes = ShrinkJpeg(path, 400, 60, 70_000);
		return bytes is { Length: > 0 } ? Convert.ToBase64String(bytes) : null;
	}

	/// <summary>
	/// Only the first six saved entries are tried, and failed ones are not replaced. For example,
	/// six saved slides with two deleted files give four rows.
	/// </summary>
	public static IReadOnlyList<StorefrontSlideRow> Slides(string? json)
	{
		var configured = Read(json);
		var rows = new List<StorefrontSlideRow>();
		foreach (var s in configured.Take(6))
		{
			if (string.IsNullOrWhiteSpace(s.Path) || !File.Exists(s.Path)) continue;
			var b = ShrinkJpeg(s.Path, 1280, 72, 900_000);
			if (b is not { Length: > 0 }) continue;
			rows.Add(new StorefrontSlideRow
			{
				Caption = Clip(s.Caption, 80),
				ImageBase64 = Convert.ToBase64String(b),
				ContentType = "image/jpeg"
			});
		}

		return rows;
	}

	public static IReadOnlyList<SavedSlide> Read(string? json)
	{
		// Blank or malformed JSON, or a literal null, yields an empty list instead of throwing.
		if (string.IsNullOrWhiteSpace(json)) return [];
		try
		{
			return JsonSerializer.Deserialize<List<SavedSlide>>(json, Json) ?? [];
		}
		catch (JsonException)
		{
			return [];
		}
	}

	public static string? Write(IEnumerable<SavedSlide> slides)
	{
		// Blank paths are dropped before the six-entry cap, so they use no slots. Captions are
		// trimmed and cut to 80 characters, or become empty. The method returns null rather than
		// "[]" when nothing is left.
		var rows = slides
			.Where(s => !string.IsNullOrWhiteSpace(s.Path))
			.Take(6)
			.Select(s => new SavedSlide { Path = s.Path.Trim(), Caption = Clip(s.Caption, 80) ?? string.Empty })
			.ToList();
		return rows.Count == 0 ? null : JsonSerializer.Serialize(rows, Json);
	}

	public sealed class SavedSlide
	{
		public string Path { get; set; } = string.Empty;
		public string Caption { get; set; } = string.Empty;
	}

	private static byte[]? ShrinkJpeg(string? path, int width, int quality, int maxBytes)
	{
		// The path is checked on the calling thread, so a missing file never takes a turn on the
		// STA thread.
		if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

		// WPF image codecs are thread-affine; a shared STA thread keeps them on one thread.
		return PhotoSta.Run(() => ShrinkJpegCore(path, width, quality, maxBytes),
			TimeSpan.FromSeconds(3));
	}

	/// <summary>
	/// Single-thread STA host for image work. Jobs are serialized here, and the caller's
	/// deadline keeps a stalled codec from blocking it; after one timeout photos are skipped.
	/// </summary>
	private static class PhotoSta
	{
		private static readonly object Gate = new();
		private static Thread? _thread;
		private static BlockingCollection<Action>? _jobs;
		private static int _stuck;

		public static byte[]? Run(Func<byte[]?> work, TimeSpan timeout)
		{
			// After any timeout, the call returns at once without queueing work.
			if (Volatile.Read(ref _stuck) != 0) return null;
			Ensure();

			byte[]? result = null;
			using var done = new ManualResetEventSlim(false);
			try
			{
				// The job stores the result and always signals done. Exceptions from work are
				// swallowed, so the worker loop keeps draining the queue.
				_jobs!.Add(() =>
				{
					try { result = work(); }
					catch { result = null; }
					finally { done.Set(); }
				});
			}
			catch (InvalidOperationException)
			{
				// The queue no longer accepts work; skip the photo.
				return null;
			}

			// A timed-out job is left running. Setting the flag makes every later photo request
			// return null.
			if (!done.Wait(timeout))
			{
				Volatile.Write(ref _stuck, 1);
				return null;
			}
			return result;
		}

		private static void Ensure()
		{
			// Double-checked creation: the first check skips the lock once the thread exists, and
			// the second stops two callers from each starting a thread.
			if (_thread != null) return;
			lock (Gate)
			{
				if (_thread != null) return;
				_jobs = new BlockingCollection<Action>();
				// The thread loops over this local copy of the queue rather than re-reading the
				// static field.
				var jobs = _jobs;
				_thread = new Thread(() =>
				{
					foreach (var work in jobs.GetConsumingEnumerable()) work();
				})
				{
					// A background thread does not keep the process alive at exit.
					IsBackground = true,
					Name = "CustomerAppPhoto",
				};
				// The apartment state has to be set before Start.
				_thread.SetApartmentState(ApartmentState.STA);
				_thread.Start();
			}
		}
	}

	private static byte[]? ShrinkJpegCore(string path, int width, int quality, int maxBytes)
	{
		try
		{
			var decoded = new BitmapImage();
			decoded.BeginInit();
			// OnLoad reads the whole file during EndInit so it is not held open afterwards.
			// IgnoreImageCache forces a fresh read of a path that was loaded before.
			decoded.CacheOption = BitmapCacheOption.OnLoad;
			decoded.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
			// A relative path throws here, and the catch turns that into null.
			decoded.UriSource = new Uri(path, UriKind.Absolute);
			// Only the width is set, so the height keeps the aspect ratio; e.g. a 4000×3000 photo
			// decoded at 400 becomes 400×300.
			decoded.DecodePixelWidth = width;
			decoded.EndInit();
			decoded.Freeze();

			var encoder = new JpegBitmapEncoder { QualityLevel = quality };
			encoder.Frames.Add(BitmapFrame.Create(decoded));
			using var stream = new MemoryStream();
			encoder.Save(stream);
			var bytes = stream.ToArray();
			// An oversize result is discarded rather than recompressed, so a photo over the byte
			// cap gives null.
			return bytes.Length is > 0 && bytes.Length <= maxBytes ? bytes : null;
		}
		catch
		{
			return null;
		}
	}

	private static string? Clip(string? value, int max)
	{
		// Blank input gives null; otherwise the value is trimmed and then cut, e.g. "  abc " with
		// max 2 gives "ab".
		if (string.IsNullOrWhiteSpace(value)) return null;
		var s = value.Trim();
		return s.Length <= max ? s : s[..max];
	}

	public static IReadOnlyList<SavedBanner> ReadBanners(string? json)
	{
		if (string.IsNullOrWhiteSpace(json)) return [];
		try
		{
			// Rows without a category are dropped before the 40-row cap, and a null Path becomes
			// empty.
			return JsonSerializer.Deserialize<List<SavedBanner>>(json, Json)?
				.Where(row => !string.IsNullOrWhiteSpace(row.Category))
				.Select(row => new SavedBanner
				{
					Category = row.Category.Trim(),
					Path = row.Path?.Trim() ?? string.Empty,
					Description = row.Description?.Trim(),
				})
				.Take(40)
				.ToList() ?? [];
		}
		catch (JsonException)
		{
			return [];
		}
	}

	public static string? WriteBanners(IEnumerable<SavedBanner> rows)
	{
		// A row is kept only if it has a category plus a path or a description. Descriptions are
		// cut to 160 characters, and a blank one becomes null.
		var saved = rows
			.Where(row => !string.IsNullOrWhiteSpace(row.Category) &&
				(!string.IsNullOrWhiteSpace(row.Path) || !string.IsNullOrWhiteSpace(row.Description)))
			.Select(row => new SavedBanner
			{
				Category = row.Category.Trim(),
				Path = row.Path?.Trim() ?? string.Empty,
				Description = Clip(row.Description, 160),
			})
			.Take(40)
			.ToList();
		return saved.Count == 0 ? null : JsonSerializer.Serialize(saved, Json);
	}

	public static IReadOnlyList<StorefrontCategoryBannerRow> Banners(string? json)
	{
		var rows = new List<StorefrontCategoryBannerRow>();
		foreach (var banner in ReadBanners(json))
		{
			// Entries after the 24th row are skipped.
			if (rows.Count >= 24 || string.IsNullOrWhiteSpace(banner.Category)) continue;
			// A banner whose image is missing or fails still gets a row, with no image and no
			// content type. The image uses the 1280-px settings through JpegBase64.
			var imageBase64 = !string.IsNullOrWhiteSpace(banner.Path) && File.Exists(banner.Path)
				? JpegBase64(banner.Path)
				: null;
			rows.Add(new StorefrontCategoryBannerRow
			{
				Category = banner.Category,
				Description = Clip(banner.Description, 160),
				ImageBase64 = imageBase64,
				ContentType = imageBase64 == null ? null : "image/jpeg",
			});
		}
		return rows;
	}

	public sealed class SavedBanner
	{
		public string Category { get; set; } = string.Empty;
		public string Path { get; set; } = string.Empty;
		public string? Description { get; set; }
	}
}
