/*
 * Carries a nullable ReadOnly flag for config entries, false by default.
 */
using JetBrains.Annotations;

namespace ServerSync
{
    internal class ConfigurationManagerAttributes
    {
        [UsedImplicitly] public bool? ReadOnly = false;
    }
}
