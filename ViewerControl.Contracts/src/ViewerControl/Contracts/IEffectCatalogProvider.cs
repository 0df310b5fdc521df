using System.Collections.Generic;
namespace ViewerControl.Contracts { public interface IEffectCatalogProvider { IList<EffectDefinition> GetEffectCatalog(); } }
