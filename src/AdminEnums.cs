namespace Selbevan.Client
{
    /// <summary>
    /// What an admin command argument holds; decides its field, its completion and whether it is kept in
    /// the history. The names match the server schema's argument types, which AdminBackend parses by name;
    /// AdminHistory stores the numbers, so new values go at the end.
    /// </summary>
    public enum AdminArgType
    {
        Text,
        Number,
        Bool,
        Enum,
        Duration,
        Reason,
        Secret,
        Password,
        Code,
        Repeat,
        ConfigKey,
        Account,
        Character,
        PlayerOnline,
        Clan,
        EntityId,
        MessageId,
        SectorId,
        ShipId,
        ModuleId,
        DesignId,
        QuestId,
        NpcId,
        ResourceId,
        AmmoId,
        DroneId,
        AbilityId,
        RecipeId,
        AchievementId,
        TalentId,
        WorldEventId,
        FactionId,
        StructureId,
    }

    /// <summary>Staff rank, lowest first, so ranks compare by order. Unknown is a token this client does not know.</summary>
    public enum AdminRole
    {
        None,
        Helper,
        Moderator,
        SeniorModerator,
        GameMaster,
        Admin,
        Owner,
        Unknown,
    }

    /// <summary>How a console command ended: the server's answer, a local text, no answer in time, or the link gone.</summary>
    public enum AdminResultKind
    {
        Answer,
        Text,
        Timeout,
        ConnectionLost,
    }

    /// <summary>The console's two surfaces: the form-based composer or the command line.</summary>
    public enum AdminMode
    {
        Graphical,
        Cli,
    }
}
