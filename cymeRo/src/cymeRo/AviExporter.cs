/*
 * Writes raw 24-bit RGB frames into an AVI file through the Video for Windows API, optionally
 * passing them through a codec. The constructor opens the file, creates a video stream, wraps it
 * in a compressed stream and declares the input frame format, so frames can be written as soon as
 * it returns. AddFrame writes one frame per call at an increasing index, and Close releases the
 * streams, the file and the frame buffer in reverse order of creation. Static members hold the
 * compressor choice shared by every later instance, and GetOptions fills it in from the system
 * codec dialog.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace cymeRo
{
    public class AviExporter
    {
        /// <summary>
        /// Every frame is packed with 3 bytes per pixel and no row padding, so a 320x240 frame has
        /// a stride of 960 and a size of 230400 bytes.
        /// </summary>
        public const int BYTES_PER_PIXEL = 3;
        private int width;
        private int height;
        private int stride;
        private int frameSize;
        /// <summary>
        /// Unmanaged buffer of frameSize bytes that receives the row-flipped copy in
        /// AddFrame(byte[]); it is freed in Close.
        /// </summary>
        private IntPtr buffer;

        /// <summary>
        /// Index of the next frame to write; AddFrame(IntPtr) advances it only after a write
        /// succeeds.
        /// </summary>
        private int framesCount;
        int aviFile;

        private VFW.AVICOMPRESSOPTIONS compressOptions;
        /// <summary>
        /// When set, these options fully replace the defaults built in each constructor, so one
        /// choice applies to all exporters created afterwards.
        /// </summary>
        public static VFW.AVICOMPRESSOPTIONS_CLASS DefaultCompressOptions = null;
        /// <summary>
        /// FOURCC of the compressor used when no DefaultCompressOptions exist.
        /// </summary>
        private static uint selectedCompressor = (uint)VFW.mmioStringToFOURCC("DIB ", 0);
        public int FrameSizeInBytes
        {
            get { return frameSize; }
        }
        public static String SelectedFormat
        {
            get
            {
                // DefaultCompressOptions takes precedence, so the cached code is refreshed from it
                // before it is converted back to text.
                if (DefaultCompressOptions != null)
                {
                    selectedCompressor = DefaultCompressOptions.fccHandler;
                }
                return VFW.FourccToString(selectedCompressor);
            }
            set 
            { 
                // The setter writes both places so that the getter and the next constructor agree.
                selectedCompressor = (uint)VFW.mmioStringToFOURCC(value, 0);
                if (DefaultCompressOptions != null)
                {
                    DefaultCompressOptions.fccHandler = selectedCompressor;
                }
            }
        }

        IntPtr videoStream = IntPtr.Zero;
        IntPtr compressedStream = IntPtr.Zero;

        public AviExporter(String fileName,
            int width,
            int height,
            TimeSpan timePerFrame)
        {
            this.width = width;
            this.height = height;
            stride = width * BYTES_PER_PIXEL;
            frameSize = stride * height;
            buffer = Marshal.AllocHGlobal(frameSize);

            // AVIFileInit is balanced by AVIFileExit in Close.
            VFW.AVIFileInit();

            int hr;

			hr = VFW.AVIFileOpen(ref aviFile, fileName, VFW.OpenFileStyle.OF_CREATE | VFW.OpenFileStyle.OF_WRITE, 0);
			if (hr != 0)
				throw new Exception("AVIFileOpen: " + hr);

            // The rate is truncated to a whole number, so a 0.5 s frame time gives 2 fps, and any
            // frame time longer than one second gives 0.
            int fps = (int)(1.0 / timePerFrame.TotalSeconds);

			VFW.AVISTREAMINFO psi;
			psi = new VFW.AVISTREAMINFO();
			psi.fccType = VFW.streamtypeVIDEO;
			psi.fccHandler = (int)selectedCompressor;
			psi.dwFlags = 0;
			psi.dwCaps = 0;
			psi.wPriority = 0;
			psi.wLanguage = 0;
			psi.dwScale = 1;
			psi.dwRate = fps;
			psi.dwStart = 0;
			psi.dwLength = 0;
			psi.dwInitialFrames = 0;
			// One uncompressed frame is the suggested buffer size, because each AVIStreamWrite
			// hands over exactly one frame.
			psi.dwSuggestedBufferSize = height * stride;
			psi.dwQuality = -1; // default
			psi.dwSampleSize = 0;
			psi.rcFrame.top = 0;
			psi.rcFrame.left = 0;
			psi.rcFrame.bottom = (uint)height;
			psi.rcFrame.right = (uint)width;
            psi.szName = new UInt16[64];
            psi.dwEditCount = 0;
            psi.dwFormatChangeCount = 0;

            hr = VFW.AVIFileCreateStream(aviFile, out videoStream, ref psi);
			if (hr != 0)
				throw new Exception("AVIFileCreateStream: " + hr);
            
			compressOptions = new VFW.AVICOMPRESSOPTIONS();
			compressOptions.fccType = (uint)VFW.streamtypeVIDEO;
			compressOptions.fccHandler = selectedCompressor;
			compressOptions.dwKeyFrameEvery = 1;
			compressOptions.dwQuality = 10000;
			compressOptions.dwFlags = 0;
			compressOptions.dwBytesPerSecond = 0;
			compressOptions.lpFormat = new IntPtr(0);
			compressOptions.cbFormat = 0;
			compressOptions.lpParms = new IntPtr(0);
			compressOptions.cbParms = 0;
			compressOptions.dwInterleaveEvery = 0;

            // A previous GetOptions result overrides everything set above, including the handler.
            if (DefaultCompressOptions != null)
            {
                compressOptions = DefaultCompressOptions.ToStruct();
            }

			hr = VFW.AVIMakeCompressedStream(out compressedStream, videoStream, ref compressOptions, 0);
            if (hr != 0)
                throw new Exception("Exception in AVIMakeCompressedStream: " + hr);

            // Describes the frames handed to AddFrame: uncompressed 24-bit RGB with a positive
            // height, which in the BMP format means rows are stored bottom-up.
            VFW.BITMAPINFOHEADER bmpInfo = new VFW.BITMAPINFOHEADER();
            bmpInfo.biSize = Marshal.SizeOf(bmpInfo);// 40
            bmpInfo.biWidth = width;
            bmpInfo.biHeight = height;
            bmpInfo.biPlanes = 1;
            bmpInfo.biCompression = 0; // BI_RGB;
            bmpInfo.biBitCount = 24;
            bmpInfo.biSizeImage = frameSize;

			hr = VFW.AVIStreamSetFormat(compressedStream, 0, ref bmpInfo, bmpInfo.biSize);
			if (hr != 0) 
                throw new Exception("VideoStreamSetFormat: " + hr);
		}

        /// <summary>
        /// Makes a throwaway 320x240 exporter at 30 fps so that AVISaveOptions has a real
        /// compressed stream to show options for, then stores the result as DefaultCompressOptions.
        /// </summary>
        public static void GetOptions(IntPtr hwnd, String tmpPath)
        {
            String tmpFile = tmpPath + "\\9876543210_codec_test.avi";

            AviExporter exporter = new AviExporter(tmpFile, 320, 240, TimeSpan.FromSeconds(1.0/30.0));

            VFW.AVICOMPRESSOPTIONS_CLASS options = new VFW.AVICOMPRESSOPTIONS_CLASS();
            options.fccType = (uint)VFW.streamtypeVIDEO;
            options.fccHandler = selectedCompressor;
            options.lpParms = IntPtr.Zero;
            options.lpFormat = IntPtr.Zero;

            bool result = VFW.AVISaveOptions((IntPtr)0, (uint)3,
                                                1,
                                                ref exporter.compressedStream,
                                                ref options);

            // The options are copied whether or not the dialog returned true.
            DefaultCompressOptions = new VFW.AVICOMPRESSOPTIONS_CLASS();
            DefaultCompressOptions.fccType = options.fccType;
            DefaultCompressOptions.fccHandler = options.fccHandler;
            DefaultCompressOptions.dwKeyFrameEvery = options.dwKeyFrameEvery;
            DefaultCompressOptions.dwQuality = options.dwQuality;
            DefaultCompressOptions.dwFlags = options.dwFlags;
            DefaultCompressOptions.dwBytesPerSecond = options.dwBytesPerSecond;
            DefaultCompressOptions.lpFormat = options.lpFormat;
            DefaultCompressOptions.cbFormat = options.cbFormat;
            DefaultCompressOptions.lpParms = options.lpParms;
            DefaultCompressOptions.cbParms = options.cbParms;
            DefaultCompressOptions.dwInterleaveEvery = options.dwInterleaveEvery;

            exporter.Close();
            File.Delete(tmpFile);

            // A new exporter is built with the chosen options; if the codec rejects them, the
            // stored options are cleared before the error is rethrown, so later exporters fall
            // back to selectedCompressor.
            if (result)
            {//check if it is valid:
                try
                {
                    exporter = new AviExporter(tmpFile, 320, 240, TimeSpan.FromSeconds(1.0 / 30.0));
                    exporter.Close();
                    File.Delete(tmpFile);
                }
                catch (Exception ex)
                {
                    DefaultCompressOptions = null;
                    throw ex;
                }
            }
        }

        public void FlipVertical(byte[] fromData, IntPtr toBuffer)
        {
            FlipVertical(fromData, toBuffer, width, height);
        }
        /// <summary>
        /// Copies source row height-1-y to destination row y, so the first row of a top-down array
        /// becomes the last row of the bottom-up buffer; fromData must hold at least height*width*3
        /// bytes.
        /// </summary>
        public static void FlipVertical(byte[] fromData, IntPtr toBuffer, int width, int height)
        {
            int stride = width * BYTES_PER_PIXEL;
            IntPtr ptr = toBuffer;
            for (int y = 0; y < height; y++)
            {
                int offset = (height - 1 - y) * stride;
                System.Runtime.InteropServices.Marshal.Copy(fromData, offset, ptr, stride);
                ptr = new IntPtr(ptr.ToInt64() + stride);
            }
        }

        /// <summary>
        /// data is expected top-down; it is flipped into the instance buffer so it matches the
        /// bottom-up format declared in the constructor.
        /// </summary>
        public void AddFrame(byte[] data)
        {
            FlipVertical(data, buffer);
            AddFrame(buffer);
        }
        /// <summary>
        /// The buffer must hold frameSize bytes that are already bottom-up; ThreadedAviExporter
        /// calls this overload directly with its own buffers, so those bytes are written without
        /// flipping.
        /// </summary>
        public void AddFrame(IntPtr buffer)
        {
            int hr = VFW.AVIStreamWrite(compressedStream, framesCount, 1, buffer, frameSize, 0x10, 0, 0);
            if (hr != 0)
                throw new Exception("Exception in VideoStreamWrite: " + hr);

            framesCount++;
        }

        /// <summary>
        /// Releases in reverse order of creation, then frees the flip buffer and calls AVIFileExit
        /// to balance the AVIFileInit in the constructor.
        /// </summary>
        public void Close()
        {
            VFW.AVIStreamRelease(compressedStream);
            VFW.AVIStreamRelease(videoStream);
            VFW.AVIFileRelease(aviFile);
            Marshal.FreeHGlobal(buffer);

            VFW.AVIFileExit();
        }
    }
}
