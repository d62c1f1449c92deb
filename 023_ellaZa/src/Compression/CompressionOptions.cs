/*
 * Carries the chosen compression method and JPEG quality. The setter stores any value; the min and
 * max constants are not applied here.
 */
namespace ellaZa.Compression
{
	public class CompressionOptions
	{
		public static readonly int MinJpegQuality = 30;
		public static readonly int MaxJpegQuality = 100;
		public static readonly int DefaultJpeqQuality = 70;

		private int jpegQuality = DefaultJpeqQuality;
		private CompressionMethod compressionMethod;

		public static CompressionOptions None
		{
			get 
			{ 
				// Returns a new instance on each access, with the default method value and quality
				// 70, so callers can change it without affecting anyone else.
				return new CompressionOptions(); 
			}
		}
 
		public CompressionMethod CompressionMethod
		{
			get
			{
				return this.compressionMethod;
			}

			set 
			{ 
				this.compressionMethod = value;
			}
		}
 
		public int JpegQuality
		{
			get
			{
				return this.jpegQuality;
			}

			set 
			{ 
				this.jpegQuality = value;
			}
		}
	}
}
