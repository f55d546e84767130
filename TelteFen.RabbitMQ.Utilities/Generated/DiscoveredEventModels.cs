/*
 * Exposes a fixed, always-empty list of event definition types through a read-only property.
 */
#pragma warning disable
using System;
using System.Collections.Generic;

namespace JasperFx.Generated
{
    internal static class DiscoveredEventModels
    {
        /// <summary>
        /// Allocated once with zero elements, so every read of DefinitionTypes returns this same
        /// empty array.
        /// </summary>
        private static readonly global::System.Type[] _definitionTypes = new global::System.Type[0];

        public static global::System.Collections.Generic.IReadOnlyList<global::System.Type> DefinitionTypes
        {
            get { return _definitionTypes; }
        }
    }
}
