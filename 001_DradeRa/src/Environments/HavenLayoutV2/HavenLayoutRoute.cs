/*
 * An empty serializable class with no fields, so it stores nothing.
 */
using System;

namespace DradeRa.Environments.HavenLayoutV2
{
    [Serializable]
    public sealed class HavenLayoutRoute
    {
    }
}
