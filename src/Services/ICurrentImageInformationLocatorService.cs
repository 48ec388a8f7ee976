/*
 * Reads the size of the current image as a System.Drawing Size.
 */
using System.Drawing;

namespace teltetro.Services
{
    
    public interface ICurrentImageInformationLocatorService
    {
        Size GetImageSize();
    }
}
