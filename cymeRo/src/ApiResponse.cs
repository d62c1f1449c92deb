using System;
using System.Linq;
using Newtonsoft.Json;

/// <summary>
/// The answer to one remote request, written to the pipe as {"success": ..., "error": ..., "result": ...}
/// (members left unset are not written). CanContinue tells DispatchHandlerBase.InvokeAll whether the next
/// step may follow: the Break answers end the steps, as does every failure.
/// </summary>
internal sealed class ApiResponse
{
    /// <summary>
    /// Done; the next step may follow. Every step that answers nothing answers this.
    /// </summary>
    public static readonly ApiResponse Ok = new ApiResponse(true, null, null, true);

    public static readonly ApiResponse BreakAsSucceed = new ApiResponse(true, null, null, false);

    /// <summary>
    /// Failed with no reason told (as for an exception whose text is not passed on).
    /// </summary>
    public static readonly ApiResponse BreakAsFail = new ApiResponse(false, null, null, false);

    private ApiResponse(bool success, string error, object result, bool canContinue)
    {
        Success = success;
        Error = error;
        Result = result;
        CanContinue = canContinue;
    }

    [JsonProperty("success")]
    public bool Success { get; }

    [JsonProperty("error")]
    public string Error { get; }

    [JsonProperty("result")]
    public object Result { get; }

    [JsonIgnore]
    public bool CanContinue { get; }

    public static ApiResponse BreakAsFailWith(string error)
    {
        return new ApiResponse(false, error, null, false);
    }

    /// <summary>
    /// Failed; the parts of the message that are set are joined as the lines of a list.
    /// </summary>
    public static ApiResponse Exception(params string[] messageParts)
    {
        return BreakAsFailWith(String.Join("\n• ", messageParts.Where(part => part != null)));
    }

    /// <summary>
    /// Done, answering the object (serialised as it is).
    /// </summary>
    public static ApiResponse FromObject(object result)
    {
        return new ApiResponse(true, null, result, true);
    }
}
