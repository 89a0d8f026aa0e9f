/*
 * Wraps three calls to a backend authentication API: starting a request, completing it with a
 * signed credential, and cancelling it by challenge. Each method serializes its input, sends it
 * through the inherited client to a URL built by GetCompleteAuthenticationUrl, and then maps the
 * HTTP status onto an ApiStatus plus an untyped payload. The returned ApiResult pairs the two. The
 * only state shared between the methods is the inherited client and logger.
 */
using Common.Helpers;
using Common.Models.Api;
using Common.Models.Fido2;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;

namespace Common.Api;

/// <summary>
/// Every method returns an ApiResult, so callers branch on ApiStatus and cast the object payload
/// according to the status they got.
/// </summary>
public class ApiAuthentication : ApiHandler
{
	public ApiAuthentication(IHttpClientHelper httpClientHelper, ILogger logger)
		: base(httpClientHelper, logger)
	{
	}

	/// <summary>
	/// The payload type depends on the outcome: a PublicKeyCredentialRequestOptions on 200, a bool
	/// on 401, false on a 500 carrying sub-status 1217, the sub-status values on the matching 403,
	/// and null otherwise. A 204 gives success with a null payload.
	/// </summary>
	public async Task<ApiResult> CheckPendingRequestsAsync(List<string> credentialIds, string autoStartToken, CancellationToken cancellationToken)
	{
		ApiStatus result;
		object? payload;

		result = new();
		payload = null;

		AuthStartRequest request = new();
		// The stored IDs are Base64, and they are converted to the Base64Url form before being
		// placed in the request body.
		List<string> credentialIdsUrlStrings = Base64Helper.Base64UrlFromBase64Encode(credentialIds);

		request.CredentialIds = credentialIdsUrlStrings.ToArray();
		request.AutoStartToken = autoStartToken;
		string requestJson = JsonSerializer.Serialize(request);

		StringContent content = new StringContent(requestJson, Encoding.UTF8, "application/json");
		logger.LogDebug("CheckPendingRequestsAsync, Calling backend");
		string completeUrl = GetCompleteAuthenticationUrl("/api/auth/v1/start");
		HttpResponseMessage response = await client.PostAsync(completeUrl, content, cancellationToken);
		logger.LogDebug("Call complete");

		switch (response.StatusCode)
		{
			case System.Net.HttpStatusCode.OK:
				string input = await response.Content.ReadAsStringAsync();
				payload = PublicKeyCredentialRequestOptions.FromJson(input);
				result.StatusCode = ApiStatus.ApiStatusCode.Success;
				result.HttpStatusCode = response.StatusCode;
				break;
			case System.Net.HttpStatusCode.NoContent:
				result.StatusCode = ApiStatus.ApiStatusCode.Success;
				result.HttpStatusCode = response.StatusCode;
				break;
			case System.Net.HttpStatusCode.Unauthorized:
				input = await response.Content.ReadAsStringAsync();
				// If the body is empty or is not JSON, Deserialize throws JsonException, and the
				// exception propagates to the caller instead of becoming an error result.
				ExtendedApiError? error = JsonSerializer.Deserialize<ExtendedApiError>(input);
				result.StatusCode = ApiStatus.ApiStatusCode.Error;
				result.HttpStatusCode = response.StatusCode;
				// Only the first server message is kept, and a missing error object or messages
				// list yields an empty string.
				result.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
				int? code = error?.SubStatus?.Code;
				// A missing sub-status becomes -1 and so can never match. For example, a 401
				// without SubStatus gives the payload false, while a 401 with code 1216 gives
				// true.
				bool authenticationRequired = (code ?? -1) == 1216;
				payload = authenticationRequired;
				break;
			case System.Net.HttpStatusCode.InternalServerError:
				input = await response.Content.ReadAsStringAsync();
				error = JsonSerializer.Deserialize<ExtendedApiError>(input);
				result.StatusCode = ApiStatus.ApiStatusCode.Error;
				result.HttpStatusCode = response.StatusCode;
				result.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
				code = error?.SubStatus?.Code;
				// A 500 with code 1217 is reported as a 401 with the payload false, so callers
				// handle it like a 401 whose code is not 1216. Any other 500 keeps its status and
				// a null payload.
				bool noDefaultCredentials = (code ?? -1) == 1217;
				if (noDefaultCredentials)
				{
					result.HttpStatusCode = System.Net.HttpStatusCode.Unauthorized;
					payload = false;
				}
				break;
			case System.Net.HttpStatusCode.Forbidden:
				input = await response.Content.ReadAsStringAsync(cancellationToken);
				error = JsonSerializer.Deserialize<ExtendedApiError>(input);
				result.StatusCode = ApiStatus.ApiStatusCode.Error;
				result.HttpStatusCode = response.StatusCode;
				result.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
				code = error?.SubStatus?.Code;
				// A null code compares unequal here, so SubStatusCode and the payload stay unset
				// unless the server sent exactly this sub-status.
				if (code == (int)ApiStatus.ApiSubStatusCode.MissingRegistrationForCredentials)
				{
					result.SubStatusCode = ApiStatus.ApiSubStatusCode.MissingRegistrationForCredentials;
					// Values is passed through as the payload unchanged, and it may be null even
					// when the code matched.
					payload = error?.SubStatus?.Values;
				}
				break;
			case System.Net.HttpStatusCode.BadRequest:
			case System.Net.HttpStatusCode.Conflict:
				input = await response.Content.ReadAsStringAsync();
				error = JsonSerializer.Deserialize<ExtendedApiError>(input);
				result.StatusCode = ApiStatus.ApiStatusCode.Error;
				result.HttpStatusCode = response.StatusCode;
				result.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
				break;
			default:
				input = await response.Content.ReadAsStringAsync();
				error = JsonSerializer.Deserialize<ExtendedApiError>(input);
				result.StatusCode = ApiStatus.ApiStatusCode.Error;
				result.HttpStatusCode = response.StatusCode;
				result.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
				break;
		}

		logger.LogDebug(result.ToString());
		return new(result, payload);
	}

