/*
 * Carries only the outcome code of a configuration request.
 */
namespace Common.Models.Api;

public class GetConfigurationResult {
    public GetConfigurationResultCode ResultCode { get; set; }
}
