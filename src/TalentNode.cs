using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>Where a talent stands for the pilot: gated, reachable without points, buyable now, or full.</summary>
    public enum TalentNodeState
    {
        Locked,
        Open,
        Ready,
        Maxed,
    }

    /// <summary>One talent of the tree as the talents page draws it: the catalogue row, the rank held and its state.</summary>
    public sealed class TalentNode
    {
        public TalentInfo Info;
        public int Rank;
        public TalentNodeState State;
    }
}
