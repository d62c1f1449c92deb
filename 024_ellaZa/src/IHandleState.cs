internal interface IHandleState
{
    bool IsReady();

    object Value();

    void Release();
}

internal interface IRefreshable
{
    void Refresh();
}
