/*
 * Presentation callbacks: each SimEvent with any retired player or effigy, a fault signal, and,
 * for transient observers, burst and strike labels as well.
 */
namespace Conflux.Sim;

public interface ISimPresentationObserver {
    void OnEvent(SimWorld world, in SimEvent value, PlayerState retiredPlayer, EffigyState retiredEffigy);
    void OnFault();
}

public interface ISimTransientPresentationObserver : ISimPresentationObserver {
    void OnBurstLabel(SimWorld world, in BurstLabel label);
    void OnStrikeLabel(SimWorld world, in StrikeLabel label);
}
