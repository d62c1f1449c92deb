using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// One remote request as the pipe reads it: {"action": ..., "arguments": {...}}. The handlers match the action
/// against their own command names and read their arguments from it.
/// </summary>
internal sealed class CallbackArgs
{
    [JsonProperty("action")]
    public string Action { get; set; }

    [JsonProperty("arguments")]
    public JObject Arguments { get; set; }

    public string GetCommandName()
    {
        return Action;
    }

    /// <summary>
    /// The arguments as the handler's type of them; missing ones are null, or an error when required.
    /// </summary>
    public T GetArguments<T>(bool required) where T : class
    {
        return ErrorHelpers.ConvertJObject<T>(Arguments, required, typeof(T).Name);
    }
}
