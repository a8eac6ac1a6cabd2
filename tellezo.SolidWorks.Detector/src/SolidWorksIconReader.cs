/*
 * Turns the icon associated with an executable into a PNG data URL string. Any exception, such as
 * one for a missing file, yields an empty string instead of propagating.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace _tellezo.SolidWorksDetector
{
    internal static class SolidWorksIconReader
    {
        public static string ReadPngDataUrl(string executablePath)
        {
            try
            {
                using (var icon = Icon.ExtractAssociatedIcon(executablePath))
                {
                    if (icon == null)
                    {
                        return string.Empty;
                    }

                    using (var bitmap = icon.ToBitmap())
                    using (var memory = new MemoryStream())
                    {
                        // Encodes the bitmap as PNG bytes in memory; ToArray returns the whole
                        // buffer regardless of stream position.
                        bitmap.Save(memory, ImageFormat.Png);
                        return "data:image/png;base64," + Convert.ToBase64String(memory.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
