/*
 * Each property reads its PNG from the assembly's embedded resources and returns a new Bitmap on
 * every access.
 */
using System.Drawing;

namespace EmailToCloudStorage.Properties
{
    // The ribbon's images, embedded as PNGs.
    internal class Resources
    {
        internal static Bitmap cloud_64x64 { get { return Load("cloud_64x64"); } }
        internal static Bitmap AddDocument { get { return Load("AddDocument"); } }
        internal static Bitmap AddFolder { get { return Load("AddFolder"); } }

        static Bitmap Load(string name)
        {
            // A missing resource makes GetManifestResourceStream return null, and the Bitmap
            // constructor then throws.
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("EmailToCloudStorage.Properties." + name + ".png"));
        }
    }
}
