/// <summary>
/// Typed state holder that can refresh; the new modifier makes GetValue hide an inherited member of
/// the same name with a T result.
/// </summary>
internal interface IValueProvider<T> : IStateHolder, IRefreshable
{
    new T GetValue();
}
