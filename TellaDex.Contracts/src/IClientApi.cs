/*
 * One entry point sends a named operation with an optional payload and returns an ApiResponse.
 */
namespace TellaDex.Contracts;

public interface IClientApi
{
    Task<ApiResponse> InvokeAsync(string operation, object? payload = null, CancellationToken cancellationToken = default);
}
