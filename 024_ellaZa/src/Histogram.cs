using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

internal sealed class Histogram : IBinaryPersistable
{
	private long baseValue;
	private int count;
	private readonly int[] values = new int[ (int) 0x100 ];

	public
	Histogram ()
	{

	}

	public Int64 GetBaseValue () { var self = this ;
	return self .baseValue ; } public void SetBaseValue (Int64 value ) { baseValue = value ; } public Int32 GetCount () { var self = this ;
	return self .count ; } private void SetCount (Int32 value ) { count = value ; } public Boolean IsFull () { return GetCount ( ) == 256 ; } public void Add (Int32 value ) { {
				if ( IsFull ( ) ) throw new InvalidOperationException ( StringLookup . rd ( -1322483995 ) ) ;
				var target = values ; var position = GetCount ( ) ;
				SetCount ( position + 1 ) ;
				target [ (int)(position) ] = value ;
			} } public Int32 GetSample (Int32 index ) { var self = this ;
	return values [ (int)(index ) ] ; } public Int64 SumPrefix (Int32 length ) { { var sum = GetBaseValue ( ) ;
				for ( Int32 i = 0 ; i < length ; i ++ ) sum += values [ i ] ;
				return sum ;
			} } void IBinaryPersistable . Serialize (System . IO . BinaryWriter writer ) { {
				writer . Write ( ( UInt16 ) 25148U ) ;
				writer . Write ( GetBaseValue ( ) ) ;
				writer . Write ( GetCount ( ) ) ;
				for ( Int32 i = 0 ; i < GetCount ( ) ; i ++ ) writer . Write ( values [ i ] ) ;
				writer . Write ( ( UInt16 ) 15970U ) ;
			} } void IBinaryPersistable . Deserialize (System . IO . BinaryReader reader ) { {
				SerializationExtensions . ExpectUInt16 ( reader , ( UInt16 ) 25148U ) ;
				SetBaseValue ( reader . ReadInt64 ( ) ) ;
				SetCount ( reader . ReadInt32 ( ) ) ;
				if ( GetCount ( ) < 0 || GetCount ( ) > 256 ) throw new CorruptDataException ( ) ;
				for ( Int32 i = 0 ; i < GetCount ( ) ; i ++ ) values [ i ] = reader . ReadInt32 ( ) ;
				SerializationExtensions . ExpectUInt16 ( reader , ( UInt16 ) 15970U ) ;
			} } public override Boolean Equals (Object other ) { var obj = other as Histogram ; { if ( obj == null ) return false ;
				if ( GetBaseValue ( ) != obj . GetBaseValue ( ) || GetCount ( ) != obj . GetCount ( ) ) return false ;
				for ( Int32 i = 0 ; i < (int) 0x100 ; i ++ ) if ( values [ i ] != obj . values [ i ] ) return false ;
				return true ;
			} } public override Int32 GetHashCode () { return GetBaseValue ( ) . GetHashCode ( ) ^ GetCount ( ) ; }
}

internal struct Thickness
{
	public static readonly Thickness Empty;
	private readonly Int32 left, top, right, bottom;

	public Thickness (Int32 left , Int32 top , Int32 right , Int32 bottom ) { this.left = left ; this.top = top ; this.right = right ; this.bottom = bottom ; } public Int32 GetLeft () { var self = this ;
	return self .left ; } public Int32 GetTop () { var self = this ;
	return self .top ; } public Int32 GetRight () { var self = this ;
	return self .right ; } public Int32 GetBottom () { var self = this ;
	return self .bottom ; } public Boolean IsEmpty () { return GetRight ( ) == 0 && GetBottom ( ) == 0 ; }
}

internal sealed class ImageSource : SharedFrameBuffer, IBitmapFrame, IBufferFrame
{
	private readonly cytaRia.Imaging.BitmapInfo bitmapInfo;

	private static cytaRia.Imaging.BitmapInfo CreateBitmapInfo (Int32 width , Int32 height , cytaRia.Imaging.BitmapFormat format ) { return new cytaRia.Imaging.BitmapInfo ( ) { Width = width, Height = height, Format = format } ; } public cytaRia.Imaging.BitmapInfo GetBitmapInfo () { var self = this ;
	return self .bitmapInfo ; }
}

