/*
 * Packs one stereo frame into a flat byte record and unpacks it again. Serialize writes a frame
 * index, the image size and two compressed eye images into a fixed buffer. Deserialize parses the
 * same layout from received bytes, inflates each image under a size cap, JPEG-decodes it and loads
 * the pixels into two textures. Frames are recycled through a static pool that is filled with 30
 * instances after the first scene loads; GetFrame takes from it and ReturnFrame wipes a frame and
 * puts it back.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace RhinoXDebugger
{
    public class EyeBufferFrame
    {
        const int kBufferPoolCapacity = 30;

        /// <summary>
        /// Shared by every caller. Frames are taken from and added at the tail, so the last one
        /// returned is the next one handed out. An empty pool makes GetFrame allocate a new frame,
        /// and ReturnFrame never checks the capacity, so the pool can grow past 30.
        /// </summary>
        private static List<EyeBufferFrame> sFramePoolList = new List<EyeBufferFrame>();

        public DateTime serializationTime;

        public int serializationLength;

        /// <summary>
        /// Fixed scratch area that Serialize fills from offset 0; serializationLength marks how
        /// much of it is in use.
        /// </summary>
        public byte[] FrameDataBuffer = new byte[204800];

        public static EyeBufferFrame GetFrame()
        {
            if(sFramePoolList.Count > 0)
            {
                var instance = sFramePoolList[sFramePoolList.Count - 1];
                sFramePoolList.RemoveAt(sFramePoolList.Count - 1);
                return instance;
            }
            return new EyeBufferFrame();
        }

        public static void ReturnFrame(EyeBufferFrame frameInstance)
        {
            Array.Clear(frameInstance.FrameDataBuffer, 0, frameInstance.FrameDataBuffer.Length);
            frameInstance.serializationLength = 0;
            frameInstance.serializationTime = default(DateTime);
            sFramePoolList.Add(frameInstance);
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Initialize()
        {
            for(var i = 0; i < kBufferPoolCapacity; i++)
            {
                sFramePoolList.Add(new EyeBufferFrame());
            }
        }

        /// <summary>
        /// Layout is a 4-byte frame index, a 2-byte width, a 2-byte height, the left image, then
        /// the right image. Each write returns the offset just past what it wrote, and the last
        /// offset becomes serializationLength.
        /// </summary>
        public void Serialize(int frameIndex, ushort textureWidth, ushort textureHeight, byte[] leftEyeJpeg, byte[] rightEyeJpeg)
        {
            var offset = PEUtils.WriteInt(frameIndex, FrameDataBuffer, 0);
            offset = PEUtils.WriteShort((short)textureWidth, FrameDataBuffer, offset);
            offset = PEUtils.WriteShort((short)textureHeight, FrameDataBuffer, offset);
            offset = PEUtils.WriteBytes(leftEyeJpeg, 0, leftEyeJpeg.Length, FrameDataBuffer, offset);
            offset = PEUtils.WriteBytes(rightEyeJpeg, 0, rightEyeJpeg.Length, FrameDataBuffer, offset);

            serializationTime = DateTime.Now;
            this.serializationLength = offset;
        }

        /// <summary>
        /// The parameter hides the field of the same name, so parsing reads the passed-in bytes,
        /// not this frame's own buffer. After the 8-byte header, each image is skipped by its
        /// length plus 4, which means a 4-byte length is stored before each image's bytes.
        /// </summary>
        public void Deserialize(IReadOnlyList<byte> FrameDataBuffer, out int frameIndex, out int width, out int height, Texture2D leftEyeTex, Texture2D rightEyeTex)
        {
            var offset = 0;
            frameIndex = PEUtils.ReadInt(FrameDataBuffer, offset);
            offset += 4;
            width = PEUtils.ReadShort(FrameDataBuffer, offset);
            offset += 2;
            height = PEUtils.ReadShort(FrameDataBuffer, offset);
            offset += 2;
            // This check runs before any texture is resized or any data is inflated, so a bad
            // header throws InvalidDataException and leaves the textures untouched.
            if (width <= 0 || height <= 0 || width > SystemInfo.maxTextureSize || height > SystemInfo.maxTextureSize)
            {
                throw new InvalidDataException(string.Format("Invalid eye buffer size : {0}x{1}", width, height));
            }
            var lByteArray = PEUtils.ReadByteArray(FrameDataBuffer, offset);
            offset += lByteArray.Length + 4;
            var rByteArray = PEUtils.ReadByteArray(FrameDataBuffer, offset);
            offset += rByteArray.Length + 4;
            //resize texture
            if (leftEyeTex.width != width || leftEyeTex.height != height)
            {
                leftEyeTex.Resize(width, height);
            }
            if (rightEyeTex.width != width || rightEyeTex.height != height)
            {
                rightEyeTex.Resize(width, height);
            }
            // worst-case JPEG size for the given dimensions (libjpeg-turbo buffer size formula)
            var maxJpegLength = (long)((width + 15) / 16 * 16) * ((height + 15) / 16 * 16) * 6 + 2048;
            // The cap comes from the line above. For example, 100x75 rounds up to 112x80, giving
            // 112*80*6 + 2048 = 55808 bytes, and a gzip payload that inflates past that is
            // rejected.
            var lData = Decompress(lByteArray, maxJpegLength);
            var rData = Decompress(rByteArray, maxJpegLength);
            int ww, hh;
            Vizario.TurboJPEGLib.COLORSPACE csp;
            var lRawByte = Vizario.TurboJPEGLib.TurboJPEG_decompress(lData, out ww, out hh, out csp, null);
            byte[] rRawByte = Vizario.TurboJPEGLib.TurboJPEG_decompress(rData, out ww, out hh, out csp, null);
            Debug.LogFormat("Decompress L : {0} => {1}, {2} => {3}", lData.Length, lRawByte.Length, rData.Length, rRawByte.Length);
            // LoadRawTextureData needs the decoded byte count to match the texture's size and
            // format, which is why both textures were first resized to the header's width and
            // height.
            leftEyeTex.LoadRawTextureData(lRawByte);
            leftEyeTex.Apply();
            rightEyeTex.LoadRawTextureData(rRawByte);
            rightEyeTex.Apply();
        }

        public static byte[] Decompress(byte[] zippedData)
        {
            using (var stream = new MemoryStream(zippedData))
            {
                using (var compressStream = new GZipStream(stream, CompressionMode.Decompress))
                {
                    MemoryStream output = new MemoryStream();
                    compressStream.CopyTo(output);
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Inflates in 81920-byte chunks and throws as soon as the running total would pass
        /// maxLength, so oversized data is refused before it is fully buffered. For example, with a
        /// 55808-byte cap, a read that would bring the total to 60000 throws before those bytes are
        /// written.
        /// </summary>
        private static byte[] Decompress(byte[] zippedData, long maxLength)
        {
            using (var stream = new MemoryStream(zippedData))
            {
                using (var compressStream = new GZipStream(stream, CompressionMode.Decompress))
                {
                    using (var output = new MemoryStream())
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = compressStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (output.Length + read > maxLength)
                            {
                                throw new InvalidDataException("Eye buffer data exceeds the expected size.");
                            }
                            output.Write(buffer, 0, read);
                        }
                        return output.ToArray();
                    }
                }
            }
        }
    }
}
