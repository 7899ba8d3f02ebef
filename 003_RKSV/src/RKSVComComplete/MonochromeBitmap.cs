/*
 * Converts a bitmap to a 1-bit black-and-white image by Floyd–Steinberg error diffusion. The first
 * pass reads the input as 24-bit pixels into a signed error map running from about -32 for black
 * to +32 for white. The second pass thresholds each entry at zero, writes the bit, and spreads the
 * leftover error onto neighbours not yet visited.
 */
using System;

using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RKSVComComplete
{
    public class MonochromeBitmap
    {
        public static Bitmap ConvertTo1Bit(Bitmap input)
        {
            // Masks for a 1bpp row, most significant bit first: pixel x sets bits[x % 8] in byte x
            // / 8, so x = 10 sets 32 in byte 1.
            byte[] bits = { 128, 64, 32, 16, 8, 4, 2, 1 };
            Bitmap result = new Bitmap(input.Width, input.Height, PixelFormat.Format1bppIndexed);
            // Indexed [x, y]. The sbyte entries hold values from -128 to 127.
            sbyte[,] errors = new sbyte[input.Width, input.Height];

            // step 1: convert input image to grayscale error map
            BitmapData data = input.LockBits(
                new Rectangle(0, 0, input.Width, input.Height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format24bppRgb);
            try
            {
                IntPtr scan0 = data.Scan0;

                // Stride can exceed Width * 3 because rows are padded, so the copy uses Stride and
                // scan0 advances by Stride per row.
                byte[] buffer = new byte[data.Stride];
                for (int y = 0; y < data.Height; y++)
                {
                    Marshal.Copy(scan0, buffer, 0, buffer.Length);

                    // Bytes come in blue, green, red order. A grey level of 1.0 maps to 32, 0.0 to
                    // -32 and 0.5 to 0.
                    for (int x = 0; x < input.Width; x++)
                    {
                        /* use 30% red, 59% green and 11% blue
                         * (see https://en.wikipedia.org/wiki/Grayscale#Colorimetric_.28luminance-preserving.29_conversion_to_grayscale) */
                        errors[x, y] = (sbyte)(64 * (GetGreyLevel(buffer[x * 3 + 2], buffer[x * 3 + 1], buffer[x * 3]) - .5));
                    }
                    scan0 += data.Stride;
                }
            }
            finally
            {
                input.UnlockBits(data);
            }

            // step 2: convert grayscale error map to black and white image
            BitmapData bwdata = result.LockBits(
                new Rectangle(0, 0, result.Width, result.Height),
                ImageLockMode.WriteOnly,
                PixelFormat.Format1bppIndexed);
            try
            {
                IntPtr scan0 = bwdata.Scan0;

                for (int y = 0; y < bwdata.Height; y++)
                {
                    // A fresh buffer starts every row with all bits at 0, so only pixels above the
                    // threshold get bit 1, the palette's white entry.
                    byte[] buffer = new byte[bwdata.Stride];

                    for (int x = 0; x < input.Width; x++)
                    {
                        bool isPixelAboveThreshold = errors[x, y] > 0;
                        if (isPixelAboveThreshold)
                        {
                            buffer[x / 8] |= bits[x % 8];
                        }

                        // The error left over is the value minus 32 when the bit is set and plus
                        // 32 otherwise. For example, 10 becomes -22, and 7 * -22 / 16 truncates to
                        // -9 for the right neighbour.
                        sbyte pixel = (sbyte)(errors[x, y] - (isPixelAboveThreshold ? 32 : -32));

                        // The edge tests keep diffusion inside the image. Error that would land
                        // outside it is dropped.
                        if (x < input.Width - 1)
                        {
                            errors[x + 1, y] += (sbyte)((7 * pixel) / 16);
                        }
                        if (y < input.Height - 1)
                        {
                            if (x > 0)
                            {
                                errors[x - 1, y + 1] += (sbyte)((3 * pixel) / 16);
                            }

                            errors[x, y + 1] += (sbyte)((5 * pixel) / 16);
                            if (x < input.Width - 1)
                            {
                                errors[x + 1, y + 1] += (sbyte)(pixel / 16);
                            }
                        }
                    }
                    Marshal.Copy(buffer, 0, scan0, bwdata.Stride);
                    scan0 += bwdata.Stride;
                }
            }
            finally
            {
                result.UnlockBits(bwdata);
            }

            // return updated bitmap
            return result;
        }

        /// <summary>
        /// Weighted luminance of one pixel, scaled from 0 for black to 1 for white.
        /// </summary>
        public static double GetGreyLevel(byte r, byte g, byte b)
        {
            return (r * .299 + g * .587 + b * .114) / 255;
        }


    }
}
