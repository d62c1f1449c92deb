namespace quasaNia.Codecs
{
	/// <summary>
	/// The numbers are codec identifiers stored as short. Existing values must not be renumbered.
	/// </summary>
	public enum LiveCodecTypeId : short
	{
		//Depth
		DepthPixels				= 0xC9,	//0xc9 = 201.

		//Skeleton
		Skeleton				= 0x191,	//0x191 = 401.
	};
}