internal sealed partial class PaletteImage : IBitmapSource
{
	private readonly Int32 stride;
	private readonly ImageSource image;

	public
	PaletteImage (IFrameMetadata metadata )
	{
		stride = metadata . GetStride ( ) ;
		image = new ImageSource ( metadata . GetWidth ( ) , metadata . GetHeight ( ) , cytaRia.Imaging.BitmapFormat.Rgb24 ) ;
	}

	private static readonly UInt32 [ ] palette ;

	static PaletteImage ()
	{
		var table = new UInt32 [ (int) 8192U ] ;
		palette = table ;
		palette [ 0 ] = Rgb . Bright . ToPacked ( ) ;
		for ( Int32 i = 1 ; i < 1000 ; i ++ ) {
					Double timeSec = i * 8.0 / 1000.0 ;
					Double phase = timeSec - 2.9 ;
					if ( phase > 0.0 ) phase /= 1.3 ;
					if ( phase > 1.1 ) phase = 1.1 + ( phase - 1.1 ) / 1.3 ;
					Double hueDeg = 280.0 + phase * 120.0 / 2.0 ;
					if ( hueDeg > 360.0 ) hueDeg -= 360.0 ;
					Double sat = Math.Min ( 1.0 , 0.6 + ( timeSec - 0.8 ) * 0.4 / 2.0 ) ;
					Double val = Math.Min ( 1.0 , 0.93 + 0.07 * Math.Sin ( phase * 4.0 * Math.PI ) ) ;
					palette [ i ] = Rgb . FromHsv ( hueDeg , sat , val ) . ToPacked ( ) ;
				} for ( var i = 1000 ; i < palette . Length ; i ++ ) palette [ i ] = Rgb . Dark . ToPacked ( ) ; } public IBufferFrame GetBufferFrame () { var self = this ;
	return new SharedFrameBuffer ( self .stride ) ; } public cytaRia.Imaging.BitmapFormat GetFormat () { var self = this ;
	return self .image . GetBitmapInfo ( ) .Format ; } public IBitmapFrame GetBitmapFrame () { var self = this ;
	return self .image ; }

	public void
	SetBuffer (IBufferFrame frame )
	{
		var src = frame . GetBuffer ( ) ;
		try {
			var dst = image . GetBuffer ( ) ;
			try {
				ApplyPalette ( src , dst ) ;
			} finally {
				image . Unlock ( ) ;
			}
		} finally {
			frame . Unlock ( ) ;
		}
	}

	public static UInt32 [ ] CopyPalette (out UInt16 minValue , out UInt16 maxValue ) { minValue = 0 ; maxValue = 8000 ; var res = new UInt32 [ 1000 + 1 ] ; { Array .Copy ( palette , res , res.Length ) ; return res ; } }

	[StructLayout ( LayoutKind . Sequential , Pack = 1 )]
	private struct Rgb
	{
		public Byte Blue ;
		public Byte Green ;
		public Byte Red ;
		private Byte reserved;
		public static readonly Rgb Empty ;
		public static readonly Rgb Dark = new Rgb { Red = 1 , Green = 254 , Blue = 2 } ;
		public static readonly Rgb Bright = new Rgb { Red = 255 , Green = 255 , Blue = 0 } ;

		public static Rgb
		FromHsv (Double hue , Double saturation , Double value )
		{
			Double r, g, b;
			{
				Int32 hueDegreeChunk;
				{
					Double chunk = hue / 60.0 ;
					hueDegreeChunk = ( Int32 ) Math.Floor ( chunk ) ;
				}
				Int32 hueDegreeChunkMod6 = hueDegreeChunk % 6 ;
				Double fractionalChunk ;
				{
					Double chunk = hue / 60.0 ;
					fractionalChunk = chunk - hueDegreeChunk ;
				}
				Double q = value * ( 1.0 - saturation ) ;
				Double t = value * ( 1.0 - fractionalChunk * saturation ) ;
				Double p = value * ( 1.0 - ( 1.0 - fractionalChunk ) * saturation ) ;
				switch ( hueDegreeChunkMod6 )
				{
					case 0 :
						r = value ;
						g = p ;
						b = q ;
						break ;
					case 1 :
						r = t ;
						g = value ;
						b = q ;
						break ;
					case 2 :
						r = q ;
						g = value ;
						b = p ;
						break ;
					case 3 :
						r = q ;
						g = t ;
						b = value ;
						break ;
					case 4 :
						r = p ;
						g = q ;
						b = value ;
						break ;
					case 5 :
						r = value ;
						g = q ;
						b = t ;
						break ;
					default :
						r = g = b = 0.0 ;
						break ;
				}
			}
			return new Rgb { Red = ToByte (r), Green = ToByte (g), Blue = ToByte (b) } ;
		}

