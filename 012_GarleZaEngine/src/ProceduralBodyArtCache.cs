using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Mods;
using FileAccess = Godot.FileAccess;
using GodotFiles = Godot;

namespace GarleZa.Engine;

/// <summary>Generated procedural body art and tinted pictures as textures, baked on worker threads
/// at the size a caller asks for. A first bake is small so something shows soon; each finished
/// bake steps up toward the wanted size, and the last bake stays shown until a bigger one lands.
///
/// Held textures are counted against a budget (24 MB on mobile, 96 MB elsewhere): over it, the
/// least recently drawn textures are released, and entries left unrequested for a while are
/// dropped. A picture's file is read and decoded once to a small source that every tint copies
/// from.</summary>
public static class ProceduralBodyArtCache
{
	private const long ReleaseAfterFrames = 30 * 60;
	private const long ReleaseCheckFrames = 60;
	private const long AbandonAfterFrames = 120;
	private const long RetryAfterFrames = 600;
	private const long WantedDecayFrames = 180;
	private const long InUseFrames = 2;
	private const long MobileBudgetBytes = 24L << 20;
	private const long DesktopBudgetBytes = 96L << 20;
	private const long MaxPictureFileBytes = 64L << 20;

	private static readonly Lazy<bool> Mobile = new(() => OS.HasFeature("mobile"));

	private static readonly Dictionary<ulong, Entry> Entries = new();

	private static readonly Dictionary<(string Path, uint Tint), Entry> TintEntries = new();

	private static readonly Dictionary<string, TintSource> TintSources =
		new(StringComparer.Ordinal);

	/// <summary>Each appearance's art key, computed once and held weakly, so it goes away with the
	/// appearance.</summary>
	private static readonly ConditionalWeakTable<BodyAppearance, ArtKeySlot> Keys = new();

	private sealed class Entry
	{
		public ImageTexture? Texture;
		public int ShownSize;
		public int BakingSize;
		public int WantedSize;
		public long WantedFrame;
		public long FullSizeFrame;
		public bool Failed;
		public long FailedFrame;
		public long Bytes;
		/// <summary>Frame of the last request. Workers read it to drop bakes nobody asked for lately,
		/// so it is accessed through Interlocked.</summary>
		public long LastUsedFrame;

		public BodyGeneratedArt? Art { get; init; }
		public BodyAppearance? Appearance { get; init; }
		/// <summary>The coast polygon handed to the bake, or null.</summary>
		public float[]? Coast { get; init; }

		public bool Flat { get; init; }

		public WaterMap2D? Liquid { get; init; }

		public ulong ArtKey { get; init; }

		public TintSource? Source { get; init; }

		public uint Tint { get; init; }
	}

	/// <summary>A picture tinted with one colour, read and decoded once however many tints show it.</summary>
	private sealed class TintSource
	{
		public required string Path { get; init; }
		public bool FromFile;
		public Image? Pixels;
		public volatile bool Unreadable;
		public int PendingJobs;
		public long LastBakeFrame;
	}

	private sealed class ArtKeySlot
	{
		public required ulong Key { get; init; }
		/// <summary>The last texture handed out for this appearance, returned while its entry has
		/// nothing shown yet.</summary>
		public Texture2D? Shown;
	}

	private sealed class Job
	{
		public required Entry Entry { get; init; }
		public required int Size { get; init; }
		public required int Generation { get; init; }
		public required int Priority { get; init; }
		public Image? Image;
		public uint MeanArgb;
		public bool Failed;
	}

	private static readonly object Gate = new();

	private static readonly Queue<Job> Urgent = new();

	private static readonly List<Job> Pending = new();

	/// <summary>Bakes finished by the workers, taken in by Pump on the main thread.</summary>
	private static readonly ConcurrentQueue<Job> Finished = new();

	private const int DesktopWorkers = 2;

	private static int _running;

	private static int _generation;

