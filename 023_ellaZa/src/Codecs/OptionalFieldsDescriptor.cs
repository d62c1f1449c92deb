/*
 * Keeps an ordered list of extra fields for a header type. Each field has a numeric id and a pair
 * of functions that turn it into bytes and back. The list is used to append, read, compare and
 * hash those fields. On the wire each field is written as its id, its byte length and its bytes,
 * and the list ends with a zero id. Ids with no descriptor are skipped when reading, so data that
 * carries unknown fields still loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ellaZa.Codecs
{
	internal class OptionalFieldsDescriptor<T> where T : class
	{
		private readonly List<Descriptor> list = new List<Descriptor>();

		public void RegisterField(int uniqueSaveId, Func<T, byte[]> toBinaryFunc, 
			Action<T, byte[]> fromBinaryAction)
		{
			// Ids must be unique, and a repeated id throws ArgumentException. Ids should also be
			// positive, because reading stops at any id of zero or less.
			var duplicate = this.GetDescriptorById (uniqueSaveId);
			if (duplicate.HasValue)
				throw new ArgumentException ("saveId is not unique for " + uniqueSaveId, "uniqueSaveId");

			var descr = new Descriptor 
			{ 
				SaveId = uniqueSaveId,
				ToBinaryFunc = toBinaryFunc,
				FromBinaryAction = fromBinaryAction
			};

			this.list.Add (descr);
		}

		public void WriteFieldsOf(T obj, BinaryWriter toWriter)
		{
			foreach (var descr in this.list)
			{
				var data = descr.ToBinaryFunc (obj);

				toWriter.Write (descr.SaveId);
				toWriter.Write (data.Length);
				toWriter.Write (data);
			}

			// This terminator is what lets ReadFieldsOf stop before any data that comes after the
			// block.
			toWriter.Write (0); //nul item (no data following)
		}

		public void ReadFieldsOf(T obj, BinaryReader fromReader)
		{ 
			for (; ; )
			{
				// End of stream counts as the end of the list, so data without the zero terminator
				// is still accepted.
				var saveId = this.ReadInt32OrNullIfEof (fromReader);
				if (saveId == null)
					break;

				if (saveId.Value <= 0)
					break; // no more data

				var dataSize = fromReader.ReadInt32 ();
				if (dataSize < 0)
					throw new FileFormatException ();

				var baseStream = fromReader.BaseStream;
				// On a seekable stream, a length larger than the bytes remaining is rejected
				// before the array is allocated.
				if (baseStream.CanSeek && dataSize > baseStream.Length - baseStream.Position)
					throw new FileFormatException ();

				var data = new byte[dataSize];

				var readSize = fromReader.Read (data, 0, dataSize);
				if (readSize != dataSize)
					throw new FileFormatException ();

				// Data for an unknown id has already been read at this point, so it is simply
				// dropped and the loop moves on to the next entry.
				var descr = this.GetDescriptorById (saveId.Value);
				if (descr.HasValue)
					descr.Value.FromBinaryAction (obj, data);
			}
		}

		public bool FieldsValuesAreEqual(T left, T right)
		{
			if (object.ReferenceEquals (left, null))
				return object.ReferenceEquals (right, null);

			if (object.ReferenceEquals (right, null))
				return false;

			// compare as bytes (can't use reference comparison)
			foreach (var descr in this.list)
			{
				// Fields are compared by their serialized bytes rather than by value.
				var leftData = descr.ToBinaryFunc (left);
				var rightData = descr.ToBinaryFunc (right);
				if (!leftData.DeepEquals (rightData))
					return false;
			}

			return true;
		}

		public int GetHashCodeOfFieldsValues(T obj)
		{
			if (object.ReferenceEquals (obj, null))
				return 0;

			var result = 0;

			foreach (var descr in this.list)
			{
				var data = descr.ToBinaryFunc (obj);
				result ^= data.GetDeepHashCode ();
			}

			return result;
		}

		private Descriptor? GetDescriptorById(int saveId)
		{
			// Projecting to Descriptor? makes a miss return null. Without it, FirstOrDefault on
			// the struct would return a zeroed Descriptor with SaveId 0.
			return this.list.Where (item => item.SaveId == saveId).Select (item => new Descriptor? (item)).FirstOrDefault ();
		}

		private int? ReadInt32OrNullIfEof(BinaryReader reader)
		{
			var data = new byte[4];
			var count = reader.Read (data, 0, data.Length);
			if (count == 0)
				return null;

			// Reading one to three bytes here means the id is truncated, which is a format error.
			if (count != data.Length)
				throw new FileFormatException ();

			return BitConverter.ToInt32 (data, 0);
		}

		private struct Descriptor
		{
			public int SaveId;
			public Func<T, byte[]> ToBinaryFunc;
			public Action<T, byte[]> FromBinaryAction;
 		}
	}
}
