using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace DuplicatePhotoRemover
{
    static class MetaGPS
    {
        public static double[] FromStream(Stream stream)
        {
            // Only JPEG input can be decoded here. Other formats fail in the decoder.
            var decoder = new JpegBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
            var frame = decoder.Frames[0];
            var meta = (BitmapMetadata)frame.Metadata;

            var longData = meta.GetQuery("/app1/ifd/gps/subifd:{ulong=4}") as ulong[];
            // If a tag is missing or is not a ulong array, the cast gives null and
            // ConvertCoordinate throws.
            var latData = meta.GetQuery("/app1/ifd/gps/subifd:{ulong=2}") as ulong[];

            var longitude = ConvertCoordinate(longData);
            var latitude = ConvertCoordinate(latData);
            // South and west, told by the reference tags 1 and 3, are negative.
            if (meta.GetQuery("/app1/ifd/gps/subifd:{ulong=1}") as string == "S")
                latitude = -latitude;
            if (meta.GetQuery("/app1/ifd/gps/subifd:{ulong=3}") as string == "W")
                longitude = -longitude;

            return new double[] { longitude, latitude };

        }

        /// <summary>
        /// Each ulong holds an EXIF rational, with the numerator in the low 32 bits and the
        /// denominator in the high 32 bits, and stands for the one divided by the other.
        /// </summary>
        private static double ConvertCoordinate(ulong[] coordinates)
        {
            var deg = (uint)coordinates[0] / (double)(coordinates[0] >> 32);
            var min = (uint)coordinates[1] / (double)(coordinates[1] >> 32);
            var sec = (uint)coordinates[2] / (double)(coordinates[2] >> 32);
            // Truncates to six decimals. Example: 55°, 45' and 3456/100" give 55 + 0.75 + 0.0096 =
            // 55.7596.
            return Math.Floor((deg + (min / 60.0) + (sec / 3600.0)) * 1e6) / 1e6;
        }
    }
}
