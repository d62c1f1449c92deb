using System.Collections.Generic;

internal interface IByteSource
{
    byte[] GetBytes();
}

internal interface INamedItem
{
    string GetName();

    string GetTitle();

    IEnumerable<KeyValuePair<string, string>> GetAttributes();
}

internal interface IKeyedItem
    : IByteSource,
    INamedItem
{
    short GetKey();
}
