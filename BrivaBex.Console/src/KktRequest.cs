/*
 * Generic envelope pairing a message id and user name with typed data.
 */
using System;

namespace BrivaBex.Console;

internal class KktRequest<T>
{
    public Guid MessageId { get; set; }

    public T Data { get; set; }

    public string UserName { get; set; } = default!;
}
