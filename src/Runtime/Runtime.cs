/*
 * Defines serializable data shapes for rift requests, warehouse rows and saved runs, plus RiftUI,
 * which draws the expedition menu panel and a trial HUD from RiftClient state using Jotunn's
 * GUIManager. Refresh only sets a dirty flag. The next Tick rebuilds the whole panel from scratch
 * for the client's current Tab. Tick also refreshes the HUD text at most twice per second, and
 * only while the client is in a trial. Every button that changes the tab or page calls Refresh,
 * because nothing on the panel updates in place. Close drops the panel and releases the input
 * block that Draw took, and Destroy also removes the HUD.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using DreadRifts.Core;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace DreadRifts.Runtime;

/// <summary>
/// Flat request payload: one shape carries fields for every command, and its string fields start
/// empty rather than null.
/// </summary>
[Serializable]
public sealed class RiftRequest
{
    public string Command = "", Id = "", RunId = "", GateId = "", ActorId = "", NetworkId = "", EntryId = "", RewardId = "", Encounter = "";
    public int Number, Page;
    public float Amount;
    public bool Flag;
    public ItemPayload? Item;
}

/// <summary>
/// One listed warehouse or reward entry. Reserved marks a row mid-transfer; the bank view labels it
/// "Перенос…" and disables its withdraw button.
/// </summary>
[Serializable]
public sealed class BankRow
{
    public string Id = "", Name = "", Prefab = "", RewardId = "";
    public int Quantity;
    public bool Reserved;
}

/// <summary>
/// A run that can be reattached to a new gate. The recover tab shows Stage, Level and Difficulty,
/// and passes Id to RecoverGate.
/// </summary>
[Serializable]
public sealed class SavedRunRow
{
    public string Id = "";
    public int Stage, Level;
    public Difficulty Difficulty;
}

/// <summary>
/// Holds no game state of its own beyond paging and widget handles; every label and enabled flag is
/// read from the client at draw time.
/// </summary>
internal sealed class RiftUI
{
    private static readonly Color Gold = new(1, .77f, .36f), Pale = new(.88f, .87f, .96f), Violet = new(.71f, .5f, 1);
    private static readonly Vector2 Center = new(.5f, .5f);
    private readonly RiftClient client;
    /// <summary>
    /// The panel is destroyed and recreated on each Draw, while the HUD object persists across
    /// draws for as long as the client stays in a trial.
    /// </summary>
    private GameObject? panel, hud;
    private Text? hudText;
    /// <summary>
    /// The dirty flag defers redraws to Tick. The inputBlocked flag records whether
    /// BlockInput(true) was issued, so Close releases it exactly once.
    /// </summary>
    private bool dirty, inputBlocked;
    private float nextHud;
    /// <summary>
    /// Page of the member roster, kept separately from client.Page, which the bank, deposit and
    /// recover tabs share.
    /// </summary>
    private int rosterPage;

    public RiftUI(RiftClient client)
    {
        this.client = client;
    }

    /// <summary>
    /// Many Refresh calls before the next Tick still produce a single Draw.
    /// </summary>
    public void Refresh() => dirty = true;

    public void Tick()
    {
        // Without the front GUI root there is nothing to parent the panel or HUD to, so the menu
        // is closed through the client instead.
        if (!GUIManager.CustomGUIFront)
        {
            client.Close();
            return;
        }

        if (dirty)
        {
            dirty = false;
            Draw();
        }

        // Uses unscaled time, so the half-second throttle keeps running even when the game's time
        // scale is zero.
        if (Time.unscaledTime < nextHud) return;
        nextHud = Time.unscaledTime + .5f;
        // Leaving the trial destroys the HUD. The next trial recreates it lazily below.
        if (!client.InTrial)
        {
            if (hud) UnityEngine.Object.Destroy(hud);
            hud = null;
            hudText = null;
            return;
        }

        if (!hud)
        {
            hud = GUIManager.Instance.CreateText("", GUIManager.CustomGUIFront.transform, new(.5f, 1), new(.5f, 1), new(0, -82), GUIManager.Instance.AveriaSerifBold, 17, Pale, true, Color.black, 580, 90, false);
            hudText = hud.GetComponent<Text>();
            hudText.alignment = TextAnchor.UpperCenter;
            hudText.raycastTarget = false;
        }

        // Assumes InTrial implies a current run, so Run is dereferenced without a check.
        var run = client.Run!;
        // The base line comes from death, combat or between-levels. Each later if overrides it, so
        // precedence rises down the method: arena loading overrides readiness, and an active quick
        // deposit overrides everything. The respawn delay is clamped so a passed deadline shows
        // 00:00.
        var timeline = client.Own.Dead
            ? $"Возрождение через {TimeSpan.FromMilliseconds(Math.Max(0, client.Own.RespawnAtMs - client.ServerNow)):mm\\:ss}"
            : run.Phase == RunPhase.Combat
                ? $"Волна {run.CurrentWave}/{run.TotalWaves} · Противников: {run.Enemies.Count(x => !x.Dead)}"
                : $"Между уровнями · {Plugin.Instance.MenuKey.Value} — экспедиция";
        // Wave 0 of combat is the preparation countdown, rounded up to whole seconds. For example,
        // 2300 ms left shows 3 s.
        if (!client.Own.Dead && run.Phase == RunPhase.Combat && run.CurrentWave == 0)
            timeline = $"Подготовка · бой через {Math.Max(0, (long)Math.Ceiling((run.StartedAtMs - client.ServerNow) / 1000d))} с";
        if (!client.Own.Dead && run.Phase == RunPhase.Failed)
            timeline = $"Повтор этапа · склад откроется на уровне {run.LockLevel}";
        if (!client.Own.Dead && run.Phase == RunPhase.Intermission)
            timeline = NextLevelCircle.HasNext(run)
                ? $"Уровень пройден · круг в центре — дальше · {Plugin.Instance.MenuKey.Value} — добыча"
                : $"Все испытания пройдены · {Plugin.Instance.MenuKey.Value} — награды и выход";
        // Ready count: members present, connected, alive and ready, out of all members present,
        // connected and alive.
        if (!client.Own.Dead && client.BetweenLevels && client.Own.Ready)
            timeline = $"Вы готовы · {run.Members.Count(m => m.Present && m.Connected && !m.Dead && m.Ready)}/{run.Members.Count(m => m.Present && m.Connected && !m.Dead)} участников · {Plugin.Instance.MenuKey.Value} — экспедиция";
        if (!run.HasCheckpoint || !client.ArenaReady)
            timeline = run.ArenaStatus.Length > 0 ? run.ArenaStatus : "Загружаем площадку испытания…";
        if (client.QuickDepositActive)
            timeline = $"{client.QuickDepositProgress} · {Plugin.Instance.MenuKey.Value} — склад";
        // Defend levels append the altar's health, rounded up, while combat is on.
        if (Expedition.Objective(run.Level) == ObjectiveKind.Defend && run.Phase == RunPhase.Combat)
        {
            timeline += $"\nАлтарь: {Math.Ceiling(run.AltarHealth)} / {Math.Ceiling(run.AltarMaxHealth)}";
        }

        if (ArenaSpectator.Active)
        {
            timeline += $"\nНаблюдение: {ArenaSpectator.TargetName} · ← / → — сменить союзника";
        }

        // The rich-text colour tag tints the title. Stage indexes StageCatalog.Stages directly.
        hudText.text = $"<color=#ECC47F>DREADRIFTS</color> · {StageCatalog.Stages[run.Stage].NameRu} · {run.Level}/10\n{timeline}";
    }

    /// <summary>
    /// The old panel is always removed first. If the menu is no longer open, Close also releases
    /// input instead of drawing. Any Tab value not matched below falls through to the run view.
    /// </summary>
    private void Draw()
    {
        RemovePanel();
        if (!client.MenuOpen)
        {
            Close();
            return;
        }

        panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, Center, Center, Vector2.zero, 780, 530);
        Text("DREADRIFTS", 0, 216, 32, Gold, 680, 42, TextAnchor.MiddleCenter);
        Button("×", 345, 220, 38, client.Close, true, 40);
        if (client.Tab == "gate") Gate();
        else if (client.Tab == "stages") Stages();
        else if (client.Tab == "complete_level") CompleteLevel();
        else if (client.Tab == "recover") Recover();
        else if (client.Tab is "bank" or "rewards") Bank();
        else if (client.Tab == "deposit") Deposit();
        else if (client.Tab == "exit") Exit();
        else Run();
        if (client.Notice.Length > 0)
            Text(client.Notice, 0, -207, 15, Gold, 710, 46, TextAnchor.MiddleCenter);

        // Input is blocked only on the first draw after a Close, not on every rebuild.
        if (!inputBlocked)
        {
            GUIManager.BlockInput(true);
            inputBlocked = true;
        }
    }

    private void Gate()
    {
        Text(client.GateUnlocked ? "Врата открыты для испытаний" : "Победите хранителя и подберите ключ", 0, 160, 21, Pale, 690, 40, TextAnchor.MiddleCenter);
        Text("Откройте створки и войдите внутрь. Каждый участник входит со своим многоразовым ключом — вместе или по одному.",
            0, 104, 17, Pale, 650, 68, TextAnchor.MiddleCenter);
        // If the gate already hosts an expedition, a single button enters at the gate's
        // difficulty. Otherwise three buttons offer difficulties 0, 1 and 2.
        var active = client.GateHasExpedition;
        if (active)
        {
            Button("Открыть врата", 0, 24, 340, () => client.Enter(client.GateDifficulty), client.GateUnlocked);
        }
        else
        {
            // New expeditions need the gate unlocked and the first world boss defeated. The length
            // check keeps an empty WorldBosses array from throwing.
            var bossReady = client.GateUnlocked && client.WorldBosses.Length > 0 && client.WorldBosses[0];
            Button("Лёгкий", -235, 24, 220, () => client.Enter(0), bossReady);
            Button("Для викингов", 0, 24, 220, () => client.Enter(1), bossReady);
            Button("Дьявольский", 235, 24, 220, () => client.Enter(2), bossReady);
            if (!bossReady && client.GateUnlocked)
                Text("Первое испытание откроется после победы над Эйктюром.", 0, -36, 17, Gold, 690, 44, TextAnchor.MiddleCenter);
        }
        if (client.Run is { } current && current.GateId == client.GateId)
            Text($"Продолжение: {StageCatalog.Stages[current.Stage].NameRu} · уровень {current.Level} · {DifficultyName(current.Difficulty)}", 0, -36, 17, Violet, 680, 44, TextAnchor.MiddleCenter);
        else if (active)
            Text($"Экспедиция отряда · {DifficultyName((Difficulty)client.GateDifficulty)}", 0, -36, 17, Violet, 680, 44, TextAnchor.MiddleCenter);

        // Summoning the guardian is possible only while it is not alive.
        Button(client.GuardianAlive ? "Хранитель у врат" : "Вызвать хранителя", 0, -110, 260, client.Recall, !client.GuardianAlive);
        Button("Этапы", -260, -110, 150, () => { client.Tab = "stages"; Refresh(); });
        if (client.Run != null)
            Button("Моя добыча", 245, -110, 175, () => client.Bank());
        // Recovery takes precedence over starting a new expedition, which is offered only after a
        // completed run and outside a trial.
        if (client.Recoverable.Count > 0)
        {
            Button("Восстановить экспедицию", 0, -164, 340, () => { client.Tab = "recover"; client.Page = 0; Refresh(); }, client.GateUnlocked);
        }
        else if (client.Run?.Phase == RunPhase.Complete)
        {
            Button("Новая экспедиция", 0, -164, 300, client.RestartGate, !client.InTrial);
        }
    }

    /// <summary>
    /// Each stage row shows a world-boss status and an expedition status. Stage 0 is always
    /// unlocked, and any later stage is unlocked once the previous one is completed. "Доступен"
    /// also needs that stage's world boss defeated. For example, with HighestCompletedStage = 1,
    /// stages 0 and 1 read Пройден, and stage 2 is available only if its boss is down.
    /// </summary>
    private void Stages()
    {
        Text("Путь испытаний · 80 уровней", 0, 161, 22, Pale, 700, 42, TextAnchor.MiddleCenter);
        Text("Этап", -239, 121, 15, Gold, 190, 30, TextAnchor.MiddleLeft);
        Text("Босс обычного мира", -12, 121, 15, Gold, 220, 30, TextAnchor.MiddleCenter);
        Text("Экспедиция", 249, 121, 15, Gold, 190, 30, TextAnchor.MiddleCenter);
        for (var index = 0; index < StageCatalog.Stages.Length; index++)
        {
            var stageDefeated = index < client.WorldBosses.Length && client.WorldBosses[index];
            var stageCompleted = client.Run is { } run && run.HighestCompletedStage >= index;
            var stageUnlocked = index == 0 || client.Run is { } progress && progress.HighestCompletedStage >= index - 1;
            var y = 86 - index * 31;
            Text($"{index + 1}. {StageCatalog.Stages[index].NameRu}", -228, y, 17, Pale, 235, 30, TextAnchor.MiddleLeft);
            Text(stageDefeated ? "Побеждён" : "Не побеждён", -12, y, 16, stageDefeated ? Gold : Pale, 195, 30, TextAnchor.MiddleCenter);
            Text(stageCompleted ? "Пройден" : stageDefeated && stageUnlocked ? "Доступен" : "Закрыт", 249, y, 16,
                stageCompleted ? Gold : stageDefeated && stageUnlocked ? Violet : Pale, 185, 30, TextAnchor.MiddleCenter);
        }
        // Returns to the run view inside a trial and to the gate view otherwise.
        Button("Назад", 0, -172, 250, () => { client.Tab = client.InTrial ? "run" : "gate"; Refresh(); }, true, 35);
    }

    /// <summary>
    /// Lists recoverable runs six per page, paged locally through client.Page. For example, 13
    /// entries give pages 0–2, and › stays enabled while (Page + 1) × 6 &lt; 13.
    /// </summary>
    private void Recover()
    {
        Text("Восстановить доступ через новые врата", 0, 163, 22, Pale, 700, 42, TextAnchor.MiddleCenter);
        Text("Прогресс, сложность и блокировка склада сохранятся.", 0, 122, 17, Violet, 700, 35, TextAnchor.MiddleCenter);
        var page = client.Recoverable.Skip(client.Page * 6).Take(6).ToArray();
        for (var index = 0; index < page.Length; index++)
        {
            var row = page[index];
            var y = 65 - index * 36;
            Text($"{StageCatalog.Stages[row.Stage].NameRu} · {row.Level}/10 · {DifficultyName(row.Difficulty)}", -87, y, 17, Pale, 465, 32, TextAnchor.MiddleLeft);
            // The row is declared inside the loop body, so each button's closure captures its own
            // entry.
            Button("Восстановить", 255, y, 170, () => client.RecoverGate(row.Id), true, 31);
        }
        Button("‹", -235, -172, 60, () => { client.Page--; Refresh(); }, client.Page > 0, 34);
        Button("›", -145, -172, 60, () => { client.Page++; Refresh(); }, (client.Page + 1) * 6 < client.Recoverable.Count, 34);
        Button("Назад", 195, -172, 240, () => { client.Tab = "gate"; Refresh(); }, true, 34);
    }

    /// <summary>
    /// On the stage's final level the right-hand button opens personal rewards instead of the
    /// shared warehouse.
    /// </summary>
    private void CompleteLevel()
    {
        var run = client.Run;
        if (run == null) return;
        Text($"Уровень {run.Level} пройден", 0, 151, 26, Gold, 690, 45, TextAnchor.MiddleCenter);
        Text($"{StageCatalog.Stages[run.Stage].NameRu} · {DifficultyName(run.Difficulty)}", 0, 101, 19, Violet, 650, 38, TextAnchor.MiddleCenter);
        Text("Добыча врагов автоматически собирается на склад. Для перехода дальше соберитесь всем отрядом в фиолетовом круге и оставайтесь внутри до конца отсчёта.",
            0, 29, 19, Pale, 640, 110, TextAnchor.MiddleCenter);

        Button(client.QuickDepositActive ? "Перенос добычи…" : "Сложить добычу", -179, -65, 300, client.DepositLoot, !client.TransferBusy);
        Button(run.Level == Expedition.LevelsPerStage ? "Личная награда" : "Открыть склад", 179, -65, 300,
            () => client.Bank(run.Level == Expedition.LevelsPerStage));
        Button("Ремонт", -260, -131, 150, () => client.Send("repair"));
        Button("Вернуться к арене", 0, -131, 240, client.Close);
        Button("К вратам", 260, -131, 150, () => client.Station("exit"));
    }

    /// <summary>
    /// The run summary view is also the fallback for unknown tabs, and it shows a hint when there
    /// is no run.
    /// </summary>
    private void Run()
    {
        var run = client.Run;
        if (run == null)
        {
            Text("Подойдите к вратам, чтобы начать экспедицию.", 0, 70, 20, Pale, 660, 80, TextAnchor.MiddleCenter);
            return;
        }

        Text($"{StageCatalog.Stages[run.Stage].NameRu} · уровень {run.Level} из 10", 0, 160, 22, Pale, 680, 42, TextAnchor.MiddleCenter);
        var objective = Expedition.Objective(run.Level) == ObjectiveKind.Defend ? "Защита алтаря от волн" : run.Level == Expedition.LevelsPerStage ? "Босс и противники его биома" : "Зачистка и элитные противники";
        Text($"{objective} · {DifficultyName(run.Difficulty)}", 0, 113, 18, Violet, 680, 40, TextAnchor.MiddleCenter);
        // Clamps rosterPage after the member count changes. For example, 7 members allow pages
        // 0–1, and 0 members gives (−1)/6 = 0 under integer truncation.
        rosterPage = Math.Max(0, Math.Min(rosterPage, Math.Max(0, (run.Members.Count - 1) / 6)));
        var rosterLines = string.Join("\n", run.Members.Skip(rosterPage * 6).Take(6).Select(m =>
            $"{Safe(m.Name)}  ·  {(!m.Connected ? "не в сети" : !m.Present ? "снаружи" : m.Dead ? "ожидает возрождения" : m.Ready ? "готов" : "в группе")}"));
        Text(rosterLines, -97, 22, 16, Pale, 460, 126, TextAnchor.UpperLeft);
        if (run.Members.Count > 6)
        {
            Button("‹", -315, -73, 32, () => { rosterPage--; Refresh(); }, rosterPage > 0, 28);
            Button("›", -205, -73, 32, () => { rosterPage++; Refresh(); }, (rosterPage + 1) * 6 < run.Members.Count, 28);
            Text((rosterPage + 1).ToString(), -260, -73, 15, Pale, 60, 28, TextAnchor.MiddleCenter);
        }
        Button("Этапы", 265, 53, 150, () => { client.Tab = "stages"; Refresh(); }, true, 32);
        Text(run.WarehouseLocked ? $"Склад закрыт\nдо уровня {run.LockLevel}" : "Склад доступен\nмежду уровнями", 253, 0, 15, run.WarehouseLocked ? Gold : Violet, 195, 65, TextAnchor.MiddleCenter);

        // The property pattern is false when Own is null as well as when the player is dead, so
        // those cases disable the between-level buttons.
        var betweenLevels = client.BetweenLevels && client.Own is { Dead: false };
        // While the arena loads, only a leave button is shown, and it is enabled only before any
        // checkpoint exists.
        if (!run.HasCheckpoint || !client.ArenaReady)
        {
            Text(run.ArenaStatus.Length > 0 ? run.ArenaStatus : "Загружаем площадку испытания…", 0, -73, 17, Pale, 660, 65, TextAnchor.MiddleCenter);
            Button("Вернуться к вратам", 0, -139, 300, () => client.Send("leave"), betweenLevels && !run.HasCheckpoint);
            return;
        }

        if (run.Phase == RunPhase.Ready || run.Phase == RunPhase.Failed)
            Text("Для старта соберитесь в зелёном круге", 0, -85, 17, Gold, 660, 35, TextAnchor.MiddleCenter);
        else if (run.Phase == RunPhase.Intermission)
            Text("Для перехода соберитесь в фиолетовом круге", 0, -85, 17, Gold, 660, 35, TextAnchor.MiddleCenter);
        else if (run.Phase == RunPhase.Complete)
            Text("Все испытания пройдены", 0, -73, 22, Gold, 660, 44, TextAnchor.MiddleCenter);
        Button("Склад", -260, -139, 150, () => client.Bank(), betweenLevels);
        Button("Награды", -90, -139, 165, () => client.Bank(true), betweenLevels);
        Button("Ремонт", 90, -139, 150, () => client.Send("repair"), betweenLevels && client.InTrial);
        Button("Выход", 260, -139, 150, () => client.Station("exit"), betweenLevels && client.InTrial);
    }

    /// <summary>
    /// Serves both the shared warehouse and the personal rewards tab. Rows arrive already paged at
    /// eight per page through client.Bank(rewards, page). Page count is (TotalRows + 7) / 8 with a
    /// minimum of 1, so 17 rows make 3 pages and 0 rows make 1.
    /// </summary>
    private void Bank()
    {
        var rewards = client.Tab == "rewards";
        Text(rewards ? "Личные награды" : "Общий склад экспедиции", 0, 163, 22, Pale, 700, 42, TextAnchor.MiddleCenter);
        // The warehouse lock blocks withdrawals only from the shared bank. Rewards ignore it, and
        // deposits stay allowed.
        var blocked = !rewards && client.Run is { WarehouseLocked: true };
        if (!rewards) QuickDepositAction();
        for (var index = 0; index < client.Rows.Count; index++)
        {
            var row = client.Rows[index];
            var y = 85 - index * 29;
            Text($"{Localization.instance.Localize(row.Name)} ×{row.Quantity}", -76, y, 17, Pale, 500, 28, TextAnchor.MiddleLeft);
            // Reserved rows and any busy transfer disable withdrawal, so the same stack cannot be
            // requested twice.
            Button(row.Reserved ? "Перенос…" : "Забрать", 262, y, 140, () => client.Withdraw(row), !row.Reserved && !blocked && !client.TransferBusy, 27);
        }
        if (client.Rows.Count == 0) Text("Здесь пока нет предметов", 0, 20, 18, Pale, 650, 50, TextAnchor.MiddleCenter);
        if (!rewards)
            Text(blocked
                ? $"Выдача закрыта до этапа {client.Run!.LockStage + 1}, уровня {client.Run!.LockLevel}. Складывать добычу можно."
                : "Оружие, еда, ключ и быстрые слоты остаются при вас.", 0, -139, 13, blocked ? Gold : Pale, 710, 22, TextAnchor.MiddleCenter);
        Button("‹", -310, -165, 45, () => client.Bank(rewards, client.Page - 1), client.Page > 0, 32);
        Text($"{client.Page + 1} / {Math.Max(1, (client.TotalRows + 7) / 8)}", -244, -165, 15, Pale, 75, 30, TextAnchor.MiddleCenter);
        Button("›", -175, -165, 45, () => client.Bank(rewards, client.Page + 1), (client.Page + 1) * 8 < client.TotalRows, 32);
        if (!rewards) Button("Положить предметы", 18, -165, 255, () => { client.Tab = "deposit"; client.Page = 0; Refresh(); }, true, 34);
        Button("Экспедиция", 263, -165, 185, () => { client.Tab = "run"; Refresh(); }, true, 34);
    }

    /// <summary>
    /// Lists the local player's items except equipped ones and gate keys, across every inventory
    /// the compatibility layer returns, and pages them locally in eights.
    /// </summary>
    private void Deposit()
    {
        Text("Перенести в общий склад", 0, 163, 22, Pale, 700, 42, TextAnchor.MiddleCenter);
        if (!Player.m_localPlayer) return;
        var entries = InventoryCompatibility.GetInventories(Player.m_localPlayer)
            .SelectMany(inventory => inventory.GetAllItems()
                .Where(item => !item.m_equipped && !RiftAssets.IsGateKey(item))
                .Select(item => new { Inventory = inventory, Item = item })).ToArray();
        // The inventory can shrink after a deposit, so the page is clamped again on every draw.
        // For example, 9 items allow pages 0–1.
        client.Page = Math.Max(0, Math.Min(client.Page, Math.Max(0, (entries.Length - 1) / 8)));
        QuickDepositAction();

        var page = entries.Skip(client.Page * 8).Take(8).ToArray();
        for (var index = 0; index < page.Length; index++)
        {
            var entry = page[index];
            var y = 85 - index * 29;
            Text($"{Localization.instance.Localize(entry.Item.m_shared.m_name)} ×{entry.Item.m_stack}", -75, y, 17, Pale, 490, 29, TextAnchor.MiddleLeft);
            Button("Положить", 265, y, 140, () => client.Deposit(entry.Inventory, entry.Item), !client.TransferBusy, 27);
        }
        if (entries.Length == 0) Text("Нет предметов для переноса", 0, 20, 18, Pale, 650, 50, TextAnchor.MiddleCenter);
        Text("Быстро: ресурсы и трофеи вне быстрых слотов. Вручную: выбранная стопка.", 0, -139, 13, Pale, 710, 22, TextAnchor.MiddleCenter);
        Button("‹", -300, -165, 45, () => { client.Page--; Refresh(); }, client.Page > 0, 34);
        Text($"{client.Page + 1} / {Math.Max(1, (entries.Length + 7) / 8)}", -210, -165, 16, Pale, 90, 30, TextAnchor.MiddleCenter);
        Button("›", -120, -165, 45, () => { client.Page++; Refresh(); }, (client.Page + 1) * 8 < entries.Length, 34);
        Button("Вернуться к складу", 150, -165, 300, () => client.Bank(), true, 34);
    }

    /// <summary>
    /// Candidates are counted only when no quick deposit is running. During one the count is 0, so
    /// the start button is disabled and a stop button appears beside it.
    /// </summary>
    private void QuickDepositAction()
    {
        var candidates = client.QuickDepositActive ? 0 : QuickLoot.Candidates(Player.m_localPlayer).Length;
        Button(client.QuickDepositActive ? client.QuickDepositProgress : $"Сложить добычу ({candidates})",
            -151, 123, 380, client.DepositLoot, !client.TransferBusy && client.BetweenLevels
            && client.Own is { Dead: false } && candidates > 0, 32);
        if (client.QuickDepositActive)
            Button("Остановить", 225, 123, 225, client.StopQuickDeposit, true, 32);
        else
            Text("Ресурсы и трофеи", 218, 123, 15, Violet, 255, 32, TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// Only the leave button lacks an explicit enabled flag. Both buttons use the default, which is
    /// enabled.
    /// </summary>
    private void Exit()
    {
        Text("Вернуться к вратам?", 0, 135, 24, Pale, 650, 50, TextAnchor.MiddleCenter);
        Text("Снаряжение и добыча в инвентаре останутся с вами. Прогресс группы сохранится: можно вернуться на тот же уровень. Предметы на складе доступны через врата.",
            0, 45, 19, Pale, 620, 125, TextAnchor.MiddleCenter);
        Button("Забрать добычу", -190, -90, 280, () => client.Bank(), true);
        Button("Вернуться домой", 190, -90, 280, () => client.Send("leave"));
    }

    /// <summary>
    /// Labels are parented to the current panel, so the helper is valid only during Draw. Raycasts
    /// are off so text never swallows clicks meant for buttons underneath.
    /// </summary>
    private void Text(string value, float x, float y, int size, Color color, float width, float height, TextAnchor align = TextAnchor.MiddleLeft)
    {
        var result = GUIManager.Instance.CreateText(value, panel!.transform, Center, Center, new(x, y), GUIManager.Instance.AveriaSerifBold, size, color, false, Color.black, width, height, false).GetComponent<Text>();
        result.alignment = align;
        result.raycastTarget = false;
    }
    /// <summary>
    /// An exception from a button action is caught. Its message becomes the client notice, the
    /// panel is scheduled to redraw, and the exception is passed to Plugin.Fail, so a failed action
    /// never escapes the click handler.
    /// </summary>
    private void Button(string value, float x, float y, float width, Action action, bool enabled = true, float height = 40)
    {
        var button = GUIManager.Instance.CreateButton(value, panel!.transform, Center, Center, new(x, y), width, height).GetComponent<Button>();
        button.interactable = enabled;
        button.onClick.AddListener(() =>
        {
            try { action(); }
            catch (Exception exception) { client.Notice = exception.Message; Refresh(); Plugin.Instance.Fail(exception); }
        });
    }

    /// <summary>
    /// Unity defers Destroy to the end of the frame, so the panel is deactivated first to hide it
    /// immediately.
    /// </summary>
    private void RemovePanel()
    {
        if (panel)
        {
            panel.SetActive(false);
            UnityEngine.Object.Destroy(panel);
        }
        panel = null;
    }

    /// <summary>
    /// Clearing dirty cancels any redraw already requested, so a closed menu is not rebuilt on the
    /// next Tick.
    /// </summary>
    public void Close()
    {
        RemovePanel();
        if (inputBlocked)
        {
            GUIManager.BlockInput(false);
            inputBlocked = false;
        }

        dirty = false;
    }

    /// <summary>
    /// Besides closing the menu, drops the HUD, which Close leaves in place.
    /// </summary>
    public void Destroy()
    {
        Close();
        if (hud) UnityEngine.Object.Destroy(hud);
        hud = null;
        hudText = null;
    }
    private static string Safe(string value) => value.Replace("<", "").Replace(">", "");
    /// <summary>
    /// Any difficulty other than Easy or Infernal is labelled as the middle level.
    /// </summary>
    private static string DifficultyName(Difficulty difficulty) => difficulty switch { Difficulty.Easy => "Лёгкий", Difficulty.Infernal => "Дьявольский", _ => "Для викингов" };
}
