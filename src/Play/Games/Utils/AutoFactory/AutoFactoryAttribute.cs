/*
 * Declares marker attributes: one for constructors, holding optional factory base and return
 * types, and one for parameters.
 */
using System;

namespace Google.Play.Games.Utils.AutoFactory {
    [AttributeUsage(AttributeTargets.Constructor)]
    class AutoFactoryAttribute: Attribute {
        public Type? FactoryBaseType { get; set; }
        public Type? ReturnType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    class InjectedAttribute: Attribute;
}
