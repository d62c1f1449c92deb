/*
 * Exports the depth stream of a recording as files beside the event description: a 16-bit
 * grayscale PNG per selected camera for each frame, then a background PNG and a calibration-table
 * text file per camera. ProcessFrame opens the recording and builds a FrameSlice cache for the
 * camera indices set through SetFrameIndices. HasNextFrame saves the current frame and reports
 * whether to continue, OnAfterWork writes the per-camera extras, and Cleanup releases the reader.
 * Until ProcessFrame has run, HasNextFrame and OnAfterWork write nothing, because both check the
 * reader first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using zalleLixMath;

internal sealed class DepthFrameExporter : RecordingProcessingTask
{
    private IFrameSource m_aReader;

    #region Render-cache
    string m_sEventsDir;
    string m_sEventName;
    int m_nFrameNameExtDigits;
    /// <summary>
    /// Holds one entry per position in GetFrameIndices, in the same order. It is filled by
    /// ProcessFrame and read on every frame.
    /// </summary>
    FrameSlice[] m_aRawImagesCache;
    #endregion

    /// <summary>
    /// Must be set before ProcessFrame, which uses its length to size the cache.
    /// </summary>
    private int[] m_aCamerasIndices;
    /// <summary>
    /// Maps a camera index to a letter for file names: index 0 gives A and index 2 gives C. Indices
    /// from 26 upward have no letter.
    /// </summary>
    private static readonly char[] s_aCameraLetters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();

    //************************************************************************

    public int[] GetFrameIndices()
    {
        return m_aCamerasIndices;
    }

    public void SetFrameIndices(int[] a_aValue)
    {
        m_aCamerasIndices = a_aValue;
    }

    #region RecordingProcessingTask implementation

    protected override void ProcessFrame(IFrameSource a_pSource)
    {
        // A second call while the reader is still open throws until Cleanup has cleared it.
        if (m_aReader != null)
            throw new InvalidOperationException();

        // Output goes to the directory of the description path, with names starting from its file
        // name without extension. The recording is read from the path returned by GetName.
        m_sEventsDir = Path.GetDirectoryName(GetDescription());
        m_sEventName = Path.GetFileNameWithoutExtension(GetDescription());
        m_aReader = new FrameReader(new FileStream(GetName(), FileMode.Open, FileAccess.Read, FileShare.Read), true);
        m_aReader.IsFrameAvailable(GetFrameSource().GetStart());

        // Frame numbers are zero-padded to the digit count of the frame total, so 1500 frames give
        // 4 digits.
        m_nFrameNameExtDigits = m_aReader.FrameCount.ToString(CultureInfo.InvariantCulture).Length;
        m_aRawImagesCache = GetRawImagesCache();
    }

    FrameSlice[] GetRawImagesCache()
    {
        List<IFrameSourceInfo> aStreams = m_aReader.GetRecordingInfo().GetFrameEntries().ToList();
        List<IChildrenProvider> aStreamsData = m_aReader.GetFrameReader().GetFrameList().ToList();
        // Single throws unless exactly one stream reports Depth. Its position in the info list
        // picks the data entry at the same position, so the two lists are matched by index.
        IFrameSourceInfo pDepthStream = aStreams.Single(a_pNode => a_pNode.GetFrameInfo() == SensorType.Depth);
        int nStreamIndex = aStreams.IndexOf(pDepthStream);
        IChildrenProvider pDepthData = aStreamsData[nStreamIndex];
        List<ISensorCodeProvider> aCodecs = pDepthStream.GetFrameList().ToList();
        List<IRawDataProvider> aRawData = pDepthData.GetChildren().ToList();
        FrameSlice[] aRawImagesCache = new FrameSlice[GetFrameIndices().Length];
        for (int i = 0; i < aRawImagesCache.Length; i++)
        {
            int nCameraIndex = GetFrameIndices()[i];
            // The camera index selects both that camera's codec and its raw data entry within the
            // depth stream.
            aRawImagesCache[i] = new FrameSlice(nStreamIndex, nCameraIndex, aCodecs[nCameraIndex], aRawData[nCameraIndex]);
        }
        return aRawImagesCache;
    }

    protected override void Cleanup()
    {
        if (this.m_aReader != null)
        {
            this.m_aReader.Dispose();
            this.m_aReader = null;
        }
    }

    protected override bool HasNextFrame()
    {
        // Nothing is written when the reader is missing, no frame data is ready, or the sample
        // count is past the end of the frame source range.
        if (m_aReader == null || m_aReader.GetFrameData() == null || !m_aReader.GetFrameData().IsReady() || m_aReader.GetFrameData().GetSampleCount() > GetFrameSource().GetEnd())
            return false;
        ITimedDataReader pFrame = m_aReader.GetFrameData();
        for (int i = 0; i < GetFrameIndices().Length; i++)
        {// Save decoded depth frames.
            FrameSlice pSlice = m_aRawImagesCache[i];
            // The returned buffer belongs to the slice and is reused on the next decode, so it is
            // written out at once.
            byte[] aData = pSlice.DecodeSlice(pFrame);
            int nCameraIndex = GetFrameIndices()[i];
            string sFilePath = GetFrameFilePath(nCameraIndex, pFrame.GetSampleCount());
            WriteGrayscale16BitmapToFile(pSlice.GetWidth(), pSlice.GetHeight(), aData, sFilePath);
        }
        // The frame is already saved at this point. This check only decides whether another call
        // should follow.
        if (!m_aReader.IsOpen() || GetCurrentFrameIndex() > GetFrameSource().GetEnd())
            return false;

        return true;
    }

    protected override void OnAfterWork()
    {
        if (m_aReader != null && m_aRawImagesCache != null)
        {
            for (int i = 0; i < GetFrameIndices().Length; i++)
            {
                FrameSlice pSlice = m_aRawImagesCache[i];
                int nCameraIndex = GetFrameIndices()[i];
                string sCameraString = GetCameraSuffix(nCameraIndex);
                // The background PNG uses the same extension string as the frame files, with its
                // own parameter string after the camera suffix.
                string sBackgroundFileName = BuildFileName(sCameraString, EncryptedResourceLoader.GetString(382320886), EncryptedResourceLoader.GetString(382320648));
                WriteGrayscale16BitmapToFile(pSlice.GetWidth(), pSlice.GetHeight(), pSlice.Background, sBackgroundFileName);
                string sTableFileName = BuildFileName(sCameraString, EncryptedResourceLoader.GetString(382320669), EncryptedResourceLoader.GetString(382320702));
                // A null calibration table makes the writer return without creating a file.
                WriteVisualisationInfoToFile(pSlice.GetWidth(), pSlice.GetHeight(), pSlice.GetCalibrationTable(), sTableFileName);
            }
        }
    }

    protected override int GetCurrentFrameIndex()
    {
        // Returns -1 when no frame is ready. Otherwise it is the same sample count that
        // HasNextFrame compares with the range end.
        if (m_aReader == null || m_aReader.GetFrameData() == null || !m_aReader.GetFrameData().IsReady())
            return -1;
        return m_aReader.GetFrameData().GetSampleCount();
    }
    #endregion

    #region File names composition
    string GetCameraSuffix(int a_nCameraIndex)
    {
        // With one camera or none, the suffix is empty and names carry no camera letter.
        if (GetFrameIndices().Length <= 1)
            return string.Empty;
        return EncryptedResourceLoader.GetString(382311235) + s_aCameraLetters[a_nCameraIndex].ToString() + EncryptedResourceLoader.GetString(382311259);
    }

    string FrameIndexToName(int a_nFrameIndex)
    {
        // Names are one-based: frame index 6 with 4 digits becomes 0007, placed after the prefix.
        string sFrameIndex = (a_nFrameIndex + 1).ToString(CultureInfo.InvariantCulture).PadLeft(m_nFrameNameExtDigits, '0');
        string sFramePrefix = EncryptedResourceLoader.GetString(382329821);
        return sFramePrefix + sFrameIndex;
    }

    string BuildFileName(string a_sCameraString, string a_sExtParameters, string a_Extension)
    {
        // Joins the pieces without separators, in the order event name, camera suffix, parameters,
        // extension.
        return Path.Combine(m_sEventsDir, m_sEventName + a_sCameraString + a_sExtParameters + a_Extension);
    }

    private string GetFrameFilePath(int a_nCameraIndex, int a_nFrameIndex)
    {
        return BuildFileName(GetCameraSuffix(a_nCameraIndex), FrameIndexToName(a_nFrameIndex), EncryptedResourceLoader.GetString(382320648));
    }
    #endregion

    private void WriteGrayscale16BitmapToFile(int a_nWidth, int a_nHeight, byte[] a_aPixels, string a_sFileName)
    {
        // Gray16 uses two bytes per pixel, so the stride is width * 2, for example 1024 bytes for
        // width 512. The buffer must hold at least height * stride bytes. Resolution is fixed at
        // 150 dpi on both axes.
        BitmapSource pBitmapSource = BitmapSource.Create(a_nWidth, a_nHeight,
                    150, 150, PixelFormats.Gray16, null, a_aPixels, a_nWidth * 2 /*stride*/);
        PngBitmapEncoder pEncoder = new PngBitmapEncoder();
        pEncoder.Frames.Add(BitmapFrame.Create(pBitmapSource));
        // FileMode.Create replaces any existing file of the same name.
        using (FileStream pStream = new
        FileStream(a_sFileName, FileMode.Create, FileAccess.Write))
            pEncoder.Save(pStream);
    }

    private void WriteVisualisationInfoToFile(int a_nWidth, int a_nHeight,
            Vector2d[] a_aMapArray, string a_sFileName)
    {
        if (a_aMapArray == null)
            return; // No info.

        using (FileStream pFileStream = new
        FileStream(a_sFileName, FileMode.Create, FileAccess.Write))
        using (StreamWriter writer = new
        StreamWriter(pFileStream, Encoding.UTF8))
        {
            // Eleven fixed header lines come from resources before the table data.
            writer.WriteLine(EncryptedResourceLoader.GetString(382320691));
            writer.WriteLine(EncryptedResourceLoader.GetString(382321593));
            writer.WriteLine(EncryptedResourceLoader.GetString(382321446));
            writer.WriteLine(EncryptedResourceLoader.GetString(382321525));
            writer.WriteLine(EncryptedResourceLoader.GetString(382321398));
            writer.WriteLine(EncryptedResourceLoader.GetString(382321180));
            writer.WriteLine(EncryptedResourceLoader.GetString(382321186));
            writer.WriteLine(EncryptedResourceLoader.GetString(382321227));
            writer.WriteLine(EncryptedResourceLoader.GetString(382324144));
            writer.WriteLine(EncryptedResourceLoader.GetString(382324035));
            writer.WriteLine(EncryptedResourceLoader.GetString(382323896));
            for (int y = 0, index = 0; y < a_nHeight; y++)
            {
                // A line break comes before each row rather than after it. As a result, an empty
                // line separates the header from the first row, and the last row has no trailing
                // newline.
                writer.WriteLine();
                for (int x = 0; x < a_nWidth; x++)
                {
                    if (x != 0) writer.Write('\t');
                    // Reads the table in row-major order, so it needs at least width * height
                    // entries. Each tab-separated cell is X, a resource-defined separator, then Y,
                    // formatted in invariant culture.
                    Vector2d coords = a_aMapArray[index++];
                    writer.Write(coords.X.ToString(CultureInfo.InvariantCulture) + EncryptedResourceLoader.GetString(382323909) +
                        coords.Y.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
    }

    private sealed class FrameSlice
    {
        private readonly int m_nStreamIndex;
        private readonly int m_nCameraIndex;
        private readonly DepthSubtractedBackgroundCodec m_pCodec;
        private readonly BackgroundSettings m_pBackgroundProcessor;
        private readonly byte[] m_aDecoded;
        private readonly byte[] m_aProcessed;

        public FrameSlice(int a_nStreamIndex, int a_nCameraIndex, ISensorCodeProvider a_pCodeProvider, IRawDataProvider a_pRawDataProvider)
        {
            m_nStreamIndex = a_nStreamIndex;
            m_nCameraIndex = a_nCameraIndex;
            m_pCodec = new DepthSubtractedBackgroundCodec(a_pCodeProvider, a_pRawDataProvider);
            // Background processing applies only when the codec reports itself enabled. Otherwise
            // DecodeSlice returns the decoded bytes unchanged.
            m_pBackgroundProcessor = m_pCodec.IsEnabled() ? new BackgroundSettings(m_pCodec.Background) : null;
            // Both buffers are sized by the codec's GetFrameCount and kept for the slice's
            // lifetime, so every decode reuses them.
            m_aDecoded = new byte[m_pCodec.GetFrameCount()];
            m_aProcessed = new byte[m_pCodec.GetFrameCount()];
        }

        public int GetWidth()
        {
            return m_pCodec.GetFrameWidth();
        }

        public int GetHeight()
        {
            return m_pCodec.GetFrameHeight();
        }

        public byte[] Background
        {
            get { return m_pCodec.Background.primary; }
        }

        public Vector2d[] GetCalibrationTable()
        {
            zalleLixDepthSensorCalibration.IDepthToCameraSpaceTable pTable = m_pCodec.GetFrameInfo().GetCameraSpaceTable();
            if (pTable == null)
                return null;
            return pTable.AsArray;
        }

        public byte[] DecodeSlice(ITimedDataReader a_pReader)
        {
            int nSize, nOffset;
            // GetRange gives the size and offset of this stream's camera data inside the frame's
            // raw bytes.
            a_pReader.GetRange(m_nStreamIndex, m_nCameraIndex, out nSize, out nOffset);
            nSize = m_pCodec.Decode(a_pReader.GetRawData(), nOffset, nSize, m_aDecoded);
            // The decoder must fill the whole buffer; any other decoded size throws
            // InvalidDataException.
            if (nSize != m_aDecoded.Length)
                throw new InvalidDataException();
            if (m_pBackgroundProcessor == null)
                return m_aDecoded;
            m_pBackgroundProcessor.ProcessBackground(m_aDecoded, m_aProcessed);
            return m_aProcessed;
        }
    }
}
