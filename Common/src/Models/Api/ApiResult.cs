namespace Common.Models.Api;

/// <summary>
/// Pairs the status of a backend call with its payload; the payload's type depends on the call.
/// </summary>
public class ApiResult {
    public ApiResult (ApiStatus apiStatus, object? valueObject) {
        ApiStatus = apiStatus;
        ValueObject = valueObject;
    }

    public ApiStatus ApiStatus { get; }

    public object? ValueObject { get; }
}
