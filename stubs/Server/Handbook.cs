// Stand-in for the game's server: the handbook's sample entries, its offered cards and the pilot's read marks.
using Priviria.V1;

namespace Selbevan.Server;

public static class Handbook
{
    public const string ReleaseId = "sample-1";

    // Per account, the entries and release cards it has opened or dismissed.
    private static readonly Dictionary<long, HashSet<string>> done = new();

    public static void AddTo(Catalogue c)
    {
        c.HandbookCategories.Add(new HandbookCategoryInfo { Id = "basics", NameKey = "basics" });
        c.HandbookCategories.Add(new HandbookCategoryInfo { Id = "trade", NameKey = "trade" });
        c.HandbookEntries.Add(Entry("handbook.station", "basics", 1, 1, "anchor", "station.services", "station", true));
        c.HandbookEntries.Add(Entry("handbook.flying", "basics", 2, 1, "compass", "", "", false));
        c.HandbookEntries.Add(Entry("handbook.levels", "basics", 3, 1, "award", "pilot.profile", "", false));
        c.HandbookEntries.Add(Entry("handbook.portals", "basics", 4, 3, "chevron-up", "", "portal", false));
        c.HandbookEntries.Add(Entry("handbook.shop", "trade", 1, 1, "store", "trade.shop", "", false));
        c.HandbookHints.Add(new HandbookHint { On = "portal.minLevel", Action = HandbookHintAction.OpenEntry, EntryId = "handbook.levels" });
        var release = new HandbookRelease { CardId = ReleaseId, NameKey = "release_sample" };
        release.Lines.Add(new HandbookReleaseLine { NameKey = "release_handbook", EntryId = "handbook.flying" });
        release.Lines.Add(new HandbookReleaseLine { NameKey = "release_polish" });
        c.HandbookReleases.Add(release);
    }

    private static HandbookEntryInfo Entry(string id, string category, int sort, int level, string icon, string target,
        string landmark, bool mandatory) => new()
    {
        Id = id, Category = category, NameKey = id.Substring("handbook.".Length), BodyKey = id.Substring("handbook.".Length) + "_body",
        Icon = icon, Sort = sort, UnlockLevel = level, Target = target, WaypointLandmarkKind = landmark, Mandatory = mandatory,
    };

    /// <summary>The cards to offer on joining: this release's card and every mandatory entry within reach, until read.</summary>
    public static IEnumerable<string> Offers(Account account, int level)
    {
        done.TryGetValue(account.Id, out var read);
        if (read == null || !read.Contains("release:" + ReleaseId)) yield return "release:" + ReleaseId;
        foreach (var entry in Sample.Catalogue.HandbookEntries)
            if (entry.Mandatory && entry.UnlockLevel <= level && (read == null || !read.Contains(entry.Id))) yield return entry.Id;
    }

    public static void Ack(Account account, HandbookAck ack)
    {
        Console.WriteLine("[handbook] " + account.Username + " " + ack.Action + " " + ack.EntryId);
        if (ack.Action != HandbookAckAction.Opened && ack.Action != HandbookAckAction.Dismissed) return;
        if (!done.TryGetValue(account.Id, out var read)) done[account.Id] = read = new HashSet<string>();
        read.Add(ack.EntryId);
    }
}

public sealed partial class GameSocket
{
    private void OfferHandbook()
    {
        foreach (var id in Handbook.Offers(session.Account, pilot.State.Level))
            Send(new ServerMessage { HandbookOffer = new HandbookOffer { EntryId = id } });
    }
}
