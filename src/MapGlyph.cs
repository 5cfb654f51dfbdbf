namespace Selbevan.Client
{
    /// <summary>The features the map canvas and its legend draw, one vector glyph each (MapGlyphs).</summary>
    public enum MapGlyph
    {
        Self,
        Player,
        Group,
        Station,
        Portal,
        AnomalyPortal,
        Protection,
        Territory,
        Structure,
        Deposit,
        Npc,
        Hostile,
        Elite,
        Boss,
        EnemyArea,
        DangerZone,
        Hazard,
        WorldEvent,
        PointOfInterest,
        Quest,
        Waypoint,
        Marker,
        Shared,
        ViewRange,
    }
}
