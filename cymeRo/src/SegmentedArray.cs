/*
 * Stores variable-length runs of value-type elements back to back in one Items array, with
 * SegmentEnds holding the exclusive end index of each run. AppendSegment writes the segments in
 * index order, and the indexer returns a Segment view over the shared array.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

internal sealed class SegmentedArray<T> where T : struct
{
   /// <summary>
   /// Segment i spans from SegmentEnds[i - 1], or 0 for the first segment, up to SegmentEnds[i].
   /// </summary>
   public readonly int[] SegmentEnds;

   public readonly T[] Items;

   public SegmentedArray( int segmentCount, int capacity )
   {
      SegmentEnds = new int[segmentCount];
      Items = new T[capacity];
   }

   public static readonly int ElementSize = Marshal.SizeOf<T>();

   public int GetSegmentCount()
   {
      return SegmentEnds.Length;
   }

   public Segment this[int index]
   {
      get
      {
         Segment segment = default( Segment );
         segment.Items = Items;
         segment.Start = index > 0 ? SegmentEnds[index - 1] : 0;
         segment.End = SegmentEnds[index];
         return segment;
      }
   }

   public SegmentedArray<T> Clone()
   {
      SegmentedArray<T> copy = new SegmentedArray<T>( GetSegmentCount(), Items.Length );
      CopyTo( copy );
      return copy;
   }

   public void CopyTo( SegmentedArray<T> target )
   {
      Array.Copy( SegmentEnds, target.SegmentEnds, SegmentEnds.Length );
      // Copies only the used part of Items, up to the last segment's end; Last throws when there
      // are no segments.
      Array.Copy( Items, target.Items, SegmentEnds.Last() );
   }

   public void ClearEnds()
   {
      Array.Clear( SegmentEnds, 0, SegmentEnds.Length );
   }

   public void AppendSegment( int index, T[] source, int sourceOffset, int length )
   {
      int start = index > 0 ? SegmentEnds[index - 1] : 0;
      int end = start + length;
      // Writing a segment sets it and every later segment to the new end, which empties the later
      // ones. Example: ends [3, 5, 5] with a length of 4 at index 1 become [3, 7, 7].
      for( int i = index; i < SegmentEnds.Length; i++ )
      {
         SegmentEnds[i] = end;
      }
      Array.Copy( source, sourceOffset, Items, start, length );
   }

   public void AppendSegment( int index, T[] source )
   {
      AppendSegment( index, source, 0, source.Length );
   }

   public void AppendSegment( int index, Segment segment )
   {
      AppendSegment( index, segment.Items, segment.Start, segment.Length() );
   }

   public struct Segment
   {
      public T[] Items;

      public int Start;

      public int End;

      public int Length()
      {
         return End - Start;
      }

      public bool IsEmpty()
      {
         return Length() <= 0;
      }

      public bool Contains( int index )
      {
         // Index here is absolute in Items, unlike the indexer below, which counts from Start and
         // does not check End.
         if( Start > index )
         {
            return false;
         }
         return index < End;
      }

      public T this[int index]
      {
         get
         {
            return Items[Start + index];
         }
      }

      public T[] ToArray()
      {
         return Items.Skip( Start ).Take( Length() ).ToArray();
      }
   }
}
