/*
 * Enumerates four repair states, numbered 0 to 3 in declaration order.
 */
namespace PBZSaveTool
{
    public enum RepairState
    {
        NeedsRepair,
        AlreadyEligible,
        AlreadyCollected,
        Unsupported
    }
}
