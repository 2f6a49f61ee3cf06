/*
 * Stores byte content in S3 under a key name, returning a string, and deletes stored objects by
 * key.
 */
using System.Threading.Tasks;

namespace telmeRex.ServicePlatform.S3.Service
{
    public interface IS3Service
    {
        Task<string> UploadFileAsync(byte[] content, string keyName);
        Task DeleteFileAsync(string keyName);
    }
}
