/*
 * Two small holders, one pairing a Type with its descriptor and one wrapping an effect definition,
 * override ToString so each prints as readable text.
 */
using System;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop
{
    internal sealed class ConnectorEntry
    {
        public Type Type;
        public GameDescriptor Descriptor;

        public override string ToString()
        {
            return Descriptor.ToString();
        }
    }

    internal sealed class EffectEntry
    {
        public EffectDefinition Definition;

        public override string ToString()
        {
            // Returns the definition's display name in place of the default type name.
            return Definition.DisplayName;
        }
    }
}
