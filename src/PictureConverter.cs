/*
 * Subclasses AxHost only to reach its protected GetIPictureDispFromPicture, turning an Image into
 * a COM IPictureDisp.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EmailToCloudStorage
{
    class PictureConverter : AxHost
    {
        private PictureConverter() : base(string.Empty)
        {
        }

        public static stdole.IPictureDisp ImageToPictureDisp(Image image)
        {
            return (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
        }
    }
}
