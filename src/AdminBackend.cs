/*
 * Connects the game session to the staff command console. Each welcome message rebuilds the role,
 * the command definitions and the topics. Commands go out through Send, and each reply is paired
 * with the oldest command still waiting, first in first out, because replies carry no ticket.
 * Argument autocompletion asks the server only for closed value sets or flag prefixes and tracks
 * those requests by sequence number. Every other case is answered at once from typed history,
 * defaults, choices and session data. Tick must be called regularly so timeouts and stale
 * completion requests expire.
 */
using System;
using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    public sealed class AdminBackend
    {
        /// <summary>
        /// Age in unscaled seconds at which Tick reports a Timeout for a command still waiting for
        /// its reply.
        /// </summary>
        public const float TimeoutSeconds = 15f;
        /// <summary>
        /// Upper bound on the suggestions returned by both Merge and LocalComplete.
        /// </summary>
        public const int SuggestionLimit = 20;
        /// <summary>
        /// Topic id given to commands that arrive without one; ReadTopics gives it a fixed name key
        /// and no description key.
        /// </summary>
        private const string NoTopic = "other";
        /// <summary>
        /// Length of the pause after a rate_limited completion answer; during it, Complete answers
        /// from local data only.
        /// </summary>
        private const float QuietSeconds = 1f;
        /// <summary>
        /// Completion requests older than this are dropped by Tick, so their callback never runs
        /// and a late answer is ignored.
        /// </summary>
        private const float AskSeconds = 5f;
        private readonly GameSession session;
        private readonly AdminHistory history;
        /// <summary>
        /// Unscaled time until which server completion is suppressed; it starts at 0, so nothing is
        /// suppressed before the first rate limit.
        /// </summary>
        private float quietUntil;
        public bool Available { get; private set; }
        public AdminRole Role { get; private set; }
        public string RoleName { get { return RoleText(roleToken); } }
        /// <summary>
        /// True when the welcome names a staff role: arguments then come from structured server
        /// info and completion may query the server. False means arguments are parsed from usage
        /// text and completion stays local.
        /// </summary>
        public bool Schema { get; private set; }
        public IReadOnlyList<AdminCommandDef> Commands { get { return commands; } }
        public IReadOnlyList<AdminTopic> Topics { get { return topics; } }
        public string Server { get { return session.Api == null ? "" : session.Api.BaseUrl.Replace("https://", "").Replace("http://", ""); } }
        public string Sector { get { return session.Welcome == null ? "" : session.Welcome.SectorId; } }
        public event Action Changed;
        /// <summary>
        /// Carries the ticket from Send, or 0 when a reply arrives with nothing waiting. A ticket
        /// can fire more than once, for example a Timeout followed by the real reply.
        /// </summary>
        public event Action<int, AdminResult> Result;
        public event Action LoggedOut;

        readonly List<AdminCommandDef> commands = new List<AdminCommandDef>();
        readonly List<AdminTopic> topics = new List<AdminTopic>();
        /// <summary>
        /// FIFO queue of commands awaiting replies; the front entry is always the one the next
        /// AdminCommandResult is credited to.
        /// </summary>
        readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Outstanding completion requests keyed by the seq sent to the server, used to route each
        /// AdminCompleteResult back to its callback.
        /// </summary>
        readonly Dictionary<uint, Ask> asks = new Dictionary<uint, Ask>();
        /// <summary>
        /// Starts at 1 so that 0 can mean "no ticket" in Result.
        /// </summary>
        int nextTicket = 1;
        uint nextSeq = 1;
        string roleToken = "";

        /// <summary>
        /// Only subscribes to session events; all later state changes come from the welcome,
        /// message and phase callbacks.
        /// </summary>
        public AdminBackend(GameSession session, AdminHistory history)
        {
            this.session = session;
            this.history = history;
            session.WelcomeReceived += Refresh;
            session.MessageReceived += OnMessage;
            session.PhaseChanged += OnPhase;
        }

        /// <summary>
        /// Maps a server role token to the enum. Null, empty and "none" all mean None, and any
        /// token not listed gives Unknown rather than failing.
        /// </summary>
        public static AdminRole RoleOf(string token)
        {
            switch (token)
            {
                case "none": case "": case null: return AdminRole.None;
                case "helper": return AdminRole.Helper;
                case "moderator": return AdminRole.Moderator;
                case "senior_moderator": return AdminRole.SeniorModerator;
                case "game_master": return AdminRole.GameMaster;
                case "admin": return AdminRole.Admin;
                case "owner": return AdminRole.Owner;
                default: return AdminRole.Unknown;
            }
        }

        /// <summary>
        /// Looks up the localized name under "staffRole." plus the token and falls back to the raw
        /// token when no translation exists.
        /// </summary>
        public static string RoleText(string token)
        {
            string key = "staffRole." + token;
            return I18n.Has(key) ? I18n.T(key) : token;
        }

        public string RoleToken { get { return roleToken; } }

        /// <summary>
        /// Converts one server command entry, using its list index as the order when the server
        /// sends 0 or less (index 4 gives Order 5). Without a schema, every command is marked as
        /// needing confirmation; with one, only destructive commands are.
        /// </summary>
        AdminCommandDef Map(Priviria.V1.AdminCommandInfo info, int index)
        {
            AdminCommandDef def = new AdminCommandDef
            {
                Name = info.Name,
                Topic = string.IsNullOrEmpty(info.Topic) ? NoTopic : info.Topic,
                Order = info.Order > 0 ? info.Order : index + 1,
                DescriptionKey = info.DescriptionKey ?? "",
                ServerDescription = info.Description ?? "",
                ServerUsage = info.Params ?? "",
                MinRole = RoleOf(info.MinRole),
                MinRoleToken = info.MinRole ?? "",
                Confirm = !Schema || info.Destructive,
            };
            def.Examples.AddRange(info.Examples);

            // Without a schema there is no structured argument info, so the arguments are parsed
            // from the usage string instead.
            if (!Schema)
            {
                def.Args.AddRange(AdminRules.ParseUsage(info.Params));
                return def;
            }
            foreach (Priviria.V1.AdminArgInfo a in info.Args)
            {
                AdminArg arg = new AdminArg { Name = a.Name };
                // Matches the wire enum to the local enum by its name; a name that is missing or
                // not defined locally falls back to the default type.
                arg.Type = Enum.TryParse<AdminArgType>(a.Type.ToString(), out AdminArgType parsed) && Enum.IsDefined(typeof(AdminArgType), parsed) ? parsed : default(AdminArgType);
                arg.Required = a.Required;
                arg.Rest = a.Variadic;
                // An argument whose name begins with "-" is treated as a flag, and Merge's server
                // filtering relies on this.
                arg.Flag = a.Name.StartsWith("-", StringComparison.Ordinal);
                arg.Default = a.DefaultValue ?? "";
                arg.HintKey = a.HintKey ?? "";
                arg.Unit = a.Unit ?? "";
                arg.Strict = true;
                arg.Choices.AddRange(a.Choices);
                def.Args.Add(arg);
            }
            return def;
        }

        /// <summary>
        /// Linear search by id; returns null when no topic matches, which callers turn into a
        /// fallback order or name.
        /// </summary>
        AdminTopic Topic(string id)
        {
            foreach (AdminTopic t in topics)
            {
                if (t.Id == id)
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Must run after commands is filled, because it adds a topic for any command topic the
        /// server did not list.
        /// </summary>
        void ReadTopics(Welcome welcome)
        {
            topics.Clear();
            foreach (Priviria.V1.AdminTopicInfo t in welcome.AdminTopics)
            {
                topics.Add(new AdminTopic { Id = t.Id, Order = t.Order, NameKey = t.NameKey ?? "", DescriptionKey = t.DescriptionKey ?? "" });
            }
            topics.Sort((a, b) => a.Order.CompareTo(b.Order));

            // Synthetic topics are numbered after the highest server order. If server topics have
            // orders 1 and 3, the first missing topic gets 4 and the next gets 5. A topic is added
            // once, since the lookup finds it for later commands.
            int last = topics.Count > 0 ? topics[topics.Count - 1].Order : 0;
            foreach (AdminCommandDef command in commands)
            {
                if (Topic(command.Topic) == null)
                {
                    bool other = command.Topic == NoTopic;
                    topics.Add(new AdminTopic { Id = command.Topic, Order = ++last, NameKey = other ? "ui.admin.topic.other" : "adminTopic." + command.Topic, DescriptionKey = other ? "" : "adminTopicDesc." + command.Topic });
                }
            }
        }

        /// <summary>
        /// Rebuilds every display string from stored keys. Topics fall back to their id and
        /// commands to the server's description, so re-running it refreshes text without
        /// refetching.
        /// </summary>
        public void Retext()
        {
            foreach (AdminTopic t in topics)
            {
                t.Name = I18n.Has(t.NameKey) ? I18n.T(t.NameKey) : t.Id;
                t.Description = I18n.Has(t.DescriptionKey) ? I18n.T(t.DescriptionKey) : "";
            }
            foreach (AdminCommandDef d in commands)
            {
                d.Description = d.DescriptionKey.Length > 0 && I18n.Has(d.DescriptionKey) ? I18n.T(d.DescriptionKey) : d.ServerDescription;
                d.TopicName = Topic(d.Topic)?.Name ?? d.Topic;
            }
        }

        /// <summary>
        /// Runs on each welcome and replaces all command, topic and completion state before raising
        /// Changed.
        /// </summary>
        void Refresh()
        {
            Priviria.V1.Welcome welcome = session.Welcome;
            Available = welcome != null && welcome.IsAdmin;
            Schema = welcome != null && !string.IsNullOrEmpty(welcome.StaffRole);
            // A server without a schema gives no role token, so any admin is treated as "admin".
            roleToken = !Available ? "" : Schema ? welcome.StaffRole : "admin";
            Role = RoleOf(roleToken);
            commands.Clear();
            topics.Clear();
            // Completion requests still in flight are discarded, and their callbacks never run.
            asks.Clear();
            if (Available)
            {
                for (int i = 0; i < welcome.AdminCommands.Count; i++)
                {
                    commands.Add(Map(welcome.AdminCommands[i], i));
                }
                ReadTopics(welcome);
            }
            // Secondly by the order the server gave (stable when it ties)
            Dictionary<AdminCommandDef, int> position = new Dictionary<AdminCommandDef, int>();
            for (int i = 0; i < commands.Count; i++)
            {
                position[commands[i]] = i;
            }
            // Orders by topic order, then by command Order, then by original position, because
            // List.Sort is not stable. Two commands in one topic that both have Order 2, at
            // positions 0 and 5, stay in that order.
            commands.Sort((a, b) =>
            {
                int ta = Topic(a.Topic)?.Order ?? int.MaxValue, tb = Topic(b.Topic)?.Order ?? int.MaxValue;
                return ta != tb ? ta.CompareTo(tb) : a.Order == b.Order ? position[a].CompareTo(position[b]) : a.Order.CompareTo(b.Order);
            });
            Retext();
            // History is kept per account id; an empty key is used while not an admin or without
            // an account.
            history.Use(Available && session.Account != null ? session.Account.id.ToString() : "");
            Changed?.Invoke();
        }

        /// <summary>
        /// Leaving Playing fails every waiting command with ConnectionLost. Only a move to
        /// Connecting also clears the role and commands and raises LoggedOut.
        /// </summary>
        void OnPhase()
        {
            if (session.Phase == SessionPhase.Playing)
            {
                return;
            }
            // Iterates over a copy so a Result handler that calls Send does not change the list
            // during enumeration.
            foreach (Pending p in pending.ToArray())
            {
                Result?.Invoke(p.Ticket, new AdminResult { Kind = AdminResultKind.ConnectionLost });
            }
            pending.Clear();
            asks.Clear();
            // Other phases keep the command list, so the console can resume once Playing returns.
            if (session.Phase != SessionPhase.Connecting)
            {
                return;
            }
            Available = Schema = false;
            Role = AdminRole.None;
            roleToken = "";
            commands.Clear();
            topics.Clear();
            history.Use("");
            LoggedOut?.Invoke();
        }

        public void ReleaseControls()
        {
            session.ReleaseAllFiring();
        }

        /// <summary>
        /// Returns the ticket before any reply exists. Tickets rise from 1 and pair with replies
        /// only by send order.
        /// </summary>
        public int Send(string name, IList<string> args)
        {
            // Unscaled time keeps the timeout independent of the game's time scale.
            Pending p = new Pending { Ticket = nextTicket++, SentAt = UnityEngine.Time.unscaledTime };
            pending.Add(p);
            Priviria.V1.AdminCommand command = new Priviria.V1.AdminCommand { Command = name };
            command.Args.AddRange(args);
            session.Send(new ClientMessage { AdminCommand = command });
            return p.Ticket;
        }

        void OnMessage(ServerMessage msg)
        {
            // A completion answer is routed here, then the next check returns because its payload
            // is not a command result.
            if (msg.PayloadCase == ServerMessage.PayloadOneofCase.AdminCompleteResult)
            {
                OnCompleted(msg.AdminCompleteResult);
            }
            if (msg.PayloadCase != ServerMessage.PayloadOneofCase.AdminCommandResult)
            {
                return;
            }
            AdminCommandResult result = msg.AdminCommandResult;
            AdminResult mapped = new AdminResult { Ok = result.Ok, Text = result.Message ?? "", Code = result.Code ?? "" };
            if (result.Table != null)
            {
                AdminTable table = mapped.Table = new AdminTable { Caption = result.Table.Caption ?? "", Footer = result.Table.Footer ?? "" };
                foreach (string column in result.Table.Columns)
                {
                    // Column ids are shown through "adminColumn." translations when present and
                    // raw otherwise.
                    table.Columns.Add(I18n.Has("adminColumn." + column) ? I18n.T("adminColumn." + column) : column);
                }
                foreach (AdminTableRow row in result.Table.Rows)
                {
                    table.Rows.Add(new List<string>(row.Cells));
                }
            }
            else
            {
                // Without a structured table, the text itself is checked for a table layout.
                mapped.Table = AdminRules.DetectTable(mapped.Text);
            }
            // The reply is credited to the oldest waiting command, or to ticket 0 if nothing is
            // waiting.
            int ticket = 0;
            if (pending.Count > 0)
            {
                ticket = pending[0].Ticket;
                pending.RemoveAt(0);
            }
            Result?.Invoke(ticket, mapped);
        }

        /// <summary>
        /// Must be called regularly, for example once per frame; it raises timeouts and expires
        /// completion requests.
        /// </summary>
        public void Tick()
        {
            float now = UnityEngine.Time.unscaledTime;
            foreach (Pending p in pending.ToArray())
            {
                if (!p.Late && now - p.SentAt >= TimeoutSeconds)
                {
                    // The Late flag stops a repeated Timeout but leaves the entry queued, so the
                    // eventual reply still removes it and keeps FIFO pairing aligned.
                    p.Late = true;
                    Result?.Invoke(p.Ticket, new AdminResult { Kind = AdminResultKind.Timeout });
                }
            }

            if (asks.Count == 0)
            {
                return;
            }
            // Keys are collected first because a Dictionary cannot be changed while it is being
            // enumerated.
            List<uint> stale = null;
            foreach (KeyValuePair<uint, Ask> pair in asks)
            {
                if (now - pair.Value.SentAt > AskSeconds)
                {
                    (stale ?? (stale = new List<uint>())).Add(pair.Key);
                }
            }
            if (stale != null)
            {
                foreach (uint seq in stale)
                {
                    asks.Remove(seq);
                }
            }
        }

        /// <summary>
        /// The callback receives the suggestions either at once or later from OnCompleted. If the
        /// request expires, it is never called.
        /// </summary>
        public void Complete(AdminCommandDef def, int arg, IList<string> before, string prefix, bool flags, Action<List<AdminSuggestion>> done)
        {
            prefix = prefix ?? "";
            AdminArg current = arg >= 0 && arg < def.Args.Count ? def.Args[arg] : null;
            bool wantFlag = flags && Schema && prefix.StartsWith("-", StringComparison.Ordinal);
            // Gives an empty answer for an argument index out of range unless a flag is being
            // typed, and for arguments AdminRules treats as unstored.
            if (current == null && !wantFlag || current != null && AdminRules.Unstored(current))
            {
                done.Invoke(new List<AdminSuggestion>());
                return;
            }
            // Here current is never null, since wantFlag needs a schema and a null current without
            // wantFlag has already returned.
            if (!Schema)
            {
                // Without a schema, the only answer we can build ourselves
                done.Invoke(LocalComplete(current, prefix));
                return;
            }
            Ask ask = new Ask { Def = def, Arg = current, Prefix = prefix, Flags = flags, SentAt = UnityEngine.Time.unscaledTime, Done = done };
            // Only a closed value set is worth a round trip: explicit choices, bool, enum, or a
            // type AdminRules reports as naming a thing.
            bool closed = current != null && (current.Choices.Count > 0 || current.Type == AdminArgType.Bool || current.Type == AdminArgType.Enum || AdminRules.NamesAThing(current.Type));
            // Open-ended arguments, and every argument during the rate-limit pause, get only
            // history and the default through Merge.
            if (!closed && !wantFlag || UnityEngine.Time.unscaledTime < quietUntil)
            {
                done.Invoke(Merge(ask, new List<AdminSuggestion>()));
                return;
            }
            uint seq = nextSeq++;
            asks[seq] = ask;
            // The server receives the words typed before this one and their count as the argument
            // index, not the arg parameter.
            AdminComplete request = new AdminComplete
            {
                Command = def.Name,
                ArgIndex = (uint)before.Count,
                Prefix = prefix,
                Seq = seq,
            };
            request.Args.AddRange(before);
            session.Send(new ClientMessage { AdminComplete = request });
        }

        /// <summary>
        /// Ignores answers whose seq is unknown, whether they expired in Tick, were cleared by a
        /// refresh or phase change, or were already answered.
        /// </summary>
        void OnCompleted(AdminCompleteResult answer)
        {
            if (!asks.TryGetValue(answer.Seq, out Ask ask))
            {
                return;
            }
            asks.Remove(answer.Seq);
            // Starts the pause that keeps Complete off the server; any suggestions in this answer
            // are still used.
            if (answer.Code == "rate_limited")
            {
                quietUntil = UnityEngine.Time.unscaledTime + QuietSeconds;
            }
            List<AdminSuggestion> found = new List<AdminSuggestion>();
            foreach (Priviria.V1.AdminSuggestion s in answer.Suggestions)
            {
                // Flag names are left out unless the caller asked for flags.
                if (!ask.Flags && ask.Def.Args.Exists(a => a.Flag && a.Name == s.Value))
                {
                    continue;
                }
                string detail = s.Label ?? "";
                // A label that repeats the value is cut down to its detail, so value "iron" with
                // label "iron — ore" becomes "ore".
                if (detail.StartsWith(s.Value, StringComparison.Ordinal))
                {
                    detail = detail.Substring(s.Value.Length).TrimStart(' ', '·', '-', '—', ':');
                }
                found.Add(new AdminSuggestion(s.Value, detail));
            }
            ask.Done.Invoke(Merge(ask, found));
        }

        /// <summary>
        /// Builds the final list with duplicates, empty values and anything past SuggestionLimit
        /// dropped. The first occurrence of a value wins, so the order of the Take calls sets the
        /// priority.
        /// </summary>
        List<AdminSuggestion> Merge(Ask ask, List<AdminSuggestion> found)
        {
            List<AdminSuggestion> result = new List<AdminSuggestion>();
            HashSet<string> seen = new HashSet<string>();
            void Take(AdminSuggestion suggestion)
            {
                if (result.Count >= SuggestionLimit || suggestion.Value.Length == 0 || !seen.Add(suggestion.Value))
                {
                    return;
                }
                result.Add(suggestion);
            }
            List<AdminSuggestion> mine = new List<AdminSuggestion>();
            if (ask.Arg != null)
            {
                // Up to 5 recent entries for this argument that start with the prefix, ignoring
                // case.
                foreach (string typed in history.Recent(ask.Arg, 5))
                {
                    if (typed.StartsWith(ask.Prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        mine.Add(new AdminSuggestion(typed, "", true));
                    }
                }
            }
            // With nothing typed, history comes first. Otherwise it comes after server results and
            // the default, and the later loop adds what is left.
            if (ask.Prefix.Length == 0)
            {
                foreach (AdminSuggestion suggestion in mine)
                {
                    Take(suggestion);
                }
            }
            foreach (AdminSuggestion suggestion in found)
            {
                Take(suggestion);
            }
            // The argument's default is offered when it matches the prefix.
            if (ask.Arg != null && ask.Arg.Default.Length > 0 && ask.Arg.Default.StartsWith(ask.Prefix, StringComparison.OrdinalIgnoreCase))
            {
                Take(new AdminSuggestion(ask.Arg.Default, ""));
            }
            foreach (AdminSuggestion suggestion in mine)
            {
                Take(suggestion);
            }
            return result;
        }

        /// <summary>
        /// Builds a pool of history, declared choices and known session values, then filters it by
        /// prefix in two passes.
        /// </summary>
        List<AdminSuggestion> LocalComplete(AdminArg arg, string prefix)
        {
            List<AdminSuggestion> pool = new List<AdminSuggestion>();
            foreach (string typed in history.Recent(arg, 5))
            {
                pool.Add(new AdminSuggestion(typed, "", true));
            }
            int mine = pool.Count;
            foreach (string choice in arg.Choices)
            {
                pool.Add(new AdminSuggestion(choice, "", false));
            }
            Known(arg.Type, pool);
            // Once something is typed, history moves behind the other candidates instead of
            // leading.
            if (prefix.Length > 0 && mine > 0)
            {
                List<AdminSuggestion> typed = pool.GetRange(0, mine);
                pool.RemoveRange(0, mine);
                pool.AddRange(typed);
            }

            List<AdminSuggestion> keep = new List<AdminSuggestion>();
            HashSet<string> seen = new HashSet<string>();
            // Pass 0 keeps prefix matches on value or label, and pass 1 adds substring matches.
            // Prefix "ar" keeps "arc" first and then "star". An empty prefix matches everything in
            // pass 0.
            for (int pass = 0; pass < 2 && keep.Count < SuggestionLimit; pass++)
            {
                foreach (AdminSuggestion suggestion in pool)
                {
                    if (keep.Count >= SuggestionLimit)
                    {
                        break;
                    }
                    if (suggestion.Value.Length == 0 || seen.Contains(suggestion.Value))
                    {
                        continue;
                    }
                    bool match = pass == 0
                                     ? suggestion.Value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || suggestion.Label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                     : suggestion.Value.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0 || suggestion.Label.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!match)
                    {
                        continue;
                    }
                    seen.Add(suggestion.Value);
                    keep.Add(suggestion);
                }
            }
            return keep;
        }

        /// <summary>
        /// Adds candidate values for an argument type from session state or the catalogue. Types
        /// not handled here add nothing.
        /// </summary>
        void Known(AdminArgType type, List<AdminSuggestion> into)
        {
            Priviria.V1.Catalogue catalogue = session.Catalogue;
            switch (type)
            {
                case AdminArgType.PlayerOnline:
                case AdminArgType.Character:
                    if (session.Account != null && !string.IsNullOrEmpty(session.Account.display_name))
                    {
                        into.Add(new AdminSuggestion(session.Account.display_name, ""));
                    }
                    foreach (PlayerIdentity p in session.Identities.Values)
                    {
                        if (!string.IsNullOrEmpty(p.Name))
                        {
                            into.Add(new AdminSuggestion(p.Name, "Lv " + p.Level + (string.IsNullOrEmpty(p.ClanTag) ? "" : " · " + p.ClanTag)));
                        }
                    }
                    return;
                case AdminArgType.Account:
                    if (session.Account != null && !string.IsNullOrEmpty(session.Account.username))
                    {
                        into.Add(new AdminSuggestion(session.Account.username, ""));
                    }
                    return;
                // The current sector is added even when empty, and the empty value is later
                // skipped by the length check in LocalComplete.
                case AdminArgType.SectorId:
                    into.Add(new AdminSuggestion(Sector, ""));
                    foreach (Landmark landmark in session.Landmarks)
                    {
                        if (!string.IsNullOrEmpty(landmark.DestinationSectorId))
                        {
                            into.Add(new AdminSuggestion(landmark.DestinationSectorId, ""));
                        }
                    }
                    return;
            }
            // The catalogue-backed types below need a received catalogue; without one they add
            // nothing.
            if (catalogue == null)
            {
                return;
            }
            switch (type)
            {
                case AdminArgType.ShipId:
                    foreach (ShipTypeInfo e in catalogue.Ships)
                    {
                        into.Add(new AdminSuggestion(e.Id, I18n.Def("ships", e.NameKey)));
                    }
                    return;
                case AdminArgType.ModuleId:
                    foreach (ModuleInfo e in catalogue.Modules)
                    {
                        into.Add(new AdminSuggestion(e.Id, I18n.Def("modules", e.NameKey)));
                    }
                    return;
                case AdminArgType.DesignId:
                    foreach (DesignInfo e in catalogue.Designs)
                    {
                        into.Add(new AdminSuggestion(e.Id, I18n.Def("designs", e.NameKey)));
                    }
                    return;
                case AdminArgType.NpcId:
                    foreach (NPCInfo e in catalogue.Npcs)
                    {
                        into.Add(new AdminSuggestion(e.Id, I18n.Def("npcs", e.NameKey)));
                    }
                    return;
                case AdminArgType.QuestId:
                    foreach (QuestInfo e in catalogue.Quests)
                    {
                        into.Add(new AdminSuggestion(e.Id, I18n.Def("quests", e.NameKey)));
                    }
                    return;
                case AdminArgType.ResourceId:
                    foreach (ResourceInfo e in catalogue.Resources)
                    {
                        into.Add(new AdminSuggestion(e.Id, I18n.Def("resources", e.NameKey)));
                    }
                    return;
                case AdminArgType.AmmoId:
                    foreach (AmmoInfo e in catalogue.Ammo)
                    {
                        into.Add(new AdminSuggestion(e.Id, I18n.Def("ammo", e.NameKey)));
                    }
                    return;
                case AdminArgType.DroneId:
                    foreach (DroneInfo e in catalogue.Drones)
                    {
                        into.Add(new AdminSuggestion(e.Id, I18n.Def("drones", e.NameKey)));
                    }
                    return;
                case AdminArgType.AbilityId:
                    foreach (AbilityInfo e in catalogue.Abilities)
                    {
                        into.Add(new AdminSuggestion(e.Id, I18n.Def("abilities", e.NameKey)));
                    }
                    return;
                case AdminArgType.RecipeId:
                    foreach (RecipeInfo e in catalogue.Recipes)
                    {
                        into.Add(new AdminSuggestion(e.Id, I18n.Def("recipes", e.NameKey)));
                    }
                    return;
                case AdminArgType.AchievementId:
                    foreach (AchievementInfo e in catalogue.Achievements)
                    {
                        into.Add(new AdminSuggestion(e.Id, I18n.Def("achievements", e.NameKey)));
                    }
                    return;
                // Talents, world events and factions are offered without a label.
                case AdminArgType.TalentId:
                    foreach (TalentInfo e in catalogue.Talents)
                    {
                        into.Add(new AdminSuggestion(e.Id, ""));
                    }
                    return;
                case AdminArgType.WorldEventId:
                    foreach (EventInfo e in catalogue.Events)
                    {
                        into.Add(new AdminSuggestion(e.Id, ""));
                    }
                    return;
                case AdminArgType.FactionId:
                    foreach (FactionInfo e in catalogue.Factions)
                    {
                        into.Add(new AdminSuggestion(e.Id, ""));
                    }
                    return;
            }
        }

        /// <summary>
        /// One command awaiting its reply. Late marks that a Timeout has already been reported for
        /// it.
        /// </summary>
        sealed class Pending
        {
            public int Ticket;
            public float SentAt;
            public bool Late;
        }

        /// <summary>
        /// Everything Merge needs once a completion answer arrives, plus the time Tick uses to
        /// expire the request.
        /// </summary>
        sealed class Ask
        {
            public AdminCommandDef Def;
            public AdminArg Arg;
            public string Prefix;
            public bool Flags;
            public float SentAt;
            public Action<List<AdminSuggestion>> Done;
        }
    }
}
