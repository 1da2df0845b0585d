using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TellaDex.Platform;

/// <summary>
/// String members default to empty and Protocols to an empty list, so members left unset by an
/// initializer are never null.
/// </summary>
public sealed record AccountDevice {
    public string Id {
        get; init;
    } = "";

    public string Name {
        get; init;
    } = "";

    public string Client {
        get; init;
    } = "";

    public string Status {
        get; init;
    } = "";

    public bool HasSubscription {
        get; init;
    }

    public IReadOnlyList<string> Protocols {
        get; init;
    } = [];
}

public sealed class AccountApiException : Exception {
    public string ErrorCode {
        get;
    }

    /// <summary>
    /// ErrorCode keeps a code apart from the readable message.
    /// </summary>
    internal AccountApiException(string code, string message)
        : base(message) => ErrorCode = code;
}
