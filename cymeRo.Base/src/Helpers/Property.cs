/*
 * Holds the name, default value, usage and auto-mode switch a property is built with, unchangeable
 * afterwards, and leaves validation and display formatting to subclasses; ToString returns the
 * name.
 */
namespace cymeRo.Base.Helpers
{
	public abstract class Property : IProperty
	{
		protected Property(string name, object defaultValue, IBooleanProperty autoModeProperty, PropertyUsage usage)
		{
			Name = name;
			DefaultValue = defaultValue;
			Usage = usage;
			AutoModeProperty = autoModeProperty;
		}

		public string Name { get; private set; }
		public object DefaultValue { get; private set; }
		public PropertyUsage Usage { get; private set; }
		public IBooleanProperty AutoModeProperty { get; private set; }

		public override string ToString() { return Name; }

		public abstract bool IsValueCorrect(object value);
		public abstract string FormatValue(object value);
	}
}
