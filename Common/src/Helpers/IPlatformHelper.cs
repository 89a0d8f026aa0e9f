/*
 * Exposes the operating system name and version as read-only strings.
 */
namespace Common.Helpers;
public interface IPlatformHelper {
    string OSName { get; }

    string OSVersion { get; }
}
