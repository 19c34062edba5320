/*
 * Fetches firmware from an S3 bucket. The newest object in the bucket counts as the latest
 * release, and its key both names the version and locates the download. Each call builds its own
 * client from ClientConfig.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Led.Common.Interfaces;
using Led.Common.Model.Ble;
using Led.Common.Helper;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Led.Common.Service
{
    public class AwsS3Service : IRemoteStorageService
    {
        public async Task<System.Tuple<FirmwareVersion, string>> ReadFirmwareVersion()
        {
            var amazonS3 = new AmazonS3Client(new BasicAWSCredentials(Constants.AccessKey, Constants.SecretKey), ClientConfig());

            var listRequest = new ListObjectsV2Request { BucketName = "sample-firmware-bucket" };

            var objects = (await amazonS3.ListObjectsV2Async(listRequest)).S3Objects;

            // This picks the newest object by upload time, not by parsed version, and only the
            // objects in this single list response are considered.
            var lastUploaded = objects.OrderByDescending(x => x.LastModified).FirstOrDefault();

            if (lastUploaded != null)
                return new System.Tuple<FirmwareVersion, string>(FirmwareVersion.FromString(lastUploaded.Key), lastUploaded.Key);

            return null;
        }

        public async Task<byte[]> DownloadLastUpdate(string key)
        {
            var amazonS3 = new AmazonS3Client(new BasicAWSCredentials(Constants.AccessKey, Constants.SecretKey), ClientConfig());

            var request = new GetObjectRequest
            {
                BucketName = "sample-firmware-bucket",
                Key = key
            };

            using (Stream s = (await amazonS3.GetObjectAsync(request)).ResponseStream)
                return ReadFully(s);
        }

        AmazonS3Config ClientConfig()
        {
            // An empty service URL selects the standard US East endpoint. Any other value points
            // at a custom S3-compatible host, using path-style bucket addressing.
            if (Constants.S3ServiceUrl == string.Empty)
                return new AmazonS3Config { RegionEndpoint = RegionEndpoint.USEast1 };

            return new AmazonS3Config { ServiceURL = Constants.S3ServiceUrl, ForcePathStyle = true };
        }

        byte[] ReadFully(Stream input)
        {
            // The stream is copied in chunks of up to 16 KB until Read returns 0. For example, a
            // 40 KB stream may take reads of 16, 16 and 8 KB.
            var buffer = new byte[16 * 1024];
            using (var ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }
}
