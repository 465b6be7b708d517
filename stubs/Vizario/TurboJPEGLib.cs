// Stand-in for the JPEG library: RGB24 to JPEG and back, the coding handed to SkiaSharp.
using System;
using System.Threading.Tasks;
using SkiaSharp;

namespace Vizario {
    public static class TurboJPEGLib {
        /// <summary>Pixel layout of the raw bytes: only RGB24 (3 bytes a pixel) is used.</summary>
        public enum COLORSPACE {
            RGB,
        }

        public class CompressionProperties {
            public int Quality = 75;
            public COLORSPACE ColorSpace = COLORSPACE.RGB;
            /// <summary>Called on the worker thread with the JPEG bytes and the id given to compress.</summary>
            public Action<byte[], int> CallBack;
        }

        /// <summary>Encodes RGB24 bytes (rows kept in the order given) to JPEG off the calling thread, then calls p.CallBack there.</summary>
        public static void TurboJPEG_compressAsync(byte[] rawRGB24, int id, int width, int height, CompressionProperties p) {
            Task.Run(() => {
                var rgba = new byte[width * height * 4];
                for (int i = 0, j = 0; j < rgba.Length; i += 3, j += 4) {
                    rgba[j]     = rawRGB24[i];
                    rgba[j + 1] = rawRGB24[i + 1];
                    rgba[j + 2] = rawRGB24[i + 2];
                    rgba[j + 3] = 255;
                }
                byte[] jpeg;
                var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque);
                using (var image = SKImage.FromPixelCopy(info, rgba))
                using (var data = image.Encode(SKEncodedImageFormat.Jpeg, p.Quality)) {
                    jpeg = data.ToArray();
                }
                p.CallBack?.Invoke(jpeg, id);
            });
        }

        /// <summary>Decodes JPEG to RGB24 bytes (width * height * 3), into buffer when it is large enough, else into a new array.</summary>
        public static byte[] TurboJPEG_decompress(byte[] jpeg, out int width, out int height, out COLORSPACE colorSpace, byte[] buffer) {
            var bounds = SKBitmap.DecodeBounds(jpeg);
            var info   = new SKImageInfo(bounds.Width, bounds.Height, SKColorType.Rgba8888, SKAlphaType.Opaque);
            width      = info.Width;
            height     = info.Height;
            colorSpace = COLORSPACE.RGB;
            var rgb    = buffer != null && buffer.Length >= width * height * 3 ? buffer : new byte[width * height * 3];
            using (var bitmap = SKBitmap.Decode(jpeg, info)) {
                var rgba = bitmap.GetPixelSpan();
                for (int y = 0, i = 0; y < height; y++) {
                    for (int x = 0, j = y * bitmap.RowBytes; x < width; x++, i += 3, j += 4) {
                        rgb[i]     = rgba[j];
                        rgb[i + 1] = rgba[j + 1];
                        rgb[i + 2] = rgba[j + 2];
                    }
                }
            }
            return rgb;
        }
    }
}
