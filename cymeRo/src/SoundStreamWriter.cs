/*
 * Exports a recording's sound to a wave stream as a processing task. ProcessFrame opens a cursor
 * over the frame source's start-to-end range and an output stream, joined by a double-buffered
 * pump. Each successful HasNextFrame advances the cursor and pumps once. OnAfterWork releases the
 * pump and closes the output, and Cleanup disposes what remains.
 */
using cymeRo.Core.Player;
using System;
using System.IO;
using System.Threading.Tasks;

internal sealed class SoundStreamWriter : RecordingProcessingTask
{
   private readonly SoundFormat m_Format;
   private FrameCursor m_Cursor;
   private Stream m_Output;
   private DoubleBufferedPump m_Pump;

   public SoundStreamWriter(SoundFormat format)
   {
      m_Format = format;
   }

   protected override void ProcessFrame(IFrameSource source)
   {
      m_Cursor = FrameCursor.Open(source, GetFrameSource().GetStart(), new int?(GetFrameSource().GetEnd()));
      if (m_Cursor == null)
      {
         // With no cursor, only an error message is set, and no output or pump is created.
         ErrorMessage = string.Format(EncryptedResourceLoader.GetString(382324611), GetName());
         return;
      }
      m_Output = WaveStreamFactory.OpenWaveStream(GetDescription(), m_Cursor.GetFrameBuffer(), m_Format);
      // The pump reads through the cursor and writes with the stream's asynchronous write.
      m_Pump = new DoubleBufferedPump(new Func<Action<byte[], int, int>, int>(m_Cursor.ReadFrame), new Func<byte[], int, int, Task>(m_Output.WriteAsync));
   }

   protected override void Cleanup()
   {
      // Each field is set to null after disposal, so a repeated Cleanup does nothing.
      if (m_Pump != null)
      {
         m_Pump.Dispose();
         m_Pump = null;
      }
      if (m_Cursor != null)
      {
         m_Cursor.Dispose();
         m_Cursor = null;
      }
      if (m_Output != null)
      {
         m_Output.Dispose();
         m_Output = null;
      }
   }

   protected override bool HasNextFrame()
   {
      bool hasNext = m_Cursor.MoveNext();
      if (hasNext)
         m_Pump.Pump();
      return hasNext;
   }

   protected override void OnAfterWork()
   {
      // The pump is released while the stream it writes to is still open.
      m_Pump.Release();
      m_Output.Close();
   }

   protected override int GetCurrentFrameIndex()
   {
      return m_Cursor.GetCurrentIndex();
   }
}