	/// <summary>The frame of the last Pump, from Godot.Engine.GetFramesDrawn; workers compare it with
	/// an entry's last request to drop abandoned bakes.</summary>
	private static long _clock;

	/// <summary>The frame of the last release pass, so the main-thread scan runs once a second, not per bake.</summary>
	private static long _releasedFrame;

	private static long _totalBytes;

	public static long Version { get; private set; }

	public static long HeldBytes => _totalBytes;

	public static long BudgetBytes => OS.HasFeature("mobile") ? MobileBudgetBytes : DesktopBudgetBytes;

	private static int Workers => OS.HasFeature("mobile") ? 1 : DesktopWorkers;

	/// <summary>Null when the appearance has no generated art or nothing is baked for it yet;
	/// otherwise the bake shown so far, while a bake at <paramref name="sizePx"/> is queued.</summary>
	public static Texture2D? TextureFor(BodyAppearance appearance, int sizePx,
		float[]? coast = null)
	{
		// A non-positive size or no generated art asks for nothing.
		if (sizePx <= 0 || !PlanetArtBaker.HasGeneratedArt(appearance))
		{
			return null;
		}

		if (sizePx > 512 && Mobile.Value)
		{
			// A mobile GPU does not pay for more than 512 px of one body's art.
			sizePx = 512;
		}

		long frame = Godot.Engine.GetFramesDrawn();
		Pump(frame);

		if (!Keys.TryGetValue(appearance, out var slot))
		{
			var created = new ArtKeySlot
			{
				Key = CoastKey(PlanetArtBaker.ContentKey(appearance.GeneratedArt, appearance),
					coast),
			};
			// GetValue keeps whichever slot is stored first, so an appearance's key is computed
			// once.
			slot = Keys.GetValue(appearance, BodyAppearance => created);
		}

		bool flat = PlanetLighting.BakesFlat(appearance);
		var liquid = LiquidFor(appearance);
		// Flat and lit bakes of the same art get separate entries, and a registered water map is
		// folded in too. This composition must match Settled and DetailKey, or they look up a
		// different entry.
		ulong pixelKey = (flat ? unchecked(slot.Key ^ 0x4C49474854554E4CUL) : slot.Key) ^
			LiquidKey(liquid);
		if (!Entries.TryGetValue(pixelKey, out var entry))
		{
			entry = new Entry
			{
				ArtKey = pixelKey,
				Art = appearance.GeneratedArt,
				Appearance = appearance,
				Coast = coast,
				Flat = flat,
				Liquid = liquid,
			};
			Entries[pixelKey] = entry;
		}

		var texture = Request(entry, sizePx, frame);
		if (texture is not null)
		{
			slot.Shown = texture;
		}
		else if (slot.Shown is { } shown && GodotObject.IsInstanceValid(shown))
		{
			// Nothing shown for this entry yet: hand back what this appearance showed last.
			return shown;
		}

		return texture; // the shown bake if one exists, otherwise null while baking
	}

	/// <summary>Whether the body is already showing a bake at least as large as what it wants.</summary>
	internal static bool Settled(BodyAppearance appearance)
	{
		if (Keys.TryGetValue(appearance, out var slot) &&
			Entries.TryGetValue(
				(PlanetLighting.BakesFlat(appearance) ? slot.Key ^ 0x4C49474854554E4CUL : slot.Key) ^
				LiquidKey(LiquidFor(appearance)),
				out var entry) &&
			entry.Texture is not null && entry.BakingSize == 0)
		{
			// Requires no bake in flight as well as a texture.
			return entry.ShownSize >= entry.WantedSize;
		}

		return false;
	}

	/// <summary>
	/// Same composition as TextureFor's key; XOR with zero leaves a lit body's key unchanged.
	/// </summary>
	internal static ulong DetailKey(BodyAppearance appearance, float[]? coast) =>
		CoastKey(PlanetArtBaker.ContentKey(appearance.GeneratedArt, appearance), coast) ^
		(PlanetLighting.BakesFlat(appearance) ? 0x4C49474854554E4CUL : 0UL) ^
		LiquidKey(LiquidFor(appearance));

