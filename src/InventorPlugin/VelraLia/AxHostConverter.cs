/*
 * Subclasses AxHost to reach its protected static picture helpers, converting between a .NET Image
 * and a COM IPictureDisp; the private constructor keeps the class from being instantiated.
 */
using System.Drawing;
using System.Windows.Forms;
using stdole;

namespace VelraLia
{
    internal class AxHostConverter : AxHost
    {
        private AxHostConverter() : base(@"")
        {
        }

        public static IPictureDisp ImageToPictureDisp(Image image)
        {
            return (IPictureDisp)GetIPictureDispFromPicture(image);
        }

        public static Image PictureDispToImage(IPictureDisp pictureDisp)
        {
            return GetPictureFromIPicture(pictureDisp);
        }
    }
}
