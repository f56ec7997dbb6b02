/*
 * Names the chunked-upload stages with fixed numeric values, in order.
 */
namespace Catalog.Api;

public enum UploadPhase
{
    Hashing = 0,
    Checking = 1,
    Uploading = 2,
    Completing = 3,
}