	/// <summary>Remembers a body's water map for generated art that paints liquid; a different map
	/// gives the body's art a new key.</summary>
	internal static void RegisterLiquid(CelestialBody body)
	{
		var map = body.Water?.Map?.Field;
		if (map is null || body.Appearance.GeneratedArt is not { } generated ||
			!PlanetArtBaker.PaintsLiquid(generated))
		{
			return;
		}

		// The same map object gives the same key, so nothing changes.
		if (Liquids.TryGetValue(body.Appearance, out var previous) && ReferenceEquals(previous, map))
		{
			return;
		}

		Liquids.AddOrUpdate(body.Appearance, map);
	}

	/// <summary>The water map registered for an appearance, or null.</summary>
	internal static WaterMap2D? LiquidFor(BodyAppearance appearance) =>
		Liquids.TryGetValue(appearance, out var liquid) ? liquid : null;

	private static ulong LiquidKey(WaterMap2D? liquid) =>
		liquid is null ? 0UL :
			unchecked(1439374509869655UL * (ulong)(RuntimeHelpers.GetHashCode(liquid) | 1));

	private static readonly ConditionalWeakTable<BodyAppearance, WaterMap2D> Liquids = new();

	/// <summary>A picture tinted with one colour, at a side of up to 1024 px. Null until the first
	/// bake lands; <paramref name="unavailable"/> tells when the picture cannot be read to tint.</summary>
	public static Texture2D? TintedTextureFor(string godotPath, uint tint, int sizePx,
		out bool unavailable)
	{
		long frame = Godot.Engine.GetFramesDrawn();
		Pump(frame);

		var entry = TintEntry(godotPath, tint);
		var source = entry.Source!;
		unavailable = source.Unreadable;
		// With the picture unreadable or no positive size, nothing is queued and whatever is shown
		// is returned.
		if (unavailable || sizePx <= 0)
		{
			return entry.Texture;
		}

		// Capped at 1024, the largest side a tint source keeps.
		return Request(entry, Math.Min(sizePx, 1024), frame);
	}

	/// <summary>What is already shown for a tinted picture, unrequesting — no bake is queued.</summary>
	public static Texture2D? PeekTinted(string godotPath, uint tint, out bool unavailable)
	{
		Pump(Godot.Engine.GetFramesDrawn());
		// Peeking neither creates an entry nor updates LastUsedFrame, so it keeps nothing alive.
		bool found = TintEntries.TryGetValue((godotPath, tint), out var entry);
		unavailable = found ? entry!.Source!.Unreadable :
			TintSources.TryGetValue(godotPath, out var source) && source.Unreadable;
		return found ? entry!.Texture : null;
	}

	private static Entry TintEntry(string godotPath, uint tint)
	{
		if (TintEntries.TryGetValue((godotPath, tint), out var entry))
		{
			return entry;
		}

		if (!TintSources.TryGetValue(godotPath, out var source))
		{
			source = new TintSource { Path = godotPath };
			TintSources[godotPath] = source;
		}

		entry = new Entry { Source = source, Tint = tint };
		TintEntries[(godotPath, tint)] = entry;
		return entry;
	}

