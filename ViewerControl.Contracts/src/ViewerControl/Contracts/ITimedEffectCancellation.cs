namespace ViewerControl.Contracts { public interface ITimedEffectCancellation { bool TryCancelAllTimedEffects(EffectRequest request, out string reason); } }
