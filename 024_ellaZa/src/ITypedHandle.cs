using System.Runtime.CompilerServices;

internal interface ITypedHandle<T>
    : IHandleState,
    IRefreshable
{
    [SpecialName]
    new T Value();
}