	private static Texture2D? Request(Entry entry, int sizePx, long frame)
	{
		Interlocked.Exchange(ref entry.LastUsedFrame, frame);
		// Wanted size grows at once but shrinks only after WantedDecayFrames without a request
		// this large. Example: 512 asked at frame 0 and 128 at frame 100 keeps 512; a 128 request
		// at frame 181 sets 128.
		if (sizePx >= entry.WantedSize || frame - entry.WantedFrame > WantedDecayFrames)
		{
			entry.WantedSize = sizePx;
			entry.WantedFrame = frame;
		}

		// Last frame a request covered the shown size; EnforceBudget waits WantedDecayFrames past
		// it before rebaking smaller.
		if (sizePx >= entry.ShownSize)
		{
			entry.FullSizeFrame = frame;
		}

		// At most one bake per entry is in flight; BakingSize 0 means none.
		if (entry.BakingSize == 0 && sizePx > entry.ShownSize)
		{
			// A failed entry waits RetryAfterFrames before baking again and keeps showing what it
			// has.
			if (entry.Failed && frame - entry.FailedFrame < RetryAfterFrames)
			{
				return entry.Texture;
			}

			entry.Failed = false;

			// Nothing shown yet: start small so something shows soon. Otherwise step up to at
			// most four times what is shown; Pump chains on toward entry.WantedSize.
			int first = entry.Texture is null ?
				Math.Min(sizePx, 64) :
				Math.Min(sizePx, Math.Max(entry.ShownSize * 4, 64));
			// Priority is the asked size, so larger requests leave Pending first.
			Enqueue(entry, first, sizePx);
		}

		return entry.Texture;
	}

	/// <summary>Disposes every held texture and picture source and clears the tile and cloud caches.
	/// Bakes still running finish under the old generation and are dropped.</summary>
	public static void Clear()
	{
		lock (Gate)
		{
			Urgent.Clear();
			Pending.Clear();
			// Bumping the generation makes workers skip queued jobs and Pump dispose bakes already
			// running.
			_generation++;
		}

		PlanetTileCache.Clear();
		CloudCoverTextures.Clear();
		foreach (var entry in Entries.Values)
		{
			entry.Texture?.Dispose();
		}

		foreach (var entry in TintEntries.Values)
		{
			entry.Texture?.Dispose();
		}

		Entries.Clear();
		TintEntries.Clear();
		foreach (var source in TintSources.Values)
		{
			ReleaseSource(source);
		}

		TintSources.Clear();
		_totalBytes = 0;
		Version++;
		while (Finished.TryDequeue(out var job))
		{
			job.Image?.Dispose();
		}
	}

	private static void Enqueue(Entry entry, int size, int priority)
	{
		var source = entry.Source;
		if (source is not null && !PrepareSource(source))
		{
			entry.Failed = true;
			// Stamped with the last pumped frame, so RetryAfterFrames counts from there.
			entry.FailedFrame = Interlocked.Read(ref _clock);
			return;
		}

		entry.BakingSize = size;
		if (entry.Source is not null)
		{
			// While this count is above zero, ReleaseIdle keeps the source pixels; Pump lowers it
			// as results come in.
			entry.Source.PendingJobs++;
			entry.Source.LastBakeFrame = Interlocked.Read(ref _clock);
		}

		lock (Gate)
		{
			var job = new Job
			{
				Entry = entry,
				Size = size,
				Generation = _generation,
				Priority = priority,
			};
			// An entry with nothing shown goes to the first-in-first-out Urgent queue, which
			// workers empty before any Pending job.
			if (entry.Texture is null)
			{
				Urgent.Enqueue(job);
			}
			else
			{
				Pending.Add(job);
			}
		}

		StartWorker();
	}

	/// <summary>Makes a picture ready to tint: a picture backed by a file is decoded later by the
	/// bake; otherwise its loaded texture is read back once to a small source. False — and the tint
	/// source marked unreadable — when the picture cannot be read back to tint.</summary>
	private static bool PrepareSource(TintSource source)
	{
		if (source.Unreadable)
		{
			return false;
		}

		if (source.FromFile || source.Pixels is not null)
		{
			return true;
		}

		// A readable file is decoded later on a worker; only other pictures are loaded and read
		// back here on the main thread.
		if (FileReadable(source.Path))
		{
			source.FromFile = true;
			return true;
		}

		var texture = BodyArtBinder.LoadTexture(source.Path, uint.MaxValue);
		using var image = texture is null ? null : BodyArtSamplingImage.Read(texture, 1024);
		var pixels = image is null ? null : ToTintSource(image);
		if (pixels is null)
		{
			GD.PushWarning($"ProceduralBodyArtCache: picture '{source.Path}' cannot be read " +
				"back to tint it");
			source.Unreadable = true;
			return false;
		}

		// A worker may be duplicating or releasing Pixels under this same lock.
		lock (source)
		{
			source.Pixels = pixels;
		}

		return true;
	}

