/*
 * Holds an upload's status code and the link text returned with it.
 */
namespace EmailToCloudStorage
{
    class UploadFileResult
    {
        public UploadFileStatus FileUploadStatus;
        public string Link;
    }
}