		public UInt32
		ToPacked ()
		{
			var red = this . Red ;
			var green = this . Green ;
			var blue = this . Blue ;
			return ( UInt32 ) ( blue + ( green << 8 ) + ( red << 16 ) ) ;
		}

		private static Byte ToByte (Double value ) { return ( Byte ) Math . Min ( 255 , Math . Max ( 0 , ( Int32 ) Math . Round ( 255.0 * value ) ) ) ; }
	}
}


internal sealed class Record : IBinaryPersistable, IVideoFrame, IByteSource
{
	private ChannelInfo kind;
	private Double weight;
	private String name;
	private Byte [ ] payload;
	public readonly List <Nullable <Double>> Samples = new List <Nullable <Double>> ( ) ;
	public readonly List <ChunkNode> Entries = new List <ChunkNode> ( ) ;

	public
	Record ()
	{
		var user = WindowsIdentity .GetCurrent ( ) ;
		if ( user == null ) return ;
		var sid = user .User ;
		if ( sid == null ) return ;
		SetName ( sid .Value ) ;
	}

	public
	Record (IVideoFrame source )
	{
		SetName ( source . GetSourceName ( ) ) ;
		if ( source . GetBytes ( ) != null ) { SetPayload ( new Byte [ source . GetBytes ( ) . Length ] ) ; source . GetBytes ( ) . CopyTo ( GetBytes ( ) , 0 ) ; }
		SetWeight ( source . GetWeight ( ) ) ;
		SetKind ( source . GetFrameInfo ( ) ) ;
		foreach (var item1 in source . GetSamples ( )) Samples . Add ( item1 ) ;
		foreach (var item in source . GetSegments ( )) Entries . Add ( new ChunkNode ( item ) ) ;
	}

	private static readonly String idPrefix = StringLookup . rd ( -1322484071 ) ;
	public ChannelInfo GetFrameInfo () { var self = this ;
	return self .kind ; } public void SetKind (ChannelInfo value ) { kind = value ; } public Double GetWeight () { var self = this ;
	return self .weight ; } public void SetWeight (Double value ) { weight = value ; } public String GetSourceName () { var self = this ;
	return self .name ; } public void SetName (String value ) { name = value ; }

	public static Boolean HasPrefix (String id ) { String str ; return ( str = id ) != null && str . StartsWith ( idPrefix , StringComparison . InvariantCultureIgnoreCase) ; }

