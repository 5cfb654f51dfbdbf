namespace Selbevan.Client
{
    /// <summary>Where an active quest leads, as the map page lists it and the sector map marks it.</summary>
    public sealed class MapQuestSpot
    {
        public string QuestId = "";
        public string Name = "";
        /// <summary>The landmark name or the coordinates, as the quest list shows them.</summary>
        public string Place = "";
        public double X;
        public double Y;
        public bool Tracked;
    }
}
