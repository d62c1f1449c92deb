using LZ4Sharp;


/// <summary>
/// Выполняет упаковку и распаковку блоков данных алгоритмом LZ4.
/// </summary>
internal sealed class Lz4Codec : ITransformBlock
{
	private readonly ILZ4Compressor compressor;
	private readonly ILZ4Decompressor decompressor;

	/// <summary>
	/// Создает новый экземпляр класса.
	/// </summary>
	public Lz4Codec()
	{
		compressor = LZ4CompressorFactory.CreateNew();
		decompressor = LZ4DecompressorFactory.CreateNew();
	}

	/// <summary>
	/// Выполняет упаковку данных из буфера <paramref name="source"/> в буфер
	/// <paramref name="destination"/>.
	/// </summary>
	/// <param name="source">Буфер источника.</param>
	/// <param name="sourceOffset">Смещение в исходных данных.</param>
	/// <param name="count">Сжимаемое количество данных.</param>
	/// <param name="destination">Буфер назначения.</param>
	/// <param name="destinationOffset">Смещение в буфере назначения.</param>
	public int TransformBlock(byte[] source, int sourceOffset, int count, byte[] destination, int destinationOffset)
	{
		// Output always starts at index 0 of the destination; destinationOffset is not passed on.
		return compressor.Compress(source, sourceOffset, count, destination, 0);
	}

	/// <summary>
	/// Выполняет распаковку данных из буфера <paramref name="source"/> в буфер
	/// <paramref name="destination"/>.
	/// </summary>
	/// <param name="source">Буфер источника.</param>
	/// <param name="sourceOffset">Смещение в исходных данных.</param>
	/// <param name="count">Распаковываемое количество байтов.</param>
	/// <param name="destination">Буфер назначения.</param>
	/// <param name="destinationOffset">Смещение в буфере назначения.</param>
	public int TransformFinalBlock(byte[] source, int sourceOffset, int count, byte[] destination, int destinationOffset)
	{
		// Here count is passed as the output length, and output starts at index 0 of the
		// destination.
		return decompressor.Decompress(source, sourceOffset, destination, 0, count);
	}

	/// <summary>
	/// Вычисляет наибольшую возможную длину сжатых данных.
	/// </summary>
	/// <param name="length">Длина исходных данных.</param>
	public int GetMaxCompressedLength(int length)
	{
		// Destination buffers for TransformBlock should be at least this long, so compression
		// never runs past the end.
		return compressor.CalculateMaxCompressedLength(length);
	}
}
