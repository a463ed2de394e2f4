/*
 * The reasons a part can end up unplaced.
 */
namespace TortaRia.RecNest.Packing {
 public enum UnplacedReason { NoBoardCanFit, CandidateSpaceExhausted }
}
