/*
 * Holds the migration's compression settings: the method to apply, defaulting to None, and a JPEG
 * quality level defaulting to 70.
 */
using ellaZa.Migration.Contracts;

namespace ellaZa.Migration
{
  public enum CompressionMethod
  {
    None, 
    [System.ComponentModel.Description("JPEG")]
    Jpeg, 
    [System.ComponentModel.Description("Background subtraction")]
    BackgroundSubtraction
  }

  public class CompressionOptions
  {
    private CompressionMethod compressionMethod = CompressionMethod.None;
    public CompressionMethod CompressionMethod
    {
      get { return compressionMethod; }
      set { compressionMethod = value; }
    }

    /// <summary>
    /// The JpegQuality setter stores any int as given, with no range check.
    /// </summary>
    private int jpegQuality = 70;

    public int JpegQuality
    {
      get { return jpegQuality; }
      set { jpegQuality = value; }
    }
  }
}
