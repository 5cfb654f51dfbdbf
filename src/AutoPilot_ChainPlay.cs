/*
 * Drives a test run through the onboarding chain. A coroutine reads the current onboarding step
 * from the session and handles it in one of two ways: at a level gate it sets the level by
 * console, and otherwise it lets Quest play the step within a per-step time budget, forcing
 * completion by console if the step has not advanced. Shop refusals are gathered into the shared
 * stepNote, which each step's log line quotes. The log is copied into checks at the end, followed
 * by a summary and a check that onboarding is null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Google.Protobuf;
using Google.Protobuf.Collections;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    // The plain pilot plays the onboarding chain step by step. Each step gets its own
    // deadline. A step that does not move on within that deadline is logged as blocked
    // and moved on by console. Level gates are set by console.
    public partial class AutoPilot : MonoBehaviour
    {


        // The player flies by hand, and does that per goal, as often as needful.
        IEnumerator ChainPlay()
        {
            string playerName = session.Account != null ? session.Account.display_name : "";
            plainPilot = true;
            StartCoroutine(PutCardsAway());
            // Gives PutCardsAway three seconds to run before the speed change and the loop begin.
            yield return new WaitForSeconds(3f);

            Console("max-speed", new string[] { playerName, "900" });
            // Appends each shop result whose reason is neither empty nor "ok". Appending stops
            // once the note reaches 400 characters, so the last entry can push it past 400.
            session.ShopResultReceived += (ShopResult result) =>
            {
                if (!string.IsNullOrEmpty(result.Reason) && result.Reason != "ok" && stepNote.Length < 400)
                {
                    stepNote = stepNote + result.Kind.ToString() + " refused: " + result.Reason + "; ";
                }
            };

            List<string> log = new List<string>();
            int rounds = 0;
            float deadline = Time.time + 4200f;
            // The postfix increment allows at most 60 rounds, and every continue uses one,
            // including gate and forced steps.
            while (Time.time < deadline && rounds++ < 60)
            {
                OnboardingState state = session.Player.Onboarding;
                // A null state means onboarding has ended or is not loaded yet. The loop waits 4 s
                // once and resumes only if a state has appeared since.
                if (state == null)
                {
                    yield return new WaitForSeconds(4f);
                    if (session.Player.Onboarding != null)
                    {
                        continue;
                    }
                    break;
                }

                if (state.Status == OnboardingStatus.WaitingLevel)
                {
                    log.Add(state.Step.ToString() + " " + state.Code + ": level gate " + state.MinLevel.ToString() + " — level set by console (pure waiting)");
                    Console("level", new string[] { playerName, state.MinLevel.ToString() });
                    // Waits up to 10 s for the gate to clear, then re-reads the state in the next
                    // round.
                    yield return WaitFor(() => session.Player.Onboarding == null || session.Player.Onboarding.Status != OnboardingStatus.WaitingLevel, 10f);
                    continue;
                }

                int step = state.Step;
                // Captures this round's step number, so the check turns true once onboarding ends
                // or any other step is current.
                bool StepDone() => session.Player.Onboarding == null || session.Player.Onboarding.Step != step;

                string code = state.Code;
                // Falls back to "quest." + code when no QuestId is set. If no catalogue entry
                // matches, quest stays null and Quest receives null.
                string questId = string.IsNullOrEmpty(state.QuestId) ? "quest." + code : state.QuestId;
                QuestInfo quest = null;
                foreach (QuestInfo info in session.Catalogue.Quests)
                {
                    if (info.Id == questId)
                    {
                        quest = info;
                    }
                }

                // For example, onboard_front gets 600 s, onboard_reavers, onboard_crystal and
                // onboard_iridium get 360 s, and every other code gets 150 s.
                float budget = code == "onboard_front" ? 600f
                    : code == "onboard_reavers" || code == "onboard_crystal" || code == "onboard_iridium" ? 360f
                    : 150f;
                float started = Time.time;
                float until = Time.time + budget;
                // Cleared here so the note holds only refusals raised during this step.
                stepNote = "";
                yield return Quest(quest, code, StepDone, until);

                string note = stepNote;
                if (StepDone())
                {
                    log.Add(step.ToString() + " " + code + ": DONE BY PLAYING in " + (Time.time - started).ToString("0") + " s" + (note.Length > 0 ? " — " + note : ""));
                    // Screenshots steps up to 2 and every multiple of 3, for example 1, 2, 3 and
                    // 6, but not 4 or 5.
                    if (step <= 2 || step % 3 == 0)
                    {
                        yield return Shot("P" + step.ToString("00") + "-" + code + "-geschafft");
                    }
                    continue;
                }

                // Stays 0 when no active quest matches, so the log can read "at 0/0".
                long progress = 0L;
                foreach (ActiveQuest active in session.Player.ActiveQuests)
                {
                    if (active.QuestId == questId)
                    {
                        progress = active.Progress;
                    }
                }
                yield return Shot("P" + step.ToString("00") + "-" + code + "-blockiert");

                string hull = session.HasSelf
                    ? session.Self.Hull.ToString() + "/" + session.Self.MaxHull.ToString()
                    : "?";
                long conditions = quest != null ? quest.ConditionCount : 0L;
                log.Add(step.ToString() + " " + code + ": BLOCKED after " + budget.ToString("0") + " s at " + progress.ToString() + "/" + conditions.ToString()
                    + " — " + (note.Length > 0 ? note : "no reason noted")
                    + " — hull " + hull
                    + ", level " + session.Player.Level.ToString()
                    + ", sector " + session.Welcome.SectorId
                    + "; moved on by console");
                Console("complete-quest", new string[] { playerName, questId });
                // Waits up to 8 s for the forced completion. If the step is still current, the
                // console reply is logged and the whole run ends.
                yield return WaitFor(StepDone, 8f);
                if (StepDone())
                {
                    continue;
                }
                log.Add(step.ToString() + " " + code + ": console could not move on — " + ConsoleSaid("complete-quest"));
                break;
            }

            foreach (string line in log)
            {
                checks.Add("INFO play " + line);
            }
            int doneByPlaying = 0;
            foreach (string line in log)
            {
                if (line.Contains("DONE BY PLAYING"))
                {
                    doneByPlaying++;
                }
            }
            checks.Add("INFO play summary: " + doneByPlaying.ToString() + " steps done by playing, deaths " + playDeaths.ToString()
                + ", end level " + session.Player.Level.ToString()
                + ", money " + session.Player.Money.ToString());
            // Passes only when the onboarding state is null; otherwise the detail names the code
            // it stopped at.
            Check("chainplay: the chain reached its end",
                session.Player.Onboarding == null,
                session.Player.Onboarding != null ? "still at " + session.Player.Onboarding.Code : "");
            // Undoes the max-speed change made at the start of the run.
            Console("max-speed", new string[] { playerName, "reset" });
            yield return Shot("P-ende");
        }


    }
}
