/*
 * Carries an event name and an argument object that Json.NET writes under the keys "event" and
 * "arguments"; Create builds one.
 */
using Newtonsoft.Json;

internal sealed class EventMessage
{
    [JsonProperty(PropertyName = "event")]
    public string EventName { get; private set; }

    [JsonProperty(PropertyName = "arguments")]
    public object Arguments { get; private set; }


    public static EventMessage Create(string name, object obj)
    {
        return new EventMessage
        {
            EventName = name,

            Arguments = obj
        };
    }
}
