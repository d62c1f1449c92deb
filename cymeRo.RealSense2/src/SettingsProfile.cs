/*
 * Holds a named set of string settings, either read from INI sections or captured from a live
 * sensor and frame processor, and writes them back. Keys carry a group prefix (depth, color,
 * temporal, spatial, disparity) followed by the option's enum name. Numbers are written and parsed
 * with the invariant culture. HaveConflicts and IsApplicableTo let callers check whether two
 * profiles clash and whether a profile fits a video mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace cymeRo.RealSense2
{
	using cytaRia;
	using Base.VideoSource;

	internal sealed class SettingsProfile
	{
		private const string
			KEY_PREFIX_DEPTH = "Depth.",
			KEY_PREFIX_COLOR = "Color.",
			KEY_PREFIX_PROCESSING_TEMPORAL = "Processing.Temporal.",
			KEY_PREFIX_PROCESSING_SPATIAL = "Processing.Spatial.",
			KEY_PREFIX_PROCESSING_DISPARITY = "Processing.Disparity.",
			KEY_ENABLED = "Enabled",
			KEY_DISPLAY_NAME = "DisplayName",
			KEY_APPLICABLE_FPS = "Applicable.FramesPerSecond";

		/// <summary>
		/// Keys are full prefixed names. The DisplayName and Applicable.FramesPerSecond metadata
		/// keys sit alongside the option keys.
		/// </summary>
		private readonly IReadOnlyDictionary<string, string> values;

		private SettingsProfile(IReadOnlyDictionary<string, string> values, string name = null)
		{
			this.Name = name;
			this.values = values;
		}

		public string Name { get; set; }

		/// <summary>
		/// Falls back to the section name when there is no DisplayName key.
		/// </summary>
		public string DisplayName => values.TryGetValue(KEY_DISPLAY_NAME, out string name) ? name : Name;

		public override string ToString()
		{
			return "[" + Name + "]" + Environment.NewLine +
				string.Join(Environment.NewLine, values.Select(kv => kv.Key + "=" + kv.Value));
		}

		/// <summary>
		/// Two profiles conflict only when a key in one of the settings groups appears in both with
		/// different text. Keys missing from either side never count, and neither do metadata keys.
		/// Because the comparison is by string, 1 and 1.0 differ.
		/// </summary>
		public static bool HaveConflicts(SettingsProfile profile1, SettingsProfile profile2)
		{
			foreach (KeyValuePair<string, string> kv1 in profile1.values)
			{
				if ((kv1.Key.StartsWith(KEY_PREFIX_DEPTH) || kv1.Key.StartsWith(KEY_PREFIX_COLOR) ||
					kv1.Key.StartsWith(KEY_PREFIX_PROCESSING_TEMPORAL) || kv1.Key.StartsWith(KEY_PREFIX_PROCESSING_SPATIAL) ||
					kv1.Key.StartsWith(KEY_PREFIX_PROCESSING_DISPARITY))
					&& profile2.values.TryGetValue(kv1.Key, out string value2) && kv1.Value != value2)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// With nonDefaultOnly set, options still at their default are omitted. Filter options are
		/// recorded only for enabled filters, while every Enabled flag is always written.
		/// </summary>
		public static SettingsProfile FromCurrentValues(SensorHandler sensorHandler, FrameProcessor processor,
			bool nonDefaultOnly = true)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();

			AddOptionValues(values, sensorHandler.DepthOptions.Values, KEY_PREFIX_DEPTH, nonDefaultOnly);
			AddOptionValues(values, sensorHandler.ColorOptions.Values, KEY_PREFIX_COLOR, nonDefaultOnly);

			if (processor.EnableTemporal)
			{
				values.Add($"{KEY_PREFIX_PROCESSING_TEMPORAL}{KEY_ENABLED}", bool.TrueString);
				AddOptionValues(values, processor.TemporalOptions.Values, KEY_PREFIX_PROCESSING_TEMPORAL, nonDefaultOnly);
			}
			else
			{
				values.Add($"{KEY_PREFIX_PROCESSING_TEMPORAL}{KEY_ENABLED}", bool.FalseString);
			}

			if (processor.EnableSpatial)
			{
				values.Add($"{KEY_PREFIX_PROCESSING_SPATIAL}{KEY_ENABLED}", bool.TrueString);
				AddOptionValues(values, processor.SpatialOptions.Values, KEY_PREFIX_PROCESSING_SPATIAL, nonDefaultOnly);
			}
			else
			{
				values.Add($"{KEY_PREFIX_PROCESSING_SPATIAL}{KEY_ENABLED}", bool.FalseString);
			}

			values.Add($"{KEY_PREFIX_PROCESSING_DISPARITY}{KEY_ENABLED}",
				processor.EnableDisparity.ToString(CultureInfo.InvariantCulture));

			return new SettingsProfile(values, "(current)");
		}

		private static void AddOptionValues(IDictionary<string, string> values, IEnumerable<RSOption> options, string keyPrefix,
			bool nonDefaultOnly)
		{
			foreach (RSOption option in options)
			{
				if (nonDefaultOnly && option.Value == option.Default)
				{
					continue;
				}

				string key = keyPrefix + option.Key.ToString();
				string valueString = option.Value.ToString(CultureInfo.InvariantCulture);
				// Dictionary.Add throws on a duplicate key, so option keys must be unique within
				// each prefix.
				values.Add(key, valueString);
			}
		}

		/// <summary>
		/// A null mode or a missing FPS key makes the profile applicable. Otherwise the key holds
		/// comma-separated rates, and unparsable entries become -1 and never match. For example,
		/// "15,30" accepts 30 fps and rejects 60.
		/// </summary>
		public bool IsApplicableTo(VideoMode videoMode)
		{
			if (videoMode == null)
			{
				return true;
			}

			if (values.TryGetValue(KEY_APPLICABLE_FPS, out string applicableFpsString))
			{
				if (!applicableFpsString.Split(',').Select(p => int.TryParse(p, out int i) ? i : -1).Contains(videoMode.FramesPerSecond))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Options absent from the profile keep their current values. A missing or non-True Enabled
		/// key, however, switches that filter or disparity off.
		/// </summary>
		public void ApplyTo(SensorHandler sensorHandler, FrameProcessor processor)
		{
			ApplyToOptions(sensorHandler.DepthOptions.Values, KEY_PREFIX_DEPTH);
			ApplyToOptions(sensorHandler.ColorOptions.Values, KEY_PREFIX_COLOR);

			if (values.TryGetValue(KEY_PREFIX_PROCESSING_TEMPORAL + KEY_ENABLED, out string temporalEnabledString)
				&& string.Equals(temporalEnabledString, bool.TrueString, StringComparison.InvariantCultureIgnoreCase))
			{
				processor.EnableTemporal = true;
				ApplyToOptions(processor.TemporalOptions.Values, KEY_PREFIX_PROCESSING_TEMPORAL);
			}
			else
			{
				processor.EnableTemporal = false;
			}

			if (values.TryGetValue(KEY_PREFIX_PROCESSING_SPATIAL + KEY_ENABLED, out string spatialEnabledString)
				&& string.Equals(spatialEnabledString, bool.TrueString, StringComparison.InvariantCultureIgnoreCase))
			{
				processor.EnableSpatial = true;
				ApplyToOptions(processor.SpatialOptions.Values, KEY_PREFIX_PROCESSING_SPATIAL);
			}
			else
			{
				processor.EnableSpatial = false;
			}

			processor.EnableDisparity = values.TryGetValue(KEY_PREFIX_PROCESSING_DISPARITY + KEY_ENABLED, out string disparityEnabledString)
				&& string.Equals(disparityEnabledString, bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
		}

		private void ApplyToOptions(IEnumerable<RSOption> options, string keyPrefix)
		{
			foreach (RSOption option in options)
			{
				string key = keyPrefix + option.Key.ToString(), valueString;

				// A value that fails to parse is skipped, leaving that option unchanged.
				if (values.TryGetValue(key, out valueString)
					&& float.TryParse(valueString, NumberStyles.Any, CultureInfo.InvariantCulture, out float value))
				{
					option.Value = value;
				}
			}
		}

		/// <summary>
		/// Lazily yields one profile per INI section, named after the section. A later duplicate
		/// key within a section overwrites the earlier one.
		/// </summary>
		public static IEnumerable<SettingsProfile> FromFile(string path)
		{
			foreach (var group in FileUtils.ReadIniFile(path))
			{
				var values = new Dictionary<string, string>();

				foreach (var kvp in group)
				{
					values[kvp.Key] = kvp.Value;
				}

				yield return new SettingsProfile(values, group.Key);
			}
		}
	}
}
