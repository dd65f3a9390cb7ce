/*
 * The two shop items: a potion and a heart.
 */
namespace Conflux.Sim;

public enum ShopItem {
    Potion,
    Heart,
}