	private static bool FileReadable(string path) =>
		path.Contains("://", StringComparison.Ordinal) ?
		GodotFiles.FileAccess.FileExists(path) :
		File.Exists(path);

	private static void ReleaseSource(TintSource source)
	{
		lock (source)
		{
			source.Pixels?.Dispose();
			source.Pixels = null;
		}
	}

	private static void StartWorker()
	{
		lock (Gate)
		{
			// One worker on mobile, two elsewhere. A worker lowers _running under Gate only when
			// both queues are empty, and Enqueue adds its job under Gate first, so no job is left
			// without a worker.
			if (_running >= Workers)
			{
				return;
			}

			_running++;
		}

		// The workers are few and long-lived, and BelowNormal keeps the machine answering the
		// user while they run.
		new Thread(Work) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Body art bake" }
			.Start();
	}

	private static void Work()
	{
		while (true)
		{
			Job job;
			int generation;
			lock (Gate)
			{
				if (Urgent.Count > 0)
				{
					job = Urgent.Dequeue();
				}
				else if (Pending.Count > 0)
				{
					// Linear scan for the highest priority; on a tie the earliest added wins.
					int best = 0;
					for (int i = 1; i < Pending.Count; i++)
					{
						if (Pending[i].Priority > Pending[best].Priority)
						{
							best = i;
						}
					}

					job = Pending[best];
					Pending.RemoveAt(best);
				}
				else
				{
					_running--;
					return;
				}

				generation = _generation;
			}

			// A job from before Clear is dropped here and never posted to Finished.
			if (job.Generation != generation)
			{
				continue;
			}

			// A job whose entry was not requested within AbandonAfterFrames is posted unbaked.
			// Pump then clears BakingSize with no texture, so a later request queues again.
			if (Interlocked.Read(ref _clock) -
				Interlocked.Read(ref job.Entry.LastUsedFrame) <= AbandonAfterFrames)
			{
				try
				{
					if (job.Entry.Source is { } source)
					{
						BakeTint(job, source);
					}
					else
					{
						BakeArt(job);
					}
				}
				catch (Exception exception)
				{
					GD.PushWarning($"Body art bake failed ({Describe(job.Entry)}, " +
						$"{job.Size} px): {exception.Message}");
					job.Image?.Dispose();
					job.Image = null;
					// Pump turns this into a failed entry that retries after RetryAfterFrames.
					job.Failed = true;
				}
			}

			Finished.Enqueue(job);
		}
	}

	private static string Describe(Entry entry) =>
		entry.Source is { } source ? $"{source.Path} tinted {entry.Tint:X8}" : entry.Art.Style;

	/// <summary>The coast polygon changes what gets baked for the same art identity, so it joins
	/// the key rather than being a separate identity parameter threaded through every caller.</summary>
	private static ulong CoastKey(ulong key, float[]? coast)
	{
		if (coast is null)
		{
			return key;
		}

		// Coasts that differ only in skipped coordinates share a key and so share a bake. A null
		// coast leaves the key unchanged.
		ulong folded = key ^ 0x9E3779B97F4A7C15UL; // FNV-1a over every seventh coordinate
		for (int i = 0; i < coast.Length; i += 7)
		{
			folded = unchecked((folded ^ (ulong)BitConverter.SingleToInt32Bits(coast[i])) *
				0x100000001B3UL);
		}

		return folded;
	}

	private static void BakeArt(Job job)
	{
		var pixels = BakeBuffer(job.Size);
		PlanetArtBaker.BakeInto(job.Entry.Art, job.Entry.Appearance, job.Size, pixels,
			job.Entry.Coast, job.Entry.Flat, job.Entry.Liquid);
		job.MeanArgb = PlanetArtBaker.MeanOpaqueArgb(pixels);
		var image = Image.CreateFromData(job.Size, job.Size, false, Image.Format.Rgba8, pixels);
		image.GenerateMipmaps();
		job.Image = image;
	}

