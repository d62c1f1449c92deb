/*
 * Declares the file type entry for 3DRAW files, with its display description.
 */
using cytaRia;

internal sealed class RawFileTypes : FileTypesGroup
{
	public static readonly FileType SourceFileType = new FileType("3DRAW", "3DRAW files");
}
