/*
 * FrostPatch.Shape uses this byte-backed enum to pick a strip or a box.
 */
namespace Conflux.Sim;

public enum FrostShape : byte {
    Strip,
    Box,
}
