/*
 * Creates the drawable elements for an image of the given width and height.
 */
using System.Collections.Generic;

namespace teltetro.CaptureSources
{
    public interface IMovingElementGenerator
    {
        IList<IDrawableElement> Generate(int imageWidth, int imageHeight);
    }
}
