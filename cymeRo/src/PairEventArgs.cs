using System;

internal sealed class PairEventArgs : EventArgs
{
    private readonly string first;
    private readonly string second;

    public PairEventArgs(string first, string second)
    {
        this.first = first;
        this.second = second;
    }

    public string FirstText()
    {
        return first;
    }

    public string SecondText()
    {
        return second;
    }
}
