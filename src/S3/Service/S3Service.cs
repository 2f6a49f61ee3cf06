using Amazon.S3;
using Amazon.S3.Model;
using telmeRex.ServicePlatform.S3.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace telmeRex.ServicePlatform.S3.Service;

public class S3Service:IS3Service
{
    private ILogger<S3Service> _logger;
    private IAmazonS3 _s3Client;
    private readonly S3Settings _settings;


    public S3Service(ILogger<S3Service> logger, IAmazonS3 s3Client,  IOptions<S3Settings> options)
    {
        _logger = logger;
        _s3Client = s3Client;
        _settings = options.Value;

    }

    public async Task<string> UploadFileAsync(byte[] content, string keyName)
    {
        // The key check runs before any stream is created, so a blank key throws ArgumentException
        // without any call to S3.
        Validate(keyName);

        var request = new PutObjectRequest
        {
            BucketName = _settings.Bucket,
            Key = keyName,
            InputStream = new MemoryStream(content),
            AutoCloseStream = true,
            UseChunkEncoding = false
        };

        try
        {
            await _s3Client.PutObjectAsync(request);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to upload file to S3 at s3://{Bucket}/{Key}", _settings.Bucket, keyName);
            throw;
        }

        // Returns the same key that was passed in, not a URL or ETag.
        return keyName;
    }

    /// <summary>
    /// Removes the object using the same bucket and key as <see cref="UploadFileAsync"/> (e.g. stored S3 URL).
    /// </summary>
    public async Task DeleteFileAsync(string keyName)
    {
        Validate(keyName);

        try
        {
            await _s3Client.DeleteObjectAsync(_settings.Bucket, keyName);
            _logger.LogInformation("Deleted from S3: s3://{Bucket}/{Key}", _settings.Bucket, keyName);
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // A 404 is logged at debug level and swallowed, so deleting a key that is already gone
            // completes without an exception.
            _logger.LogDebug("The file with key {key} was not found or has already been deleted",
                keyName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete S3 object s3://{Bucket}/{Key}", _settings.Bucket, keyName);
            throw;
        }
    }

    /// <summary>
    /// This guard is shared by upload and delete: a null, empty or whitespace-only key throws
    /// ArgumentException with the parameter name keyName.
    /// </summary>
    private static void Validate(string keyName)
    {
        if (string.IsNullOrWhiteSpace(keyName))
        {
            throw new ArgumentException("keyName is required.", nameof(keyName));
        }
    }
}
