/*
 * Holds the client's drone data as plain view objects, and only FromCatalogue holds real logic. It
 * turns each protobuf DroneInfo into a DroneTypeView: it settles the money and premium prices,
 * uses the name key when the description is missing, maps the action enum to a lowercase string,
 * and copies the action numbers as floats. DroneBayView gathers the per-ship picture: slots,
 * entries per drone type, stats, owned counts and formations. DroneBayEntryView and DroneStatsView
 * carry the per-type state and figures it holds.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// One drone type as the client shows it, built from the catalogue transfer.
    /// </summary>
    public sealed class DroneTypeView
    {
        public string Id = "";
        public string NameKey = "";
        public string DescriptionKey = "";
        public string ArtKey = "";
        /// <summary>
        /// Cast directly from the protobuf integer role.
        /// </summary>
        public DroneRoleKind Role;
        public int MinLevel;
        public string[] Profiles = Array.Empty<string>();
        public long PriceMoney;
        public long PricePremium;
        public bool UniqueRole;
        public int MaxOwned;
        public string ActionKind = "";
        public float ActionCooldown;
        public float ActionEnergy;
        public float ActionRadius;
        public float ActionDuration;

        /// <summary>
        /// True whenever a premium price exists, even if a money price is also set.
        /// </summary>
        public bool Premium => PricePremium > 0;

        public static List<DroneTypeView> FromCatalogue(Catalogue catalogue)
        {
            List<DroneTypeView> list = new List<DroneTypeView>();
            if (catalogue == null)
            {
                return list;
            }
            // A catalogue whose drones all lack a role yields an empty list.
            bool any = false;
            foreach (DroneInfo d in catalogue.Drones)
            {
                if ((DroneRoleKind)d.Role != DroneRoleKind.Unspecified)
                {
                    any = true;
                }
            }
            if (!any)
            {
                return list;
            }
            // Once a single drone has a role, every drone is added, including those whose role is
            // unspecified.
            foreach (DroneInfo d in catalogue.Drones)
            {
                long money = 0, premium = 0;
                // Premium amounts go to premium and any other currency to money, with the last
                // entry of each winning; for example, [money 500, premium 3] gives 500 and 3.
                foreach (Price p in d.Prices)
                {
                    if (p.Currency == Currency.Premium)
                    {
                        premium = p.Amount;
                    }
                    else
                    {
                        money = p.Amount;
                    }
                }
                // The single Price and Currency fields are used only when the list gave both
                // amounts as zero, which includes an empty list.
                if (money == 0 && premium == 0)
                {
                    if (d.Currency == Currency.Premium)
                    {
                        premium = d.Price;
                    }
                    else
                    {
                        money = d.Price;
                    }
                }
                list.Add(new DroneTypeView
                {
                    Id = d.Id, NameKey = d.NameKey,
                    DescriptionKey = string.IsNullOrEmpty(d.DescriptionKey) ? d.NameKey : d.DescriptionKey,
                    ArtKey = d.ArtKey, Role = (DroneRoleKind)d.Role, MinLevel = d.MinLevel,
                    PriceMoney = money, PricePremium = premium, UniqueRole = d.UniqueRole,
                    Profiles = new List<string>(d.Profiles).ToArray(), MaxOwned = d.MaxOwned,
                    ActionKind = d.Action == null ? "" : d.Action.Kind switch
                    {
                        DroneActionKind.Lure => "lure",
                        DroneActionKind.Mark => "mark",
                        DroneActionKind.Pulse => "pulse",
                        DroneActionKind.Switch => "switch",
                        _ => "",
                    },
                    ActionCooldown = d.Action == null ? 0f : (float)d.Action.CooldownSeconds,
                    ActionEnergy = d.Action == null ? 0f : (float)d.Action.EnergyCost,
                    ActionRadius = d.Action == null ? 0f : (float)d.Action.Radius,
                    ActionDuration = d.Action == null ? 0f : (float)d.Action.DurationSeconds,
                });
            }
            return list;
        }
    }

    /// <summary>One drone type as a pilot sees it: owned, fitted, and what it is going
    /// to do.</summary>
    public sealed class DroneBayEntryView
    {
        public string DroneId = "";
        public int Fitted;
        /// <summary>
        /// New entries default to the follow order.
        /// </summary>
        public DroneOrder Mode = DroneOrder.Follow;
        public ulong TargetEntityId;
        public int Alive;
        public List<long> RespawnRemainingMs = new List<long>();
        public string ActiveProfile = "";
        public float LowestHull = 1f;
        public long ActionCooldownMs;
    }

    public sealed class DroneStatsView
    {
        public string DroneId = "";
        public float Dps, Range, Hull, ShieldBonus, RepairPerSecond, CollectIntervalSeconds, RespawnSeconds;
        public float ActionCooldownSeconds, ActionEnergy, ActionDurationSeconds, ActionRadius;
    }

    public sealed class DroneBayView
    {
        public string ShipTypeId = "";
        public int Slots;
        public readonly List<DroneBayEntryView> Entries = new List<DroneBayEntryView>();
        public readonly Dictionary<string, DroneStatsView> Stats = new Dictionary<string, DroneStatsView>();
        public readonly Dictionary<string, int> Owned = new Dictionary<string, int>();
        public string Formation = "";
        public readonly List<string> Formations = new List<string>();
        public readonly Dictionary<string, string> FormationNames = new Dictionary<string, string>();
        public readonly Dictionary<string, List<Vector2>> FormationPlaces = new Dictionary<string, List<Vector2>>();
        public List<ValueTuple<string, int>> SlotsByShip = new List<ValueTuple<string, int>>();
        public readonly Dictionary<string, string> FittedElsewhere = new Dictionary<string, string>();
        public float DronePower = 1f;
        public int PilotLevel;

        /// <summary>
        /// Summed over Entries on every read; 0 when there are no entries.
        /// </summary>
        public int FittedTotal
        {
            get
            {
                int n = 0;
                foreach (DroneBayEntryView e in Entries)
                {
                    n += e.Fitted;
                }
                return n;
            }
        }

        /// <summary>
        /// Returns the first entry with the id, or null when none matches.
        /// </summary>
        public DroneBayEntryView Entry(string id) => Entries.Find(e => e.DroneId == id);
    }
}
