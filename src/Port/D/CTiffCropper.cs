using CALTADEX.Port.D;

namespace CALTADEX.Port.D
{
    /// <summary>
    /// Pads the crop with a zeroed frame BORDERWIDTH pixels wide on every side. Edge detection can
    /// then reach the image edges without reading outside the buffer.
    /// </summary>
    public static class CTiffCropper
    {
        /// <summary>
        /// Crops a TIFF image to the specified rectangle, adds padding, and returns the cropped image along with the normalized ImageRect.
        /// </summary>
        /// <param name="TiffPath">The TIFF image to be cropped.</param>
        /// <param name="image_rect">The rectangle defining the region to crop.</param>
        /// <returns>A tuple containing the cropped TIFF image and the normalized ImageRect.</returns>
        public static Tuple<CTiff.CroppedTiff, CRect> paddedImage(CTiff TiffPath, CRect image_rect)
        {
            CPoint topleft, bottomright;

            // The normalized copy is both cropped and returned, so callers map coordinates with
            // the same rectangle the padding was built around.
            CRect image_rect2 = image_rect;
            image_rect2.NormalizeRect();
            int borderleft = CAutoLaneDetector.BORDERWIDTH;
            int bordertop = CAutoLaneDetector.BORDERWIDTH;
            topleft.x = image_rect2.left - borderleft;
            topleft.y = image_rect2.top - bordertop;
            // Subtracting 1 turns the exclusive right and bottom edges into the inclusive corner
            // that GetImageMemoryRect takes. For left 10, right 110 and a border of 21, x runs
            // from -11 to 130, a width of 142.
            bottomright.x = image_rect2.right-1 + borderleft; // image_rects are exclusive for right and bottom
            bottomright.y = image_rect2.bottom-1 + bordertop;

            // fill image with zeros
            int width = bottomright.x - topleft.x + 1;
            int height = bottomright.y - topleft.y + 1;

            // The buffer is read at the padded size, so the border strips cleared below lie inside
            // it and are overwritten with zero.
            var TiffPath2 = TiffPath.GetImageMemoryRect(width*height,topleft,bottomright);
            {
                int[] image_pixels = TiffPath2.pixels;
                Port.compareToReference("tiffprep-beforebordering", image_pixels, int.Parse);

                // top & bottom edges
                Alloc.memset(image_pixels, 0, width * bordertop);
                // The bottom strip starts after the top border rows plus the image rows. For an
                // image height of 100, it starts at row 121 and covers rows 121 to 141.
                Alloc.memset(image_pixels, width * (image_rect2.Height() + bordertop), 0, width * bordertop);
                // left & right edges
                for (int j = 0; j < height; j++)
                {
                    Alloc.memset(image_pixels, j * width, 0, borderleft);
                    // The right strip starts after the left border plus the image width, so each
                    // row reads zeros, then image pixels, then zeros.
                    Alloc.memset(image_pixels, j * width + (image_rect2.Width() + borderleft), 0, borderleft);
                }
            }
            return new Tuple<CTiff.CroppedTiff, CRect>(TiffPath2, image_rect2);
        }
    }
}
