using System.Threading.Tasks;
using UnityEngine;

namespace RhinoXDebugger
{
    /// <summary>
    /// Nearest-neighbour scaling: the pixels are scaled into newColors on a worker thread, then written into
    /// destTexture back on the main thread.
    /// </summary>
    public class TextureScale
    {
        public Color[] newColors;
        public Texture2D destTexture;

        public async Task PointAsync(Texture2D src, int newWidth, int newHeight)
        {
            var srcColors = src.GetPixels();
            int srcWidth = src.width, srcHeight = src.height;
            await Task.Run(() =>
            {
                for (var y = 0; y < newHeight; y++)
                {
                    var srcRow = y * srcHeight / newHeight * srcWidth;
                    for (var x = 0; x < newWidth; x++)
                    {
                        newColors[y * newWidth + x] = srcColors[srcRow + x * srcWidth / newWidth];
                    }
                }
            });
            // The await resumes on the engine's main-thread context, where textures may be touched.
            destTexture.SetPixels(newColors);
            destTexture.Apply();
        }
    }
}
