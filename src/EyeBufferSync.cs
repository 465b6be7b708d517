/*
 * Captures the editor's two eye cameras into a pooled EyeBufferFrame for sending.
 * InitializeForEditorDebugger must run first: it builds full-size and downsampled RGB24 textures,
 * the scaling helpers and the JPEG settings. PrepareFrame then reads both cameras' render targets
 * and downsamples them unless the rate is 1. It starts two asynchronous JPEG encodes, whose
 * callback gzips each result into a field, and awaits frame by frame until both fields are filled
 * before serializing.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using Ximmerse;
using RhinoXDebugger.UnityNetworking;
using RhinoXDebugger.Asyncoroutine;
using System.Threading.Tasks;
using Vizario;
using System.IO;
using System.IO.Compression;

namespace RhinoXDebugger
{
    [Serializable]
    public class EyeBufferSync
    {
        public float syncBufferInterval = 0.1f;

        public Queue<EyeBufferFrame> frameQueue = new Queue<EyeBufferFrame>() ;

        Camera editorLeftEye;
        Camera editorRightEye;

        Texture2D textureBufferLeft;
        Texture2D textureBufferRight;

        Texture2D textureBufferLeft_Downsample;
        Texture2D textureBufferRight_Downsample;

        DebuggerGlobalSetting globalSetting;

        internal int currentSyncFrame;

        SyncEyeBufferMessage m_SyncBufferMsg;

        /// <summary>
        /// Get the is preparing the frame.
        /// </summary>
        /// <value><c>true</c> if is preparing the frame; otherwise, <c>false</c>.</value>
        internal bool IsPreparingFrame {get; private set;}

        /// <summary>
        /// Get the last sync eye buffer time.
        /// </summary>
        /// <value>The last sync eye buffer time.</value>
        internal float lastSyncEyeBufferTime {
            get;private set;
        }

        TextureScale scaleLeft = new TextureScale();
        TextureScale scaleRight = new TextureScale();
        int downsampleWidth;
        int downsampleHeight;

        public void InitializeForEditorDebugger()
        {
            this.globalSetting = DebuggerGlobalSetting.globalSetting;
            editorLeftEye = EditorDebugger.instance.leftEye;
            editorRightEye = EditorDebugger.instance.rightEye;
            textureBufferLeft = new Texture2D(globalSetting.eyeRenderTextureSize.x, globalSetting.eyeRenderTextureSize.y, TextureFormat.RGB24, false);
            textureBufferRight = new Texture2D(globalSetting.eyeRenderTextureSize.x, globalSetting.eyeRenderTextureSize.y, TextureFormat.RGB24, false);

            // For example, a render size of 1280x720 at a rate of 0.5 gives 640x360, and each
            // scaler's colour array below is sized 640*360 = 230400 to match.
            downsampleWidth = Mathf.RoundToInt(globalSetting.eyeRenderTextureSize.x * globalSetting.eyeTextureBufferDownSampleRate);
            downsampleHeight = Mathf.RoundToInt(globalSetting.eyeRenderTextureSize.y * globalSetting.eyeTextureBufferDownSampleRate);

            scaleLeft.newColors = new Color[downsampleWidth  * downsampleHeight];
            scaleRight.newColors = new Color[downsampleWidth  * downsampleHeight];

            textureBufferLeft_Downsample = new Texture2D(downsampleWidth, downsampleHeight, TextureFormat.RGB24, false);
            textureBufferRight_Downsample = new Texture2D(downsampleWidth, downsampleHeight, TextureFormat.RGB24, false);

            scaleLeft.destTexture = textureBufferLeft_Downsample;
            scaleRight.destTexture = textureBufferRight_Downsample;

            compressionProperties = new TurboJPEGLib.CompressionProperties();
            compressionProperties.Quality = globalSetting.JPEGQuality;
            compressionProperties.ColorSpace = TurboJPEGLib.COLORSPACE.RGB;
            // One callback receives both eyes' results and tells them apart by the id passed to
            // TurboJPEG_compressAsync.
            compressionProperties.CallBack += OnCompressJPEGCompletedCallback;
        }

        internal async Task<EyeBufferFrame> PrepareFrame()
        {
            try
            {
                IsPreparingFrame = true;
                // Uses the same frameCount - 1 rule as the proxy's pose and rig messages.
                currentSyncFrame = Time.frameCount - 1;
                lastSyncEyeBufferTime = Time.time;

                CaptureEye(editorLeftEye, textureBufferLeft);
                CaptureEye(editorRightEye, textureBufferRight);
                Texture2D lTexture, rTexture;

                // With a rate of 1 the scalers are skipped and the full-size textures are encoded
                // directly.
                if(!Mathf.Approximately(1f, globalSetting.eyeTextureBufferDownSampleRate))
                {
                    var l = scaleLeft.PointAsync(textureBufferLeft, downsampleWidth, downsampleHeight);
                    var r = scaleRight.PointAsync(textureBufferRight, downsampleWidth, downsampleHeight);
                    // Polls once per frame instead of blocking, so Unity keeps running while both
                    // scalers finish.
                    while(!l.IsCompleted || !r.IsCompleted)
                    {
                        await new WaitForNextFrame();
                    }
                    lTexture = textureBufferLeft_Downsample;
                    rTexture = textureBufferRight_Downsample;
                }
                else
                {
                    lTexture = textureBufferLeft;
                    rTexture = textureBufferRight;
                }

                var lByte = lTexture.GetRawTextureData();
                var rByte = rTexture.GetRawTextureData();
                // Both fields are cleared before encoding starts, so the wait below ends only on
                // results from this call and not on leftovers from an earlier frame.
                compressedDataBufferL = compressedDataBufferR = null ;
                // Ids 0 and 1 route the left and right results into their own fields in
                // OnCompressJPEGCompletedCallback.
                TurboJPEGLib.TurboJPEG_compressAsync(lByte, 0, lTexture.width, lTexture.height, compressionProperties);
                TurboJPEGLib.TurboJPEG_compressAsync(rByte, 1, rTexture.width, rTexture.height, compressionProperties);

                while(compressedDataBufferL == null || compressedDataBufferR == null)
                {
                    await new WaitForNextFrame();
                }

                var frame = EyeBufferFrame.GetFrame();
                // With a rate of 1, downsampleWidth and downsampleHeight equal the render size, so
                // the header still matches the encoded images.
                frame.Serialize(
                    currentSyncFrame,
                    (ushort)downsampleWidth,
                    (ushort)downsampleHeight,
                    compressedDataBufferL,
                    compressedDataBufferR);
                IsPreparingFrame = false;
                return frame;
            }catch(System.Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        void CaptureEye(Camera _camera, Texture2D _texture)
        {
            // ReadPixels copies from whatever RenderTexture is active, so the camera's target is
            // made active for the read and the previous one is restored afterwards.
            var previousActive = RenderTexture.active;
            RenderTexture.active = _camera.targetTexture;
            _texture.ReadPixels(
                new Rect(0, 0, _texture.width, _texture.height),
                0, 0);
            RenderTexture.active = previousActive;
        }


        TurboJPEGLib.CompressionProperties compressionProperties;
        byte[] compressedDataBufferL;
        byte[] compressedDataBufferR;
        /// <summary>
        /// Any id other than 0 is treated as the right eye.
        /// </summary>
        void OnCompressJPEGCompletedCallback(byte[] bytes, int id)
        {
            if(id == 0)
            {
                compressedDataBufferL = ZipBytes(bytes, System.IO.Compression.CompressionLevel.Optimal);
            }
            else
            {
                compressedDataBufferR = ZipBytes(bytes, System.IO.Compression.CompressionLevel.Optimal);
            }
        }

        /// <summary>
        /// Closing the gzip stream flushes its last block and trailer into the MemoryStream.
        /// ToArray still works on the closed memory stream, so the returned bytes are complete.
        /// </summary>
        static byte[] ZipBytes(byte[] data, CompressionLevel compressionLevel)
        {
            using (var stream = new MemoryStream())
            {
                using (var compressStream = new GZipStream(stream, compressionLevel))
                {
                    compressStream.Write(data, 0, data.Length);
                    compressStream.Close();
                    return stream.ToArray();
                }
            }
        }
    }
}
