namespace ViewerControl.Contracts { public interface IEmergencyRestoration { bool TryRestoreNormalGameplay(EffectRequest request, out string reason); } }
