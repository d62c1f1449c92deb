namespace cymeRo.Base
{
	/// <summary>
	/// Represents a property of true/false values.
	/// </summary>
	public interface IBooleanProperty : IProperty
	{
	}
}