	private static void BakeTint(Job job, TintSource source)
	{
		Image copy;
		lock (source)
		{
			if (source.Pixels is null && source.FromFile && !source.Unreadable)
			{
				// A file-backed source is decoded here, the first time and again after an idle
				// release freed it.
				source.Pixels = DecodeFile(source.Path);
				if (source.Pixels is null)
				{
					// Stays unreadable; this source is never decoded again.
					source.Unreadable = true;
				}
			}

			if (source.Pixels is null)
			{
				job.Failed = true;
				return;
			}

			// The copy is taken under the lock so resizing and tinting run outside it and the
			// shared source keeps its size for other tints.
			copy = (Image)source.Pixels.Duplicate();
		}

		using (copy)
		{
			int width = copy.GetWidth();
			int height = copy.GetHeight();
			int longest = Math.Max(width, height);
			// Only ever scaled down, keeping aspect. Example: 1024×512 at size 256 becomes
			// 256×128.
			if (longest > job.Size)
			{
				width = Math.Max(1, (int)Math.Round((double)width * job.Size / longest));
				height = Math.Max(1, (int)Math.Round((double)height * job.Size / longest));
				copy.Resize(width, height, Image.Interpolation.Trilinear);
			}

			var pixels = copy.GetData();
			PictureTint.Apply(pixels.AsSpan(), job.Entry.Tint);
			job.MeanArgb = PlanetArtBaker.MeanOpaqueArgb(pixels);
			var image = Image.CreateFromData(width, height, false, Image.Format.Rgba8, pixels);
			image.GenerateMipmaps();
			job.Image = image;
		}
	}

	/// <summary>Reads and decodes one picture file to its small tint source. Null when the file is
	/// too large or cannot be read or decoded.</summary>
	private static Image? DecodeFile(string path)
	{
		try
		{
			byte[] encoded;
			if (path.Contains("://", StringComparison.Ordinal))
			{
				// A file over the size limit is refused before it is read.
				using var file = GodotFiles.FileAccess.Open(path, GodotFiles.FileAccess.ModeFlags.Read);
				// The length is checked before anything is read.
				if (file is null || file.GetLength() > MaxPictureFileBytes)
				{
					return Unread(path);
				}

				encoded = file.GetBuffer((long)file.GetLength());
			}
			else
			{
				if (new FileInfo(path).Length > MaxPictureFileBytes)
				{
					return Unread(path);
				}

				encoded = File.ReadAllBytes(path);
			}

			var decoded = ImageUpload.Decode(encoded, allowJpeg: true, 16L << 20);
			BodyArtRgbDilation.Apply(decoded);
			var small = ToTintSource(decoded);
			if (!ReferenceEquals(small, decoded))
			{
				decoded.Dispose(); // only the small copy is kept
			}

			return small ?? Unread(path);
		}
		catch (Exception exception) when (exception is IOException or InvalidDataException
			or UnauthorizedAccessException)
		{
			GD.PushWarning($"ProceduralBodyArtCache: picture '{path}' could not be read " +
				$"to tint it: {exception.Message}");
			return null;
		}
	}

	private static Image? Unread(string path)
	{
		GD.PushWarning($"ProceduralBodyArtCache: picture '{path}' could not be read to tint it");
		return null;
	}

	/// <summary>The small rgba8 source a tint bake copies from, at most 1024 px a side. Null when the
	/// image is compressed; the picture is then treated as unreadable.</summary>
	private static Image? ToTintSource(Image image)
	{
		if (image.IsCompressed())
		{
			return null;
		}

		var copy = (Image)image.Duplicate();
		copy.ClearMipmaps();
		if (copy.GetFormat() != Image.Format.Rgba8)
		{
			copy.Convert(Image.Format.Rgba8);
		}

		int longest = Math.Max(copy.GetWidth(), copy.GetHeight());
		if (longest > 1024)
		{
			// Integer scaling keeps aspect. Example: 4000×3000 becomes 1024×768.
			copy.Resize(Math.Max(1, copy.GetWidth() * 1024 / longest),
				Math.Max(1, copy.GetHeight() * 1024 / longest), Image.Interpolation.Lanczos);
		}

		return copy;
	}