	public static String CreateId (Boolean withPrefix ) { var res = withPrefix ? idPrefix : String.Empty ; { return res + Guid .NewGuid ( ) .ToString ( StringLookup . rd ( -1322483987 ) , CultureInfo.InvariantCulture ) ; } }
	public Byte [ ] GetBytes () { var self = this ;
	return self .payload ; } public void SetPayload (Byte [ ] value ) { payload = value ; } public void Serialize (BinaryWriter writer ) { writer . Write ( ( UInt16 ) 18492U ) ; writer . Write ( ( Int16 ) GetFrameInfo ( ) ) ; writer . Write ( GetWeight ( ) ) ; SerializationExtensions . WriteByteArray ( writer , GetBytes ( ) ) ; SerializationExtensions . WriteNullableDoubles ( Samples , writer ) ; ListSerializationExtensions . WriteAll <ChunkNode> ( Entries , writer ) ; writer . Write ( GetSourceName ( ) ) ; writer . Write ( ( UInt16 ) 15944U ) ; } public void Deserialize (BinaryReader reader ) { SerializationExtensions . ExpectUInt16 ( reader , ( UInt16 ) 18492U ) ; SetKind ( ( ChannelInfo ) reader . ReadInt16 ( ) ) ; SetWeight ( reader . ReadDouble ( ) ) ; SetPayload ( SerializationExtensions . ReadByteArray ( reader ) ) ; SerializationExtensions . ReadNullableDoubles ( Samples , reader ) ; ListSerializationExtensions . ReadAll <ChunkNode> ( Entries , reader ) ; SetName ( reader . ReadString ( ) ) ; SerializationExtensions . ExpectUInt16 ( reader , ( UInt16 ) 15944U ) ; } public override Boolean Equals (Object other ) { var obj = other as Record ; { if ( obj == null ) return false ; return GetFrameInfo ( ) == obj . GetFrameInfo ( ) && GetWeight ( ) == obj . GetWeight ( ) && SerializationExtensions . BytesEqual ( GetBytes ( ) , obj . GetBytes ( ) ) && SerializationExtensions . NullableDoublesEqual ( Samples , obj . Samples ) && ListSerializationExtensions . SequenceEqualItems <ChunkNode> ( Entries , obj . Entries ) ; } } public override Int32 GetHashCode () { var num1 = GetFrameInfo ( ) ; var num2 = GetWeight ( ) ; { return ( Int32 ) num1 ^ num2 .GetHashCode ( ) ^ SerializationExtensions . BytesHash ( GetBytes ( ) ) ^ SerializationExtensions . NullableDoublesHash ( Samples ) ^ ListSerializationExtensions . GetItemsHash <ChunkNode> ( Entries ) ; } } IReadOnlyList <Nullable <Double>> IVideoFrame . GetSamples () { var self = this ;
	return self .Samples ; } IReadOnlyList <IFrameContainer> IVideoFrame . GetSegments () { var self = this ;
	return self .Entries ; }
}

internal sealed class ChunkReader : IImageCopier
{
	private readonly ByteArrayPair pair;
	private readonly Int32 width, height;
	private readonly BayerPattern pattern;

	public
	ChunkReader (ByteArrayPair pair , Int32 width , Int32 height , BayerPattern pattern )
	{
		this.pair = pair ;
		this.width = width ;
		this.height = height ;
		this.pattern = pattern ;
	}

	public ByteArrayPair GetPair () { var self = this ;
	return self .pair ; }
}

internal sealed class PaddedTransform : ICodecTransform
{
	private readonly ICodecTransform inner;
	private readonly Int32 paddedLength;

	public
	PaddedTransform (ICodecTransform inner , Int32 paddedLength )
	{
		this.inner = inner ;
		this.paddedLength = paddedLength ;
	}

	public Int32 Encode (Byte [ ] src , Int32 srcOffset , Int32 srcLength , Byte [ ] dst , Int32 dstOffset ) { var self = this ;
	return self . inner . Encode ( src , srcOffset , srcLength , dst , dstOffset ) ; }

	public Int32
	Decode (Byte [ ] src , Int32 srcOffset , Int32 srcLength , Byte [ ] dst , Int32 dstOffset )
	{
		var count = inner . Decode ( src , srcOffset , srcLength , dst , dstOffset ) ;
		if ( count < paddedLength )
		{
			count = Math .Max ( 0 , count) ;
			Array . Clear ( dst , count, paddedLength - count ) ;
		}
		return paddedLength ;
	}
}

internal sealed partial class ChunkWriter : IImageDataHolder
{
	private readonly ByteArrayPair pair;
	private readonly Int32 width, height;
	private readonly BayerPattern pattern;

	public
	ChunkWriter (ByteArrayPair pair , Int32 width , Int32 height , BayerPattern pattern )
	{
		this.pair = pair ;
		this.width = width ;
		this.height = height ;
		this.pattern = pattern ;
	}

	public ByteArrayPair GetPair () { var self = this ;
	return self .pair ; }

	public void Write (Byte [ ] src , Int32 offset , Byte [ ] dst ) { Write ( src , offset , dst , out _ ) ; }
}
