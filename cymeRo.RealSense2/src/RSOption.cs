using System;
using Intel.RealSense;
using cytaRia;

namespace cymeRo.RealSense2 {
	/// <summary>
	/// Option descriptor for the GUI. Wraps Intel.RealSense.IOption.
	/// </summary>
	internal class RSOption {
		/// <summary> Object used for printing trace messages. </summary>
		private readonly TraceWriter trace;

		/// <summary> Wrapped option. </summary>
		private readonly IOption impl;

		/// <summary> Function returning description of the option value. </summary>
		private readonly Func<Option, float, string> valueDescriptionGetter;

		/// <summary>
		/// Initializes the object.
		/// </summary>
		private RSOption(IOption impl, Func<Option, float, string> valueDescriptionGetter, string traceName) {
			this.impl = impl;
			this.valueDescriptionGetter = valueDescriptionGetter;

			// The trace writer is created before Name and Kind are computed, because
			// NameFromDescriptionOrKey and DetermineKind read impl, and their failures propagate
			// out of the constructor.
			this.trace = new TraceWriter("RSOption/" + traceName);
			this.Name = NameFromDescriptionOrKey();
			this.Kind = DetermineKind();
		}

		/// <summary>
		/// Wraps an option of a device sensor; value names come from the sensor.
		/// </summary>
		public static RSOption CreateForSensor(Sensor sensor, Option key) {
			return new RSOption(sensor.Options[key], sensor.Options.OptionValueDescription, key.ToString());
		}

		/// <summary>
		/// Wraps an option of a processing block (filter); value names come from the block.
		/// </summary>
		public static RSOption CreateForProcessingBlock(ProcessingBlock block, Option key) {
			return new RSOption(block.Options[key], block.Options.OptionValueDescription, block.GetType().Name + "/" + key);
		}

		/// <summary>
		/// Gets option key.
		/// </summary>
		public Option Key => impl.Key;

		/// <summary>
		/// Gets value indicating whether the option is configurable.
		/// </summary>
		public bool ReadOnly => impl.ReadOnly;

		/// <summary>
		/// Gets or sets option value.
		/// </summary>
		public float Value {
			get => impl.Value;
			set => impl.Value = value;
		}

		/// <summary>
		/// Gets or sets option value ignoring exceptions.
		/// If value cannot be obtained - default value returned. If value cannot be set - error is printed to TRACE.
		/// </summary>
		public float NoThrowValue {
			get {
				try {
					return impl.Value;
				} catch(Exception x) {
					trace.Warning(x, "Cannot get value of option. Returning default value instead");
					try {
						// Fallback chain: current value, then the SDK default, then 0 if both
						// reads throw.
						return impl.Default;
					} catch(Exception y) {
						trace.Warning(y, "Cannot get default value of option");
						return 0f;
					}
				}
			}
			set {
				try {
					impl.Value = value;
				} catch(Exception x) {
					trace.Warning(x, "Cannot set new value to option: " + value.ToString());
				}
			}
		}

		/// <summary>
		/// Gets the minimum value of option.
		/// </summary>
		public float Min => impl.Min;

		/// <summary>
		/// Gets the maximum value of option.
		/// </summary>
		public float Max => impl.Max;

		/// <summary>
		/// Gets the step used for changing option.
		/// </summary>
		public float Step => impl.Step;

		/// <summary>
		/// Gets option default value.
		/// </summary>
		public float Default => impl.Default;

		/// <summary>
		/// Gets the option kind.
		/// </summary>
		public RSOptionKind Kind { get; }

		/// <summary>
		/// Gets option name.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// Gets option description.
		/// </summary>
		public string Description => impl.Description;
		
		/// <summary>
		/// Gets description of the certain option value. Used when option is of Enum kind.
		/// </summary>
		public string GetValueDescription(float value) {
			return valueDescriptionGetter(impl.Key, value);
		}

		/// <summary> Cut off <see cref="Description"/> at first occurrence of one of these characters. </summary>
		private static readonly char[] NAME_CUT_CHARS = { '.', ',', ':', '\r', '\n' };

		/// <summary> Max length of <see cref="Name"/> which gets it's value from <see cref="Description"/>. </summary>
		private const int MAX_NAME_LENGTH = 45;

		/// <summary>
		/// Returns option name parsed from description. If it's longer then <see cref="MAX_NAME_LENGTH"/> then option key name is returned.
		/// </summary>
		private string NameFromDescriptionOrKey() {
			if(impl.Key == Option.VisualPreset) {
				return Properties.Resources.PresetPropertyName; // Use custom resource instead of generated key name
			}
			// RealSense SDK2 doesn't offer user-friendly option names, so we use description for making one: substringing it to first delimiter.
			int firstDelimiterIndex = Description.IndexOfAny(NAME_CUT_CHARS);
			string result = firstDelimiterIndex >= 0 ? Description.Substring(0, firstDelimiterIndex) : Description;
			// Names longer than 45 characters fall back to the key name, split at capitals and
			// joined with spaces.
			if(result.Length > MAX_NAME_LENGTH) { // Still long - convert key name to human-readable:
				result = string.Join(" ", Formatter.SplitPascalCase(Key.ToString()));
			}

			return result;
		}

		/// <summary>
		/// Detects option kind using it's range.
		/// </summary>
		private RSOptionKind DetermineKind() {
			// All the booleans seem to have min=0 max=1 and step=1 - we do the same
			if(Min == 0 && Max == 1 && Step == 1) {
				return RSOptionKind.Boolean;
			}

			// All the Enum options have integral steps.
			bool roundValues = (int)Step == Step;
			// Only the default value's description is probed, so an option whose default has no
			// name is never treated as an Enum.
			bool hasValueDescriptions = !string.IsNullOrEmpty(GetValueDescription(Default));

			// If it has whole steps and it has names for it's values - it's an Enum option.
			if(roundValues && hasValueDescriptions) {
				return RSOptionKind.Enum;
			}

			// If step is lower then one or min/max/step have floating point value - the option is float range.
			bool floatValues = Step < 1 || (int)Step != Step || (int)Min != Min || (int)Max != Max;
			return floatValues ? RSOptionKind.FloatRange : RSOptionKind.IntRange;
		}
	}
}
