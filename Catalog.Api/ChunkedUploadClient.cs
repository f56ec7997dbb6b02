/*
 * Uploads a stream with content-addressed deduplication. It splits the data into fixed 10 MiB
 * chunks, hashes each chunk with SHA-512, and hashes the ordered list of chunk hashes into one
 * root. It then posts the root and the hash list to the prepare-or-complete endpoint. If the
 * server already holds the file, the upload ends there; otherwise only the chunks the server lists
 * as missing are sent with PUT, and the same post is repeated to finish. Chunk bytes are re-read
 * from a seekable source, or kept in memory during hashing for a non-seekable one.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Catalog.Api;

/// <summary>
/// Client for Prepare-or-Complete Upload protocol.
/// Handles deduplication by first checking if upload is needed before sending chunks.
/// </summary>
public class ChunkedUploadClient
{
    /// <summary>
    /// 10 MiB, or 10,485,760 bytes. A 25 MiB input gives chunks of 10, 10 and 5 MiB; only the last
    /// chunk can be shorter.
    /// </summary>
    private const int ChunkSize = ChunkedUploadConstants.ChunkSize;
    private const string UploadsPath = "uploads/blobs";
    private const string ChunksPath = "uploads/chunks";

    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a new instance of <see cref="ChunkedUploadClient"/>.
    /// </summary>
    public ChunkedUploadClient(HttpClient httpClient, ILogger? logger = null)
    {
        _httpClient = httpClient;
        _baseUrl = httpClient.BaseAddress?.ToString().TrimEnd('/') + "/";
        // Falls back to NullLogger so the logging calls below never need a null check.
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Uploads a stream in chunks with deduplication support.
    /// </summary>
    public async Task<ChunkedUploadResult> UploadStreamAsync(
        Stream stream,
        long totalSize,
        Action<ChunkedUploadProgress>? onProgress = null,
        bool analyze = false,
        CancellationToken cancellationToken = default)
    {
        // Phase 1: Compute all chunk hashes and merkle root
        ReportProgress(onProgress, UploadPhase.Hashing, 0, 0, 0, totalSize, 0);
        // Chunk offsets count from where the stream stands now, which need not be its start.
        var streamStart = stream.CanSeek ? stream.Position : 0;
        // The stream is read once from end to end here. For a non-seekable stream tempChunkData
        // then holds every chunk's bytes; for a seekable stream it is null and chunks are read
        // again later.
        var (chunkInfos, merkleRoot, tempChunkData) = await ComputeChunkHashesAsync(
            stream, totalSize,
            (pct, total) => ReportProgress(onProgress, UploadPhase.Hashing, pct, total, 0, totalSize, 0),
            cancellationToken);

        // The same ordered array goes to both prepare-or-complete calls, so the server sees an
        // identical request each time.
        var chunkHashes = chunkInfos.Select(c => c.Hash).ToArray();
        ReportProgress(onProgress, UploadPhase.Checking,
            100, chunkInfos.Count, 0, totalSize, 0);

        // Phase 2: Prepare - check if upload is needed
        var prepareResponse = await PrepareOrCompleteAsync(merkleRoot, chunkHashes, analyze, cancellationToken);

        // If already complete, deduplication happened - we're done immediately
        if (prepareResponse.Status == "complete")
        {
            // A "complete" status on the first call means the server already has a file with this
            // root, so no chunk is sent. FileId is taken as non-null without a check.
            _logger.LogInformation("File already uploaded (dedup): {MerkleRoot}", merkleRoot);
            ReportProgress(onProgress, UploadPhase.Completing,
                100, chunkInfos.Count, chunkInfos.Count, totalSize, totalSize);

            // Clear temp data for consistency (though not strictly needed as we're done)
            tempChunkData?.Clear();

            // Size falls back to the caller's totalSize when the server leaves it out.
            return new ChunkedUploadResult
            {
                FileId = prepareResponse.FileId!,
                Size = prepareResponse.Size ?? totalSize,
                Metadata = prepareResponse.Metadata
            };
        }

        // Phase 3: Upload missing chunks
        var missingSet = new HashSet<string>(prepareResponse.MissingChunks ?? Array.Empty<string>());
        // Chunks the server did not list as missing count as already uploaded, so progress starts
        // above zero. For example, with 3 chunks and 1 missing, the count starts at 2.
        var uploadedCount = chunkInfos.Count - missingSet.Count;
        // Adds up the byte lengths (End minus Start) of the chunks the server already has.
        var uploadedBytes = chunkInfos.Where(c => !missingSet.Contains(c.Hash)).Sum(c => c.End - c.Start);

        _logger.LogInformation(
            "Uploading {MissingCount} missing chunks out of {TotalCount}",
            missingSet.Count, chunkInfos.Count);

        // Index i lines up with tempChunkData because hashing appended exactly one buffer per
        // chunk, in the same order.
        for (var i = 0; i < chunkInfos.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var chunkInfo = chunkInfos[i];

            // Removing the hash sends a chunk that the file holds more than once only the first time.
            if (missingSet.Remove(chunkInfo.Hash))
            {
                // Get chunk data: either from replayable stream or temp buffer
                byte[] chunkData;
                if (tempChunkData != null)
                {
                    // Non-seekable stream: use buffered temp data
                    chunkData = tempChunkData[i];
                }
                else
                {
                    // tempChunkData is null only when the stream reported CanSeek during hashing,
                    // so this throws if that answer has since changed.
                    if (!stream.CanSeek)
                        throw new InvalidOperationException("Stream is not seekable and chunk data was not buffered");

                    // Seekable stream: read directly from source
                    stream.Seek(streamStart + chunkInfo.Start, SeekOrigin.Begin);
                    // The length comes from the recorded offsets, so the final short chunk gets a
                    // buffer of its own size.
                    chunkData = new byte[chunkInfo.End - chunkInfo.Start];
                    var bytesRead = await ReadExactlyAsync(stream, chunkData, chunkData.Length, cancellationToken);
                    // A short read means the source no longer matches what was hashed, and sending
                    // it would upload bytes under the wrong hash.
                    if (bytesRead != chunkData.Length)
                        throw new InvalidOperationException($"Failed to read chunk {i}: expected {chunkData.Length} bytes, got {bytesRead}");
                }

                // Chunks go one at a time, in order. A failed PUT throws out of the loop, and
                // there is no retry.
                await UploadChunkAsync(chunkInfo.Hash, chunkData, cancellationToken);
                uploadedCount++;
                uploadedBytes += chunkData.Length;

                // Progress counts chunks, not bytes. With 1 of 3 chunks already present, uploading
                // one more reports 2 / 3 × 100 ≈ 66.7.
                ReportProgress(onProgress, UploadPhase.Uploading,
                    (uploadedCount / (double)chunkInfos.Count) * 100,
                    chunkInfos.Count, uploadedCount,
                    totalSize, uploadedBytes);
            }
        }

        // Phase 4: Complete - triggers assembly
        ReportProgress(onProgress, UploadPhase.Completing,
            100, chunkInfos.Count, chunkInfos.Count, totalSize, totalSize);

        // The same request as the prepare step. With every chunk now sent, the server is expected
        // to assemble the file and answer "complete".
        var completeResponse = await PrepareOrCompleteAsync(merkleRoot, chunkHashes, analyze, cancellationToken);

        // Any other status means the server still lacks chunks. This throws rather than running
        // another upload pass.
        if (completeResponse.Status != "complete")
            throw new InvalidOperationException("Upload failed: server reports missing chunks after upload");

        _logger.LogInformation(
            "Upload complete: {MerkleRoot}, size: {Size}",
            merkleRoot, completeResponse.Size);

        // Clear temp data to free memory (though not strictly needed - data will be GC'd)
        tempChunkData?.Clear();

        return new ChunkedUploadResult
        {
            FileId = completeResponse.FileId!,
            Size = completeResponse.Size ?? totalSize,
            Metadata = completeResponse.Metadata
        };
    }

    /// <summary>
    /// Computes SHA-512 hash of data and returns lowercase hex string.
    /// </summary>
    private static string ComputeSha512(byte[] data)
    {
        var hash = SHA512.HashData(data);
        // SHA-512 gives 64 bytes, so the result is always 128 lowercase hex characters.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Computes Merkle root from ordered list of chunk hashes.
    /// Format: join with ":" then compute SHA-512.
    /// </summary>
    private static string ComputeMerkleRoot(IEnumerable<string> chunkHashes)
    {
        // This is a single hash over the hashes joined by ":" in chunk order, not a tree.
        // Reordering the chunks, or changing one, changes the root.
        var concatenated = string.Join(":", chunkHashes);
        return ComputeSha512(Encoding.UTF8.GetBytes(concatenated));
    }

    /// <summary>
    /// Computes hashes for all chunks and returns Merkle root.
    /// If stream is not seekable, reads all chunks into memory to avoid reading the stream twice.
    /// </summary>
    private async Task<(List<ChunkInfo> ChunkInfos, string MerkleRoot, List<byte[]>? TempChunkData)> ComputeChunkHashesAsync(
        Stream stream,
        long totalSize,
        Action<double, int>? onProgress,
        CancellationToken cancellationToken)
    {
        // Used only for the progress percentage. For example, 25 MiB / 10 MiB = 2.5 rounds up to 3
        // chunks.
        var totalChunks = (int)Math.Ceiling(totalSize / (double)ChunkSize);
        var chunkInfos = new List<ChunkInfo>();
        var hashes = new List<string>();
        // Buffering is decided once, from CanSeek, before anything is read.
        List<byte[]>? tempChunkData = stream.CanSeek ? null : new List<byte[]>();

        // One ChunkSize buffer is reused for every chunk, so up to 10 MiB is held regardless of
        // file size.
        var buffer = new byte[ChunkSize];
        var chunkIndex = 0;
        long position = 0;

        // The loop is bounded by the caller's totalSize, not by the stream. Extra bytes beyond it
        // are never read, and a stream that ends early stops the loop at its first empty read.
        while (position < totalSize)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var start = position;
            // For example, 25 MiB total at position 20 MiB gives toRead of 5 MiB.
            var toRead = (int)Math.Min(ChunkSize, totalSize - position);

            var bytesRead = await ReadExactlyAsync(stream, buffer, toRead, cancellationToken);
            if (bytesRead == 0)
                break;

            var chunkData = new ArraySegment<byte>(buffer, 0, bytesRead);
            // ToArray copies only the filled part, so the hash covers exactly bytesRead bytes and
            // not stale data from an earlier chunk.
            var hash = ComputeSha512(chunkData.ToArray());

            chunkInfos.Add(new ChunkInfo
            {
                Index = chunkIndex,
                Hash = hash,
                Start = start,
                End = start + bytesRead
            });
            hashes.Add(hash);

            // Store chunk data in temp list if stream is not seekable
            if (tempChunkData != null)
            {
                // A copy is needed because the shared buffer is overwritten on the next pass.
                var chunkCopy = new byte[bytesRead];
                Array.Copy(buffer, chunkCopy, bytesRead);
                tempChunkData.Add(chunkCopy);
            }

            position += bytesRead;
            chunkIndex++;

            // If the stream ends early, the last report stays below 100.
            onProgress?.Invoke((chunkIndex / (double)totalChunks) * 100, totalChunks);
        }

        var merkleRoot = ComputeMerkleRoot(hashes);
        return (chunkInfos, merkleRoot, tempChunkData);
    }

    /// <summary>
    /// Reads exactly the specified number of bytes from stream.
    /// </summary>
    private static async Task<int> ReadExactlyAsync(Stream stream, byte[] buffer, int count, CancellationToken cancellationToken)
    {
        int totalRead = 0;
        // ReadAsync may return fewer bytes than asked. This keeps reading into the rest of the
        // slice until count is reached or a zero read marks the end, and returns the total so
        // callers can detect a short read.
        while (totalRead < count)
        {
            var bytesRead = await stream.ReadAsync(buffer.AsMemory(totalRead, count - totalRead), cancellationToken);
            if (bytesRead == 0)
                break;
            totalRead += bytesRead;
        }
        return totalRead;
    }

    /// <summary>
    /// Calls prepare-or-complete endpoint.
    /// </summary>
    private async Task<PrepareOrCompleteResponse> PrepareOrCompleteAsync(
        string merkleRoot,
        string[] chunkHashes,
        bool analyze,
        CancellationToken cancellationToken)
    {
        // The root hash is part of the URL path; the chunk list travels in the body.
        var url = _baseUrl + $"{UploadsPath}/{merkleRoot}";
        var request = new
        {
            chunks = chunkHashes,
            analyze = analyze
        };

        // This call does not pass CatalogJsonOptions, so it uses PostAsJsonAsync's web defaults.
        // The response fields are matched through the JsonPropertyName attributes.
        var response = await _httpClient.PostAsJsonAsync(url, request, cancellationToken);
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<PrepareOrCompleteResponse>(cancellationToken);
        // A literal JSON null body deserializes to null and is turned into an exception.
        return result ?? throw new InvalidOperationException("Invalid response from server");
    }

    /// <summary>
    /// Uploads a single chunk.
    /// </summary>
    private async Task UploadChunkAsync(string hash, byte[] data, CancellationToken cancellationToken)
    {
        var url = _baseUrl + $"{ChunksPath}/{hash}";
        var content = new ByteArrayContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        try
        {
            var response = await _httpClient.PutAsync(url, content, cancellationToken);

            // On failure the response body is read and included, with the status code, in the
            // exception message.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new HttpRequestException($"Failed to upload chunk {hash}: {response.StatusCode} - {errorContent}");
            }
        }
        finally
        {
            // Disposes the content whether the PUT succeeds or throws.
            content?.Dispose();
        }
    }

    /// <summary>
    /// Reports progress via callback.
    /// </summary>
    private static void ReportProgress(
        Action<ChunkedUploadProgress>? onProgress,
        UploadPhase phase,
        double progress,
        int chunksTotal,
        int chunksUploaded,
        long bytesTotal,
        long bytesUploaded)
    {
        // When no callback is given, no progress object is allocated.
        if (onProgress != null)
        {
            onProgress(new ChunkedUploadProgress
            {
                Phase = phase,
                Progress = progress,
                ChunksTotal = chunksTotal,
                ChunksUploaded = chunksUploaded,
                BytesTotal = bytesTotal,
                BytesUploaded = bytesUploaded
            });
        }
    }
}

/// <summary>
/// Progress information for chunked upload.
/// </summary>
public class ChunkedUploadProgress
{
    /// <summary>
    /// Current phase of the upload workflow.
    /// </summary>
    public UploadPhase Phase { get; init; }

    /// <summary>
    /// Progress percentage within current phase (0-100).
    /// </summary>
    public double Progress { get; init; }

    /// <summary>
    /// Total number of chunks to upload.
    /// </summary>
    public int ChunksTotal { get; init; }

    /// <summary>
    /// Number of chunks already uploaded.
    /// </summary>
    public int ChunksUploaded { get; init; }

    /// <summary>
    /// Total file size in bytes.
    /// </summary>
    public long BytesTotal { get; init; }

    /// <summary>
    /// Bytes already uploaded.
    /// </summary>
    public long BytesUploaded { get; init; }
}

/// <summary>
/// Result of successful chunked upload.
/// </summary>
public class ChunkedUploadResult
{
    /// <summary>
    /// The assigned file ID.
    /// </summary>
    public required string FileId { get; init; }

    /// <summary>
    /// Total file size in bytes.
    /// </summary>
    public required long Size { get; init; }

    /// <summary>
    /// Media metadata if analysis was requested and blob is media.
    /// </summary>
    public BlobMetadata? Metadata { get; init; }
}

/// <summary>
/// Optional media metadata returned by the API.
/// </summary>
public class BlobMetadata
{
    /// <summary>
    /// Media type (image, video, audio).
    /// </summary>
    [JsonPropertyName("mediaType")]
    public string? MediaType { get; init; }

    /// <summary>
    /// Image/video width in pixels.
    /// </summary>
    [JsonPropertyName("width")]
    public int? Width { get; init; }

    /// <summary>
    /// Image/video height in pixels.
    /// </summary>
    [JsonPropertyName("height")]
    public int? Height { get; init; }

    /// <summary>
    /// Video/audio duration in seconds.
    /// </summary>
    [JsonPropertyName("duration")]
    public double? Duration { get; init; }
}

/// <summary>
/// Chunk metadata for tracking during upload.
/// </summary>
internal class ChunkInfo
{
    /// <summary>
    /// Zero-based chunk index.
    /// </summary>
    public required int Index { get; init; }

    /// <summary>
    /// SHA-512 hash of chunk data (lowercase hex).
    /// </summary>
    public required string Hash { get; init; }

    /// <summary>
    /// Byte offset in file where chunk starts.
    /// </summary>
    public required long Start { get; init; }

    /// <summary>
    /// Byte offset in file where chunk ends (exclusive).
    /// </summary>
    public required long End { get; init; }
}

/// <summary>
/// Response from prepare-or-complete endpoint.
/// </summary>
internal class PrepareOrCompleteResponse
{
    /// <summary>
    /// Status reported by the server; "complete" once the file is assembled.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    /// <summary>
    /// List of chunk hashes that need to be uploaded.
    /// </summary>
    [JsonPropertyName("missingChunks")]
    public string[]? MissingChunks { get; init; }

    /// <summary>
    /// The ID of the completed file (if deduplicated).
    /// </summary>
    [JsonPropertyName("fileId")]
    public string? FileId { get; init; }

    /// <summary>
    /// File size in bytes (if completed).
    /// </summary>
    [JsonPropertyName("size")]
    public long? Size { get; init; }

    /// <summary>
    /// Optional metadata from media analysis.
    /// </summary>
    [JsonPropertyName("metadata")]
    public BlobMetadata? Metadata { get; init; }
}