	/// <summary>Each worker keeps one working buffer per size, so rebaking does not allocate fresh
	/// pixel arrays every time.</summary>
	[ThreadStatic]
	private static Dictionary<int, byte[]>? _buffers;

	private static byte[] BakeBuffer(int size)
	{
		_buffers ??= new Dictionary<int, byte[]>();
		if (!_buffers.TryGetValue(size, out var buffer))
		{
			// Rgba8, four bytes a pixel: a 1024 size holds 4 MiB per worker.
			buffer = new byte[size * size * 4];
			_buffers[size] = buffer;
		}

		return buffer;
	}

	/// <summary>Decoded, unpacked GPU memory: a four-thirds mip chain on four bytes a pixel — so
	/// the budget holds what the device holds.</summary>
	private static long TextureBytes(Image image) =>
		(long)image.GetWidth() * image.GetHeight() * 4 * 4 / 3;

	private static bool IsLive(Entry entry)
	{
		if (entry.Source is not { } source)
		{
			// False once the entry has been dropped or replaced since its job was queued; Pump
			// then disposes the result.
			return Entries.TryGetValue(entry.ArtKey, out var current) && ReferenceEquals(current, entry);
		}

		return TintEntries.TryGetValue((source.Path, entry.Tint), out var live) &&
			ReferenceEquals(live, entry);
	}

	private static long _pumpedFrame = -1;

	private static void Pump(long frame)
	{
		// Pump is reached from several calls per frame but runs once per drawn frame.
		if (_pumpedFrame == frame)
		{
			return;
		}

		_pumpedFrame = frame;
		// Workers read the clock through Interlocked, as they do LastUsedFrame.
		Interlocked.Exchange(ref _clock, frame);
		bool spent = false;
		// At most one new texture is created per frame. Failed, empty and stale results don't
		// count toward that one.
		while (!spent && Finished.TryDequeue(out var job))
		{
			var entry = job.Entry;
			if (job.Generation != _generation || !IsLive(entry))
			{
				job.Image?.Dispose();
				continue;
			}

			if (entry.Source is not null)
			{
				entry.Source.PendingJobs--;
			}

			// Cleared before the failure checks so the entry can queue again.
			entry.BakingSize = 0;
			if (job.Failed)
			{
				entry.Failed = true;
				entry.FailedFrame = frame;
				continue;
			}

			if (job.Image is null)
			{
				continue;
			}

			spent = true;
			var old = entry.Texture;
			entry.Texture = ImageTexture.CreateFromImage(job.Image);
			long bytes = TextureBytes(job.Image);
			job.Image.Dispose();
			// Seed the texture's mean colour before anything draws it.
			PlanetVisual.SeedArtMean(entry.Texture, PlanetVisual.ColorFromAARRGGBB(job.MeanArgb));
			_totalBytes += bytes - entry.Bytes;
			entry.Bytes = bytes;
			entry.ShownSize = job.Size;
			Version++;
			// The old texture is disposed here, which is why TextureFor checks IsInstanceValid on
			// an appearance's last texture.
			old?.Dispose();

			// A larger size is still wanted: step on toward it, at most four times the shown size.
			if (entry.WantedSize > entry.ShownSize)
			{
				// Example: 64 shown with 1024 wanted queues 256, then 1024.
				Enqueue(entry, Math.Min(entry.WantedSize, entry.ShownSize * 4), entry.WantedSize);
			}
		}

		if (_totalBytes > BudgetBytes)
		{
			EnforceBudget(frame);
		}

		// The idle pass runs once every ReleaseCheckFrames, not on every Pump.
		if (frame - _releasedFrame >= ReleaseCheckFrames)
		{
			_releasedFrame = frame;
			ReleaseIdle(frame);
		}
	}

