/*
 * Marks a class, at most once, with a serializer type, which GetSerializerType returns exactly as
 * given at construction.
 */
using System;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
internal sealed class SerializerAttribute : Attribute
{
    private readonly Type _serializerType;

    public SerializerAttribute(Type serializerType)
    {
        _serializerType = serializerType;
    }

    public Type GetSerializerType()
    {
        return _serializerType;
    }
}
