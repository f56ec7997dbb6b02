/*
 * Holds the single size shared by every chunk of a chunked upload.
 */
namespace Catalog.Api;

public static class ChunkedUploadConstants
{
    public const int ChunkSize = 10485760;
}