	private static void Release(Entry entry)
	{
		entry.Texture?.Dispose();
		entry.Texture = null;
		_totalBytes -= entry.Bytes;
		entry.Bytes = 0;
		entry.ShownSize = 0;
		Version++;
	}

	private static void ReleaseIdle(long frame)
	{
		List<ulong>? staleArt = null;
		foreach (var entry in Entries.Values)
		{
			if (IdleFor(entry, frame))
			{
				(staleArt ??= new List<ulong>()).Add(entry.ArtKey);
			}
		}

		if (staleArt is not null)
		{
			foreach (ulong key in staleArt)
			{
				Entries.Remove(key);
			}
		}

		List<(string, uint)>? stale = null;
		foreach (var ((path, tint), entry2) in TintEntries)
		{
			if (IdleFor(entry2, frame))
			{
				(stale ??= new List<(string, uint)>()).Add((path, tint));
			}
		}

		if (stale is not null)
		{
			foreach (var key in stale)
			{
				TintEntries.Remove(key);
			}
		}

		foreach (var source in TintSources.Values)
		{
			// Source pixels go after ReleaseAfterFrames without a bake and with none pending. A
			// file source is decoded again by its next bake; any other is read back again by
			// PrepareSource.
			if (source.PendingJobs <= 0 && frame - source.LastBakeFrame >= ReleaseAfterFrames)
			{
				ReleaseSource(source);
			}
		}
	}

	/// <summary>Frees an idle entry's texture and tells the caller whether the entry can be
	/// dropped.</summary>
	private static bool IdleFor(Entry entry, long frame)
	{
		// An entry with a bake in flight is never dropped, so its result still counts as live.
		if (entry.BakingSize > 0)
		{
			return false;
		}

		if (frame - Interlocked.Read(ref entry.LastUsedFrame) < ReleaseAfterFrames)
		{
			return false;
		}

		if (entry.Texture is not null)
		{
			Release(entry);
		}

		// The caller removes it; a later request builds a new entry that starts again at 64.
		return true;
	}

	private static readonly List<Entry> Scratch = new();

	private static void EnforceBudget(long frame)
	{
		long budget = BudgetBytes;
		Scratch.Clear();
		Scratch.AddRange(Entries.Values);
		Scratch.AddRange(TintEntries.Values);
		while (_totalBytes > budget)
		{
			Entry? oldest = null;
			foreach (var entry in Scratch)
			{
				if (entry.Texture is null || entry.BakingSize > 0)
				{
					continue;
				}

				long used = Interlocked.Read(ref entry.LastUsedFrame);
				// InUseFrames 2 spares entries requested this frame or the one before.
				if (frame - used < InUseFrames)
				{
					continue; // drawn this frame or last
				}

				if (oldest is null || used < Interlocked.Read(ref oldest.LastUsedFrame))
				{
					oldest = entry;
				}
			}

			if (oldest is null)
			{
				break; // everything shown is in use: the budget is exceeded rather than thrashed
			}

			Release(oldest);
		}

		if (_totalBytes <= budget)
		{
			Scratch.Clear();
			return;
		}

		// Still over budget with everything left in use: rebake at the wanted size each entry that
		// shows more than it now wants, once its requests have been smaller for a while.
		foreach (var entry in Scratch)
		{
			if (entry.Texture is null || entry.BakingSize > 0 || entry.WantedSize <= 0 ||
				entry.WantedSize >= entry.ShownSize)
			{
				continue;
			}

			if (frame - entry.FullSizeFrame < WantedDecayFrames)
			{
				continue;
			}

			// Priority is the smaller wanted size, so these shrink bakes come after larger work.
			Enqueue(entry, entry.WantedSize, entry.WantedSize);
		}

		Scratch.Clear();
	}
}
