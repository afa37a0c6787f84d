/*
 * A named message with a string body; both fields are null in a default instance.
 */
using System;

namespace Zalrodex.Models;

[Serializable]
public struct Message
{
    public string Name;
    public string Body;
}
