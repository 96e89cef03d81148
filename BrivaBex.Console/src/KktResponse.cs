/*
 * Generic reply envelope echoing a message id with typed data and an error. Create sets Success
 * exactly when the error is null.
 */
using System;

namespace BrivaBex.Console;

internal class KktResponse<T>
{
    public Guid MessageId { get; set; }

    public bool Success { get; set; }

    public T Data { get; set; }

    public Error Error { get; set; }
}

internal static class KktResponse
{
    internal static KktResponse<T> Create<T>(Guid messageId, T data, Error error)
    {
        return new KktResponse<T>
        {
            MessageId = messageId,
            Data = data,
            Error = error,
            Success = error == null
        };
    }
}
