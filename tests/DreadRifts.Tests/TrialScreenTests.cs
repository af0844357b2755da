/*
 * Drives a live arena session with scripted commands and reads the rendered screen dump to check
 * which music plays and what the HUD status line says. Each test opens a session, edits run or
 * server state directly so it need not wait out real delays, and polls conditions with
 * session.WaitFor under a time limit in seconds. The first test follows the music from the rest
 * area into combat, back to intermission and out to the overworld. The second checks the deposit
 * progress line and the countdown line before the first wave.
 */
using System.Text.RegularExpressions;
using DreadRifts.Core;
using DreadRifts.Runtime;
using UnityEngine;
using Xunit;

namespace DreadRifts.Tests
{
    public class TrialScreenTests
    {
        [Fact]
        public void TrialLoopsItsOwnRestAndCombatTracksAndOutsideTheGameChoosesAgain()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                Assert.Contains("music: dreadrifts_meadows", session.Do("screen"));
                Assert.True(MusicMan.instance.GetCurrentMusic().m_loop);
                Trial.Start(session);
                Assert.Contains("music: dreadrifts_combat", session.Do("wait 0.1", "screen"));
                Assert.True(MusicMan.instance.GetCurrentMusic().m_loop);
                // Two waves are cleared by killing everything and making the next wave due at
                // once; each pass waits until the wave number passes the loop counter or the run
                // reaches intermission.
                for (int wave = 1; wave <= 2; wave++)
                {
                    Trial.KillAll(session);
                    run.NextWaveAtMs = RiftWire.Now;
                    Assert.True(session.WaitFor(() => run.CurrentWave > wave || run.Phase == RunPhase.Intermission, 2));
                }
                // This waits on the client's copy of the run rather than session.Run, because the
                // screen checked next shows what the client sees.
                Assert.True(session.WaitFor(() => Trial.Client.Run.Phase == RunPhase.Intermission, 2));
                Assert.Contains("music: dreadrifts_meadows", session.Do("wait 0.1", "screen"));

                // The scripted clicks leave the arena for home, and the wait requires both leaving
                // the trial and the end of the teleport, so the overworld track is already chosen
                // when the screen is read.
                session.Do("press F8", "wait 0.1", "click К вратам", "click Вернуться домой");
                Assert.True(session.WaitFor(() => !Trial.Client.InTrial && !Player.m_localPlayer.IsTeleporting(), 10));
                Assert.Contains("music: meadows", session.Do("wait 0.1", "screen"));
            }
        }

        [Fact]
        public void StatusLineShowsTheStageTheTransferProgressAndTheCountdownToTheFirstWave()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                string menu = session.Do("spawn LeatherScraps 500", "press F8", "wait 0.1", "click Склад", "wait 0.1", "screen");
                // The deposit button's label carries the stack count in parentheses; the first
                // match takes the whole label, so it can be clicked, and the second takes the
                // number, so the HUD line can be checked against the same count.
                string deposit = Regex.Match(menu, @"Сложить добычу \(\d+\)").Value;
                int stacks = int.Parse(Regex.Match(deposit, @"\d+").Value);
                Assert.True(stacks > 0, menu);
                // nextHud on the client's ui object is set to 0 before the click, so the next
                // screen read shows the line for the deposit just started, at 0 of N stacks.
                Trial.Set(Session.Field(Trial.Client, "ui"), "nextHud", 0f);
                session.Do("click " + deposit);
                Assert.Contains("hud: DREADRIFTS · Луга · 1/10\n     Сложено: 0/" + stacks + " стопок · F8 — склад", session.Do("screen"));
                // The warehouse menu is closed only after the quick deposit reports that it is
                // done.
                Assert.True(session.WaitFor(() => !Trial.Client.QuickDepositActive, 5));
                session.Do("press Escape");

                Trial.Walk(session, ArenaSites.Current(run).ReadyCircle);
                // The countdown line lasts until the server's next one-second tick brings the first
                // wave, so the circle is let through just after such a tick.
                object server = Plugin.Instance.Server;
                Assert.True(session.WaitFor(() => (float)Session.Field(server, "nextTick") - Time.unscaledTime > .7f, 2));
                Trial.EndCountdown(session);
                // The phase is already Combat while CurrentWave is still 0, so the status line
                // still shows the zero-second countdown.
                Assert.True(session.WaitFor(() => Trial.Client.Run.Phase == RunPhase.Combat, 1));
                Assert.Contains("Подготовка · бой через 0 с", Trial.Screen(session));
                Assert.Equal(0, run.CurrentWave);
            }
        }
    }
}
