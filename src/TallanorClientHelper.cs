/*
 * Calls GladClient.dll through P/Invoke. UploadFile passes a path and an 8192-character buffer,
 * casts the returned code to an UploadFileStatus and takes the link from the buffer's text.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace EmailToCloudStorage
{
    // The add-in's bridge to the Tallanor client's native library.
    class TallanorClientHelper
    {
        [DllImport("GladClient.dll")]
        public static extern int GladGenerateFileLink(string request, StringBuilder link, ref int size);

        [DllImport("GladClient.dll")]
        private static extern int GladUploadFile(string path, StringBuilder link, ref int size);

        [DllImport("GladClient.dll")]
        private static extern int GladIsClientRunning();

        public static UploadFileResult UploadFile(string path)
        {
            StringBuilder link = new StringBuilder(8192);
            // The buffer's capacity in characters, passed by ref next to the buffer.
            int size = 8192;

            UploadFileResult result = new UploadFileResult();
            // The int is cast without a check, so a code with no named UploadFileStatus member is
            // kept as a bare number.
            result.FileUploadStatus = (UploadFileStatus)GladUploadFile(path, link, ref size);
            result.Link = link.ToString();
            return result;
        }

        public static bool IsTallanorClientRunning()
        {
            // Any nonzero return counts as running.
            return GladIsClientRunning() != 0;
        }
    }
}
