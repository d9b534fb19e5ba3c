using System.IO;
using System.Linq;

namespace EmailToCloudStorage
{
    // The class of a file by its suffix: pictures get a thumbnail, documents the cloud can preview get a preview.
    class SuffixMap
    {
        static readonly string[] Pictures = { ".bmp", ".gif", ".jpeg", ".jpg", ".png", ".tif", ".tiff" };
        static readonly string[] Documents = { ".doc", ".docx", ".pdf", ".ppt", ".pptx", ".rtf", ".txt", ".xls", ".xlsx" };

        public static string GetFileClass(string fileName)
        {
            string suffix = Path.GetExtension(fileName).ToLowerInvariant();
            if (Pictures.Contains(suffix))
                return "filepic";
            if (Documents.Contains(suffix))
                return "filedoc";
            return "file";
        }
    }
}
