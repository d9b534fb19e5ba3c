namespace EmailToCloudStorage
{
    internal enum UploadFileStatus
    {
        NotStart = -1,
        /// <summary>
        /// Implicitly 0, so default(UploadFileStatus) is Success, not NotStart.
        /// </summary>
        Success,
        Uploading,
        NoClient,
        UploadFailed,
        BufferTooSmall,
        Failed,
        FailedConnection
    }
}
