internal interface IHandleProvider
{
    IHandleState GetHandle();
}

internal interface ITypedHandleProvider<T> : IHandleProvider
{
    new ITypedHandle<T> GetHandle();
}
