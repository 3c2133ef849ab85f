/*
 * Keeps a queue, on disk and per owner, of chat messages waiting to be sent. Each message is a
 * protected JSON request file, plus a blob of individually protected chunks when it has an
 * attachment. SaveAsync prunes expired entries, checks count and size limits across all owners,
 * then writes both files while holding an exclusive lock file. Load returns the owner's unexpired
 * requests. MaterializeAsync checks the caller's request against the stored one and decrypts the
 * blob into a temporary file that its lease deletes. Remove deletes a request and its blob, and
 * file reads first check the path and its ancestors for reparse points.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelneDor.Services.Api;
using BelneDor.Services;

namespace BelneDor.Services.Social;

internal sealed class ChatSendOutbox
{
	/// <summary>
	/// SaveAsync applies this cap to .request files across all owner directories, while Load
	/// applies it to one owner's directory.
	/// </summary>
	internal const int MaximumCount = 32;
	/// <summary>
	/// Byte cap on everything stored under the root at save time; the total cap below is double
	/// this, leaving room for materialized copies next to the blobs.
	/// </summary>
	internal const long MaximumStoredBytes = 132 * 1024 * 1024;
	internal const long MaximumTotalBytes = 264 * 1024 * 1024;
	internal static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);
	private const int ChunkBytes = 1024 * 1024;
	private readonly string _root;
	private readonly ILauncherSecretProtector _protector;
	private readonly Func<DateTimeOffset> _clock;

	/// <summary>
	/// Every argument is optional and falls back to the product data directory, the DPAPI-backed
	/// protector and UTC now.
	/// </summary>
	internal ChatSendOutbox(string? root = null, ILauncherSecretProtector? protector = null, Func<DateTimeOffset>? clock = null)
	{
		_root = Path.GetFullPath(root ?? Path.Combine(ProductPaths.DataDirectory, "ChatOutbox"));
		_protector = protector ?? new OutboxProtector();
		_clock = clock ?? (() => DateTimeOffset.UtcNow);
	}
	/// <summary>
	/// Returns the owner's requests oldest first, leaving out any dated in the future or older than
	/// Lifetime; those files are kept, not deleted. A missing directory gives an empty list, and
	/// more than MaximumCount files throws.
	/// </summary>
	internal IReadOnlyList<ChatOutgoingRequest> Load(Guid owner)
	{
		ValidateOwner(owner);
		var directory = OwnerDirectory(owner);
		if (!Directory.Exists(directory))
		{
			return [];
		}
		CheckDirectory(directory);
		var files = Directory.GetFiles(directory, "*.request");
		if (files.Length > MaximumCount)
		{
			throw Error();
		}
		var result = new List<ChatOutgoingRequest>();
		foreach (var file in files)
		{
			var request = Read(file, owner);
			if (request.CreatedAt <= _clock() && _clock() - request.CreatedAt <= Lifetime)
			{
				result.Add(request);
			}
		}
		return result.OrderBy(r => r.CreatedAt).ToArray();
	}
	/// <summary>
	/// Runs on a worker thread and returns the saved request. Any failure deletes whichever of the
	/// blob and request files this call created, so a half-written message is not left behind.
	/// </summary>
	internal async Task<ChatOutgoingRequest> SaveAsync(Guid owner, Guid conversation, string kind, string body, string? filePath = null, string? pack = null, string? sticker = null, int? duration = null, int[]? waveform = null, CancellationToken cancellationToken = default)
	{
		ValidateOwner(owner);
		return await Task.Run(() =>
		{
			cancellationToken.ThrowIfCancellationRequested();
			Prepare(owner);
			using var lease = Lease();
			// Pruning happens under the lock, so the count and size checks below see the state
			// after removal.
			CleanupExpired(owner);
			var existing = BoundedFiles();
			if (existing.Count(f => f.Extension == ".request") >= MaximumCount)
			{
				throw new LauncherApiException("chat_outbox_full");
			}
			var id = Guid.NewGuid();
			var requestPath = FilePath(owner, id, ".request");
			var blobPath = FilePath(owner, id, ".blob");
			bool blobCreated = false, requestCreated = false;
			try
			{
				long size = 0;
				string? digest = null;
				string? name = null, mime = null;
				if (filePath != null)
				{
					using var source = new FileStream(Path.GetFullPath(filePath), FileMode.Open, FileAccess.Read, FileShare.Read);
					size = source.Length;
					name = Path.GetFileName(filePath);
					mime = ChatOutgoingRequest.MimeForFile(kind, name);
					if (size < 1 || size > ChatOutgoingRequest.MaximumBytes(kind))
					{
						throw new LauncherApiException("invalid_chat_media");
					}
					// Sums the files of every owner, then adds the new file's size and one spare
					// chunk.
					if (existing.Sum(f => f.Length) + size + ChunkBytes > MaximumStoredBytes)
					{
						throw new LauncherApiException("chat_outbox_full");
					}
					// CreateNew fails rather than overwrite, and the flag is set only after
					// creation, so the catch never deletes a file it did not make.
					using var output = new FileStream(blobPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
					blobCreated = true;
					CurrentUserAcl.ApplyToFile(blobPath);
					using var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);
					using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
					// Blob layout is an Int32 length followed by the protected bytes for each
					// chunk. Each chunk protects Context plus up to 1 MiB of data, so a 2.5 MiB
					// file becomes chunks 0, 1 and 2 of 1, 1 and 0.5 MiB.
					var plain = new byte[ChunkBytes];
					long position = 0;
					int index = 0;
					try
					{
						while (position < size)
						{
							cancellationToken.ThrowIfCancellationRequested();
							int read = (int)Math.Min(plain.Length, size - position);
							source.ReadExactly(plain.AsSpan(0, read));
							hash.AppendData(plain, 0, read);
							var context = Context(owner, id, index, plain.AsSpan(0, read));
							byte[] protectedChunk;
							try { protectedChunk = _protector.Protect(context); }
							finally { Array.Clear(context); }
							try
							{
								writer.Write(protectedChunk.Length);
								writer.Write(protectedChunk);
							}
							finally { Array.Clear(protectedChunk); }
							position += read;
							index++;
						}
						// A byte left after the length read at open means the attachment grew
						// while it was being copied.
						if (source.ReadByte() != -1)
						{
							throw new LauncherApiException("attachment_changed");
						}
						// The lowercase hex SHA-256 of the plain bytes is stored in the request,
						// and MaterializeAsync compares its own result against it.
						digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
						writer.Flush();
						output.Flush(true);
					}
					finally { Array.Clear(plain); }
				}
				var request = new ChatOutgoingRequest(owner, id, conversation, _clock(), kind, body.Trim(), pack, sticker, name, mime, size, digest, duration, waveform?.ToArray());
				request.Validate();
				var plainRequest = JsonSerializer.SerializeToUtf8Bytes(request);
				byte[] protectedRequest;
				try { protectedRequest = _protector.Protect(plainRequest); }
				finally { Array.Clear(plainRequest); }
				try
				{
					// Read opens request files only up to 64 KiB, so a larger one would be
					// unreadable later.
					if (protectedRequest.Length > 64 * 1024) throw Error();
					using var requestFile = new FileStream(requestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
					requestCreated = true;
					CurrentUserAcl.ApplyToFile(requestPath);
					requestFile.Write(protectedRequest);
					requestFile.Flush(true);
				}
				finally { Array.Clear(protectedRequest); }
				return request;
			}
			catch
			{
				if (blobCreated) File.Delete(blobPath);
				if (requestCreated) File.Delete(requestPath);
				throw;
			}
		}, cancellationToken).ConfigureAwait(false);
	}
	/// <summary>
	/// The caller's request must be unexpired and serialize to exactly the same JSON as the stored
	/// copy. For an attachment it writes a new file named after the request with a random .send-
	/// suffix, and returns a lease that deletes that file.
	/// </summary>
	internal async Task<OutboxPayloadLease> MaterializeAsync(ChatOutgoingRequest request, CancellationToken token)
	{
		request.Validate();
		if (request.CreatedAt > _clock() || _clock() - request.CreatedAt > Lifetime)
		{
			throw new LauncherApiException("chat_outbox_expired");
		}
		return await Task.Run(() =>
		{
			CheckDirectory(OwnerDirectory(request.OwnerId));
			var persisted = Read(FilePath(request.OwnerId, request.RequestId, ".request"), request.OwnerId);
			if (JsonSerializer.Serialize(persisted) != JsonSerializer.Serialize(request))
			{
				throw Error();
			}
			if (!request.HasFile)
			{
				return new OutboxPayloadLease(null);
			}
			var materialized = FilePath(request.OwnerId, request.RequestId, ".send-" + Guid.NewGuid().ToString("N"));
			bool created = false;
			try
			{
				using var blob = OpenRead(FilePath(request.OwnerId, request.RequestId, ".blob"), request.SizeBytes + ChunkBytes);
				using var reader = new BinaryReader(blob, Encoding.UTF8, leaveOpen: true);
				FileStream output;
				// The lock covers only the size check and the file's creation; decryption runs
				// after the lock is released.
				using (Lease())
				{
					// The total cap is checked against every file present, including earlier
					// .send- copies.
					if (BoundedFiles().Sum(f => f.Length) + request.SizeBytes > MaximumTotalBytes) throw new LauncherApiException("chat_outbox_full");
					output = new FileStream(materialized, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
					created = true;
					CurrentUserAcl.ApplyToFile(materialized);
					// Sets the final size before writing.
					output.SetLength(request.SizeBytes);
					output.Position = 0;
				}
				using (output)
				using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
				{
					long copied = 0;
					int index = 0;
					while (copied < request.SizeBytes)
					{
						token.ThrowIfCancellationRequested();
						int length = reader.ReadInt32();
						// The cap allows the protector's overhead and the context prefix on top of
						// a full chunk.
						if (length < 1 || length > ChunkBytes + 64 * 1024) throw Error();
						var protectedChunk = reader.ReadBytes(length);
						if (protectedChunk.Length != length) throw Error();
						byte[] plain;
						try { plain = _protector.Unprotect(protectedChunk); }
						finally { Array.Clear(protectedChunk); }
						try
						{
							var context = Context(request.OwnerId, request.RequestId, index);
							// Every chunk is full except the last: for 2.5 MiB, copied is 2 MiB at
							// index 2, so 0.5 MiB is expected.
							int expected = (int)Math.Min(ChunkBytes, request.SizeBytes - copied);
							// The decrypted prefix must equal the context for this owner, request
							// and index, so a chunk moved to another position or request is
							// rejected.
							if (plain.Length != context.Length + expected ||
								!CryptographicOperations.FixedTimeEquals(plain.AsSpan(0, context.Length), context))
							{
								throw Error();
							}
							output.Write(plain.AsSpan(context.Length));
							hash.AppendData(plain.AsSpan(context.Length));
							copied += expected;
							index++;
						}
						finally { Array.Clear(plain); }
					}
					// Trailing bytes in the blob or a hash mismatch with the stored digest reject
					// the whole payload.
					if (blob.ReadByte() != -1 || Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != request.Sha256)
					{
						throw Error();
					}
					output.Flush(true);
					return new OutboxPayloadLease(materialized);
				}
			}
			catch
			{
				if (created) File.Delete(materialized);
				throw;
			}
		}, token).ConfigureAwait(false);
	}
	/// <summary>
	/// Parses and validates the request before deleting, so a file whose owner or name does not
	/// match throws instead of being removed.
	/// </summary>
	internal void Remove(Guid owner, Guid id)
	{
		ValidateOwner(owner);
		if (!Directory.Exists(OwnerDirectory(owner)))
		{
			return;
		}
		CheckDirectory(OwnerDirectory(owner));
		using var lease = Lease();
		var request = FilePath(owner, id, ".request");
		if (!File.Exists(request)) return;
		Read(request, owner);
		File.Delete(request);
		File.Delete(FilePath(owner, id, ".blob"));
	}
	/// <summary>
	/// Deletes requests past Lifetime and their blobs. It also deletes .send- copies older than one
	/// hour and blobs with no request once they are older than Lifetime.
	/// </summary>
	private void CleanupExpired(Guid owner)
	{
		foreach (var file in Directory.GetFiles(OwnerDirectory(owner), "*.request"))
		{
			var request = Read(file, owner);
			if (request.CreatedAt <= _clock() && _clock() - request.CreatedAt > Lifetime)
			{
				File.Delete(file);
				File.Delete(FilePath(owner, request.RequestId, ".blob"));
			}
		}
		foreach (var file in Directory.GetFiles(OwnerDirectory(owner)))
		{
			var name = Path.GetFileName(file);
			// A .send- name is 32 hex digits, ".send-", and 32 more, 70 characters in all; the
			// offset MaximumCount equals the 32-digit prefix length.
			bool send = name.Length == 70 &&
				name.AsSpan(MaximumCount, 6).SequenceEqual(".send-") &&
				Guid.TryParseExact(name[38..], "N", out _);
			// An orphan blob name is 32 hex digits plus ".blob", 37 characters, and has no
			// matching .request file.
			bool orphan = name.Length == 37 && name.EndsWith(".blob", StringComparison.Ordinal) &&
				!File.Exists(file[..^5] + ".request");
			if (name.Length >= MaximumCount && Guid.TryParseExact(name[..MaximumCount], "N", out _) && (send || orphan))
			{
				if (_clock() - File.GetLastWriteTimeUtc(file) > (send ? TimeSpan.FromHours(1) : Lifetime))
				{
					CheckFile(file);
					File.Delete(file);
				}
			}
		}
	}
	/// <summary>
	/// Lists files across all owner directories, throwing if there are more than 64 directories,
	/// any directory name is not a GUID, or there are more than 128 files.
	/// </summary>
	private FileInfo[] BoundedFiles()
	{
		var directories = Directory.GetDirectories(_root);
		if (directories.Length > MaximumCount * 2) throw Error();
		var files = new List<FileInfo>();
		foreach (var directory in directories)
		{
			if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _)) throw Error();
			CheckDirectory(directory);
			var children = Directory.GetFiles(directory);
			if (children.Length > MaximumCount * 4) throw Error();
			foreach (var file in children)
			{
				CheckFile(file);
				files.Add(new FileInfo(file));
				if (files.Count > MaximumCount * 4) throw Error();
			}
		}
		return [.. files];
	}
	/// <summary>
	/// Reads at most 64 KiB, unprotects it and deserializes it. The owner and the file name must
	/// match the request's OwnerId and RequestId.
	/// </summary>
	private ChatOutgoingRequest Read(string path, Guid owner)
	{
		using var input = OpenRead(path, 64 * 1024);
		var wrapped = new byte[input.Length];
		input.ReadExactly(wrapped);
		byte[] plain;
		try { plain = _protector.Unprotect(wrapped); }
		finally { Array.Clear(wrapped); }
		try
		{
			var request = JsonSerializer.Deserialize<ChatOutgoingRequest>(plain) ?? throw Error();
			request.Validate();
			if (request.OwnerId != owner || Path.GetFileName(path) != request.RequestId.ToString("N") + ".request")
			{
				throw Error();
			}
			return request;
		}
		finally { Array.Clear(plain); }
	}
	/// <summary>
	/// Empty files and files over the given maximum are rejected, and the stream is disposed first.
	/// </summary>
	private FileStream OpenRead(string path, long maximum)
	{
		CheckFile(path);
		var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		if (stream.Length < 1 || stream.Length > maximum)
		{
			stream.Dispose();
			throw Error();
		}
		return stream;
	}
	/// <summary>
	/// Checks the root's parent before creating anything. It creates the root and owner directories
	/// and applies the current-user ACL to each.
	/// </summary>
	private void Prepare(Guid owner)
	{
		CheckDirectory(Path.GetDirectoryName(_root)!);
		Directory.CreateDirectory(_root);
		CheckDirectory(_root);
		CurrentUserAcl.ApplyToDirectory(_root);
		Directory.CreateDirectory(OwnerDirectory(owner));
		CheckDirectory(OwnerDirectory(owner));
		CurrentUserAcl.ApplyToDirectory(OwnerDirectory(owner));
	}
	/// <summary>
	/// Returns an exclusive handle on outbox.lock; disposing it releases the lock for other savers,
	/// removers and materializers.
	/// </summary>
	private FileStream Lease()
	{
		CheckDirectory(_root);
		var path = Path.Combine(_root, "outbox.lock");
		if (File.Exists(path))
		{
			CheckFile(path);
		}
		FileStream stream;
		while (true)
		{
			try
			{
				stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				break;
			}
			catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32)
			{
				// Another holder has the lock file open; wait until it is released.
				Thread.Sleep(50);
			}
		}
		CurrentUserAcl.ApplyToFile(path);
		return stream;
	}
	private string OwnerDirectory(Guid owner) => Path.Combine(_root, owner.ToString("N"));
	/// <summary>
	/// Rejects an empty owner or id, so every generated name has a 32-digit prefix.
	/// </summary>
	private string FilePath(Guid owner, Guid id, string extension)
	{
		ValidateOwner(owner);
		if (id == Guid.Empty) throw Error();
		return Path.Combine(OwnerDirectory(owner), id.ToString("N") + extension);
	}
	/// <summary>
	/// Builds an ASCII prefix with owner, id and chunk index, followed by the chunk bytes; called
	/// without bytes, it gives the prefix alone for comparison.
	/// </summary>
	private static byte[] Context(Guid owner, Guid id, int index, ReadOnlySpan<byte> bytes = default)
	{
		var prefix = Encoding.ASCII.GetBytes($"PSPLAY-CHAT-OUTBOX-1|{owner:N}|{id:N}|{index}|");
		var result = new byte[prefix.Length + bytes.Length];
		prefix.CopyTo(result, 0);
		bytes.CopyTo(result.AsSpan(prefix.Length));
		return result;
	}
	/// <summary>
	/// Walks from the directory up to the drive root and throws on any existing ancestor that is a
	/// reparse point.
	/// </summary>
	private static void CheckDirectory(string directory)
	{
		for (var node = new DirectoryInfo(directory); node != null; node = node.Parent)
		{
			if (node.Exists && (node.Attributes & FileAttributes.ReparsePoint) != 0)
			{
				throw Error();
			}
		}
	}
	private static void CheckFile(string path)
	{
		CheckDirectory(Path.GetDirectoryName(path)!);
		if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw Error();
	}
	private static void ValidateOwner(Guid owner)
	{
		if (owner == Guid.Empty) throw Error();
	}
	private static LauncherApiException Error() => new("chat_outbox_invalid");

	private sealed class OutboxProtector : ILauncherSecretProtector
	{
		public byte[] Protect(byte[] b) => DpapiCurrentUserProtector.Protect(b, "PS Play pending chat, current user");
		public byte[] Unprotect(byte[] b) => DpapiCurrentUserProtector.Unprotect(b);
	}
}

/// <summary>
/// Holds the path of a materialized attachment, or null when there is none; Dispose deletes it and
/// ignores any failure.
/// </summary>
internal sealed class OutboxPayloadLease(string? path) : IDisposable
{
	internal string? Path { get; } = path;

	public void Dispose()
	{
		if (Path != null)
		{
			try { File.Delete(Path); } catch { }
		}
	}
}
