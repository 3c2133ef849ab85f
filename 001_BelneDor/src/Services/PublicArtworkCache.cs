/*
 * Fetches remote artwork by URI and shares one in-flight task per URI. When a directory is given,
 * it also keeps the fetched bytes on disk for 24 hours, in files named by the SHA-256 of the URI.
 * GetAsync hands out the shared task, and ReadOrFetchAsync tries the disk copy before downloading
 * with a 40-second deadline and writing fresh results back. Disk writes run under their own lock,
 * prune stale and excess files, and skip any directory or file that is a reparse point.
 * ReadPreview decodes an embedded resource named with the same hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace BelneDor.Services;

sealed class PublicArtworkCache(HttpClient http, string? directory)
{
	private readonly object _requestsGate = new();
	private readonly object _diskGate = new();
	/// <summary>
	/// In-flight fetches keyed by URI; an entry lives only until its task finishes, so finished
	/// results are not held here.
	/// </summary>
	private readonly Dictionary<Uri, Task<EncodedArtwork>> _requests = new();
	internal static readonly TimeSpan DiskLifetime = TimeSpan.FromHours(24);
	/// <summary>
	/// 64 MiB (67,108,864 bytes), the total WriteDisk keeps the cache files within.
	/// </summary>
	private const long MaximumDiskBytes = 64L << 20;
	private const int MaximumDiskEntries = 160;
	internal Task<EncodedArtwork> GetAsync(Uri uri)
	{
		lock (_requestsGate)
		{
			if (_requests.TryGetValue(uri, out var existing))
				return existing;
			// The gate is held across Task.Run and Add because the task's finally takes the same
			// gate, so its Remove cannot run before the entry exists, even if the fetch ends at
			// once.
			var request = Task.Run(() => ReadOrFetchAsync(uri));
			_requests.Add(uri, request);
			return request;
		}
	}
	private async Task<EncodedArtwork> ReadOrFetchAsync(Uri uri)
	{
		try
		{
			// With no directory the call goes straight to the network and nothing is written.
			var path = directory is null ? null : Path.Combine(directory, NameFor(uri) + ".cache");
			if (path is not null && IsSafeDirectoryPath(directory!))
			{
				var cached = ReadDisk(path);
				if (cached is not null)
					return cached;
			}

			using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(40));
			var artwork = await GameArtworkImageSourceConverter.FetchAsync(http, uri, deadline.Token).ConfigureAwait(false);
			// Only artwork carrying a FreshUntil value is stored; decoding first means a decode
			// exception ends the call before anything reaches disk.
			if (path is not null && artwork.FreshUntil is not null)
			{
				GameArtworkImageSourceConverter.Decode(artwork.Bytes);
				WriteDisk(path, artwork.Bytes);
			}
			return artwork;
		}
		finally
		{
			lock (_requestsGate) _requests.Remove(uri);
		}
	}
	internal static BitmapSource? ReadPreview(Uri uri, int width)
	{
		try
		{
			using var stream = typeof(PublicArtworkCache).Assembly
				.GetManifestResourceStream("BelneDor.ArtworkPreviews." + NameFor(uri) + ".img");
			return stream is null ? null : GameArtworkImageSourceConverter.Decode(stream, width);
		}
		catch (Exception error) when (IsImageReadFailure(error)) { return null; }
	}
	private static EncodedArtwork? ReadDisk(string path)
	{
		try
		{
			var info = new FileInfo(path);
			if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
				return null;
			// A file written at 10:00 UTC is served until 10:00 UTC the next day, then treated as
			// a miss.
			var freshUntil = new DateTimeOffset(info.LastWriteTimeUtc.Add(DiskLifetime));
			if (freshUntil <= DateTimeOffset.UtcNow) return null;
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
				FileShare.Read | FileShare.Delete);
			// Empty files and files over 5 MiB (5,242,880 bytes) count as misses.
			if (stream.Length is < 1 or > 5 << 20) return null;
			var bytes = new byte[(int)stream.Length];
			stream.ReadExactly(bytes);
			// Decoding once here turns an unreadable file into a miss instead of returning it.
			GameArtworkImageSourceConverter.Decode(bytes);
			return new EncodedArtwork(bytes, freshUntil);
		}
		catch (Exception error) when (IsImageReadFailure(error)) { return null; }
	}
	private void WriteDisk(string path, byte[] bytes)
	{
		lock (_diskGate)
		{
			// Bytes go to a uniquely named temporary file and are then moved over the target, so
			// readers never open a half-written cache file.
			var temporary = path + "." + Guid.NewGuid().ToString("N") + ".writing";
			var complete = false;
			try
			{
				if (!IsSafeDirectoryPath(directory!)) return;
				Directory.CreateDirectory(directory!);
				// Checked again after CreateDirectory, which may have created path levels that
				// must not be reparse points.
				if (!IsSafeDirectoryPath(directory!)) return;
				var staleBefore = DateTime.UtcNow - DiskLifetime;
				var entries = new List<FileInfo>();
				long totalBytes = 0;
				foreach (var entry in new DirectoryInfo(directory!).EnumerateFiles("*.cache"))
				{
					// Only names of 70 characters are touched, meaning 64 lowercase hex digits
					// plus ".cache".
					if (entry.Name.Length != 70 || !IsCacheFileName(entry.Name) ||
						entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
					if (entry.LastWriteTimeUtc <= staleBefore)
						entry.Delete();
					else if (!string.Equals(entry.FullName, path, StringComparison.OrdinalIgnoreCase))
					{
						// The target itself is left out of the totals because the move below
						// replaces it.
						entries.Add(entry);
						totalBytes += entry.Length;
					}
				}
				var entryCount = entries.Count;
				// Files are removed oldest first until fewer than 160 remain and the new bytes
				// fit. With 160 files present, at least one goes even when space allows.
				foreach (var entry in entries.OrderBy(static entry => entry.LastWriteTimeUtc))
				{
					if (entryCount < MaximumDiskEntries && totalBytes + bytes.Length <= MaximumDiskBytes)
						break;
					var length = entry.Length;
					entry.Delete();
					totalBytes -= length;
					entryCount--;
				}
				if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) return;
				using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
				{
					// Set once the temporary file exists, so the finally block deletes only a file
					// this call created.
					complete = true;
					stream.Write(bytes);
				}
				File.Move(temporary, path, overwrite: true);
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
			finally
			{
				try { if (complete && IsSafeDirectoryPath(directory!) && File.Exists(temporary) &&
					!File.GetAttributes(temporary).HasFlag(FileAttributes.ReparsePoint)) File.Delete(temporary); }
				catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
			}
		}
	}
	/// <summary>
	/// Walks from the path up through every parent and rejects it if any existing level is a
	/// reparse point. Failure to inspect a level counts as a rejection.
	/// </summary>
	private static bool IsSafeDirectoryPath(string path)
	{
		try
		{
			for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
				if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
					return false;
			return true;
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
	}
	private static bool IsCacheFileName(string name) =>
		name.AsSpan(0, 64).IndexOfAnyExcept("0123456789abcdef".AsSpan()) < 0;
	private static bool IsImageReadFailure(Exception error) => error is IOException or UnauthorizedAccessException or
		NotSupportedException or ArgumentException or FileFormatException or InvalidOperationException;
	/// <summary>
	/// Always 64 lowercase hex characters, the form IsCacheFileName and the 70-character check
	/// expect.
	/// </summary>
	private static string NameFor(Uri uri) => Convert.ToHexStringLower(
		SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)));
}