	/// <summary>
	/// Posts the credential as JSON. Success carries only a message, and the payload is always
	/// null.
	/// </summary>
	public async Task<ApiResult> CompleteAuthRequestAsync(PublicKeyCredentialGet getOptions, CancellationToken cancellationToken)
	{
		ApiStatus result;
		object? payload;

		result = new();
		payload = null;

		string completeRequestJson = JsonSerializer.Serialize(getOptions);
		StringContent content = new StringContent(completeRequestJson, Encoding.UTF8, "application/json");
		logger.LogDebug("CompleteAuthRequestAsync, Calling backend");
		string completeUrl = GetCompleteAuthenticationUrl("/api/auth/v1/complete");
		var response = await client.PostAsync(completeUrl, content, cancellationToken);
		logger.LogDebug("Call complete");

		switch (response.StatusCode)
		{
			case System.Net.HttpStatusCode.OK:
			// A 204 has an empty body, which is not parsed, so its message stays empty.
			case System.Net.HttpStatusCode.NoContent:
				string input = await response.Content.ReadAsStringAsync();
				// The guard also applies to a 200 with an empty body, which likewise yields an
				// empty message and still counts as success.
				MessageResponse? messageResponse = string.IsNullOrEmpty(input) ? null : JsonSerializer.Deserialize<MessageResponse>(input);
				result.StatusCode = ApiStatus.ApiStatusCode.Success;
				result.HttpStatusCode = response.StatusCode;
				result.Message = messageResponse?.Message ?? string.Empty;
				break;
			// These cases and the default case map identically. Every non-2xx status becomes an
			// Error that carries the first server message.
			case System.Net.HttpStatusCode.BadRequest:
			case System.Net.HttpStatusCode.Unauthorized:
			case System.Net.HttpStatusCode.InternalServerError:
				input = await response.Content.ReadAsStringAsync();
				ExtendedApiError? error = JsonSerializer.Deserialize<ExtendedApiError>(input);
				result.StatusCode = ApiStatus.ApiStatusCode.Error;
				result.HttpStatusCode = response.StatusCode;
				result.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
				break;
			default:
				input = await response.Content.ReadAsStringAsync();
				error = JsonSerializer.Deserialize<ExtendedApiError>(input);
				result.StatusCode = ApiStatus.ApiStatusCode.Error;
				result.HttpStatusCode = response.StatusCode;
				result.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
				break;
		}

		logger.LogDebug(result.ToString());
		return new(result, payload);
	}

	/// <summary>
	/// Sends a GET with the challenge in the query string. It takes no cancellation token, and the
	/// payload is always null.
	/// </summary>
	public async Task<ApiResult> CancelAuthRequestAsync(string challenge)
	{
		ApiStatus result;
		object? payload;

		result = new();
		payload = null;

		logger.LogDebug("CancelAuthRequestAsync, Calling backend");
		// Escaping keeps characters such as '+', '/' or '&' in the challenge from altering the
		// query. For example, "a+b" becomes "a%2Bb".
		string escapedChallenge = Uri.EscapeDataString(challenge);
		string completeUrl = GetCompleteAuthenticationUrl("/api/auth/v1/cancel?challenge={0}", new[] { escapedChallenge });
		var response = await client.GetAsync(completeUrl);
		logger.LogDebug("Call complete");

		switch (response.StatusCode)
		{
			// Only a 200 counts as success here, so a 204 falls to the default case and is
			// reported as an Error.
			case System.Net.HttpStatusCode.OK:
				string input = await response.Content.ReadAsStringAsync();
				MessageResponse? messageResponse = JsonSerializer.Deserialize<MessageResponse>(input);
				result.StatusCode = ApiStatus.ApiStatusCode.Success;
				result.HttpStatusCode = response.StatusCode;
				result.Message = messageResponse?.Message ?? string.Empty;
				break;
			case System.Net.HttpStatusCode.InternalServerError:
				input = await response.Content.ReadAsStringAsync();
				ExtendedApiError? error = JsonSerializer.Deserialize<ExtendedApiError>(input);
				result.StatusCode = ApiStatus.ApiStatusCode.Error;
				result.HttpStatusCode = response.StatusCode;
				result.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
				break;
			default:
				input = await response.Content.ReadAsStringAsync();
				error = JsonSerializer.Deserialize<ExtendedApiError>(input);
				result.StatusCode = ApiStatus.ApiStatusCode.Error;
				result.HttpStatusCode = response.StatusCode;
				result.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
				break;
		}

		logger.LogDebug(result.ToString());
		return new(result, payload);
	}
}
