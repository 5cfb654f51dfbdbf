using System;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client;

/// <summary>
/// Everything the client shows of the arena — the queue results, the match
/// state and the scoreboard. Nothing here decides anything;
/// it mirrors what the server sends and lets the player answer.
/// </summary>
public class ArenaStore
{
    private readonly GameSession session;
    private float noticeUntil;
    public ArenaState State { get; private set; }
    public string Notice { get; private set; } = "";

    public event Action Changed;

    public ArenaStore(GameSession session)
    {
        this.session = session;
        // Every state message replaces the whole state; nothing is merged with the previous one.
        session.MessageReceived += msg =>
        {
            if (msg.PayloadCase != ServerMessage.PayloadOneofCase.ArenaState)
            {
                return;
            }
            State = msg.ArenaState;
            // An empty reason leaves any earlier notice and its timer as they were.
            if (!string.IsNullOrEmpty(State.Reason))
            {
                // Reasons without a translation fall back to a generic error text instead of
                // showing the raw code.
                Notice = I18n.Has("arenaReason." + State.Reason)
                    ? I18n.T("arenaReason." + State.Reason)
                    : I18n.T("apiError.UNKNOWN_ERROR");
                // Unscaled time, so the seven seconds run the same when the game's time scale is
                // changed.
                noticeUntil = Time.unscaledTime + 7f;
            }
            Changed?.Invoke();
        };
    }

    /// <summary>Whether the arena exists at all on this server.</summary>
    public bool Available => session.Catalogue != null && session.Catalogue.ArenaModes.Count > 0;

    public ArenaStage Stage => State != null ? State.Stage : ArenaStage.Unspecified;

    /// <summary>
    /// Whether the player is standing in an arena scene at all — found from the
    /// sector id the server says we are on.
    /// </summary>
    public bool InArena => In(session);

    /// <summary>True when the session's current sector is an arena scene.</summary>
    public static bool In(GameSession session) =>
        (session.Welcome?.SectorId ?? "").StartsWith("arena.", StringComparison.Ordinal);

    public long ServerNowMs => session.ServerNowUnixMs;
    public ArenaModeInfo Mode(string id)
    {
        if (session.Catalogue == null)
        {
            return null;
        }
        foreach (var m in session.Catalogue.ArenaModes)
        {
            if (m.Id == id)
            {
                return m;
            }
        }
        return null;
    }

    /// <summary>A mode's display name (from the config-carried catalogue).</summary>
    public static string ModeName(ArenaModeInfo mode) =>
        mode != null ? I18n.Def("arenaModes", mode.NameKey) : "";

    public ArenaRatingInfo Rating(string modeId)
    {
        if (State == null)
        {
            return null;
        }
        foreach (var r in State.Ratings)
        {
            if (r.ModeId == modeId)
            {
                return r;
            }
        }
        return null;
    }

    /// <summary>Our own member record in the current match, or null.</summary>
    public ArenaMemberInfo Self
    {
        get
        {
            var match = State?.Match;
            if (match == null)
            {
                return null;
            }
            foreach (var member in match.Members)
            {
                if (member.EntityId == session.SelfId)
                {
                    return member;
                }
            }
            return null;
        }
    }

    /// <summary>True when the player is in the match but not fighting in it.</summary>
    public bool Spectating => Stage == ArenaStage.InMatch && Self != null && !Self.Alive;

    public long CooldownSeconds =>
        State != null ? Math.Max(0, (State.CooldownUntilUnixMs - ServerNowMs + 999) / 1000) : 0;

    public void Join(string modeId) =>
        Send(ArenaQueueAction.Join, modeId, "");

    public void Leave() =>
        Send(ArenaQueueAction.Leave, "", "");

    /// <summary>
    /// Accept and decline carry the current match id; with no state they send an empty id.
    /// </summary>
    public void Accept() =>
        Send(ArenaQueueAction.Accept, "", State != null ? State.MatchId : "");

    public void Decline() =>
        Send(ArenaQueueAction.Decline, "", State != null ? State.MatchId : "");

    /// <summary>Asks the server for the current arena state.</summary>
    public void Ask() =>
        Send(ArenaQueueAction.Status, "", "");

    private void Send(ArenaQueueAction action, string modeId, string matchId)
    {
        session.Send(new ClientMessage
        {
            ArenaQueue = new ArenaQueueRequest
            {
                Action = action,
                ModeId = modeId,
                MatchId = matchId,
            },
        });
    }

    /// <summary>Clears the notice after its time. True when something changed.</summary>
    public bool Tick()
    {
        // Returns false while the notice is still due or already empty, so the caller redraws only
        // once when it expires.
        if (Notice.Length == 0 || Time.unscaledTime < noticeUntil)
        {
            return false;
        }
        Notice = "";
        return true;
    }
}
