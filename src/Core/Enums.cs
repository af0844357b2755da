namespace DreadRifts.Core
{
    /// <summary>
    /// The gate's three buttons send 0, 1 and 2, so the values are fixed.
    /// </summary>
    public enum Difficulty { Easy = 0, Veteran = 1, Infernal = 2 }

    /// <summary>
    /// Ready comes first, so a new RunState starts Ready.
    /// </summary>
    public enum RunPhase { Ready, Combat, Intermission, Failed, Paused, Complete }

    public enum ObjectiveKind { Clear, Defend, Boss }

    public enum CircleAction { None, Start, Advance }

    public enum TransferPhase { Prepared, Committed, Cancelled }

    /// <summary>
    /// Place moves an item from the character into the warehouse, Take moves it out.
    /// </summary>
    public enum TransferKind { Place, Take }
}
