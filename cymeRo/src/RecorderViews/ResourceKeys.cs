/*
 * Holds six strings, each fetched from the global ResourceKeys.axl lookup before its first use.
 * RecordStageView's hyperlink click handler passes StringKey2 to HostWindow.gfz.
 */
namespace RecorderViews
{
	internal static class ResourceKeys
	{
		public static readonly string StringKey1 = global::ResourceKeys.axl(-721554235);

		public static readonly string StringKey2 = global::ResourceKeys.axl(-721554134);

		public static readonly string StringKey3 = global::ResourceKeys.axl(-721554124);

		public static readonly string StringKey4 = global::ResourceKeys.axl(-721554072);

		public static readonly string StringKey5 = global::ResourceKeys.axl(-721554050);

		public static readonly string StringKey6 = global::ResourceKeys.axl(-721554105);
	}
}
