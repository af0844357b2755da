/*
 * Builds the enemy spawn plan for one wave of a stage level from run state alone, so the same run,
 * stage, level, attempt and wave always give the same plans. It also derives altar health from
 * party size and reward counts from difficulty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DreadRifts.Core {
  [Serializable]
  public sealed class SpawnPlan {public string Id="";public string Prefab="";public bool Boss,Elite;public int Level=1;}

  public static class Encounters {
    /// <summary>
    /// Growing rounds apply only on stages 0 and 1 when CombatRules is 2 or more; otherwise the
    /// legacy budget below is used.
    /// </summary>
    public static bool UsesGrowingRounds(RunState run)=>
        run.CombatRules>=2&&(run.Stage==0||run.Stage==1);
    private static uint Next(ref uint state){state^=state<<13;state^=state>>17;state^=state<<5;return state;}

    /// <summary>Deterministic because every replicated authority and retry derives plans from the same inputs.</summary>
    public static SpawnPlan[] Wave(RunState run,int wave){
      Expedition.Require(run.Stage>=0&&run.Stage<StageCatalog.Stages.Length,"Unknown stage.");
      Expedition.Require(wave>=1&&wave<=StageCatalog.Waves(run.Level),"Unknown wave.");
      Expedition.Require(run.BattleRoster.Count>0,"The encounter has no frozen party roster.");
      StageDefinition stage=StageCatalog.Stages[run.Stage];
      bool growing=UsesGrowingRounds(run);
      int total=StageCatalog.EnemyBudget(run.Level,run.BattleRoster.Count,run.Difficulty);
      // Legacy budget: level 3 gives base 7. Easy scales by 0.8, Infernal by 6 and Veteran by
      // 3, and a roster of 2 by 1.6, so 33.6 rounds up to 34.
      if(!growing)total=Math.Max(1,(int)Math.Ceiling((run.Level==Expedition.LevelsPerStage?8:4+run.Level)*
          (run.Difficulty==Difficulty.Easy?0.8:run.Difficulty==Difficulty.Infernal?6:3)*
          (1+0.6*(run.BattleRoster.Count-1))));
      int waves=StageCatalog.Waves(run.Level), minimum=total/waves, remainder=total%waves;
      // Extra enemies go to the first waves: 10 over 3 waves gives counts 4, 3, 3 and starting
      // offsets 0, 4, 7 into the shared levels array.
      int count=minimum+(wave<=remainder?1:0),before=minimum*(wave-1)+Math.Min(wave-1,remainder);
      int[] levels=StageCatalog.EnemyLevels(run.Level,total,run.Seed^run.Stage*73856093^run.Level*19349663^run.Attempt*83492791);
      uint state=(uint)(run.Seed^run.Stage*73856093^run.Level*19349663^run.Attempt*83492791)^
          (uint)(wave*2654435761L);
      // Xorshift never leaves zero, so a zero seed is replaced with a fixed nonzero one.
      if(state==0)state=0x6D2B79F5;
      List<SpawnPlan> plans=new List<SpawnPlan>();
      string prefix=run.Id+":"+run.Stage+":"+run.Level+":"+run.Attempt+":"+wave+":";
      // The boss is added on top of the wave's count, and only on wave 1 of a stage's final level.
      if(run.Level==Expedition.LevelsPerStage&&wave==1)plans.Add(new SpawnPlan{Id=prefix+"boss",Prefab=stage.BossPrefab,Boss=true});
      for(int index=0;index<count;index++){
        int eliteChance=run.Level==Expedition.LevelsPerStage?35:Math.Max(0,(run.Level-2)*6);
        // Draws happen in a fixed order, elite before prefab, and short-circuits skip some draws,
        // so reordering them changes every later plan for a seed. In growing mode the chance is 35
        // percent on the final level, otherwise (level-2)*6, such as 18 percent at level 5.
        bool elite=growing?Next(ref state)%100<eliteChance||(run.Level>=7&&
            run.Level<=9&&index==0):
            (run.Level>=7&&run.Level<=9)?index==0||Next(ref state)%3==0:
            run.Level<=3?wave==waves&&index==0:Next(ref state)%5==0;
        string[] pool=elite?stage.Elites:stage.Enemies;
        plans.Add(new SpawnPlan{Id=prefix+index,Prefab=pool[Next(ref state)%pool.Length],Elite=elite,
              Level=growing?levels[before+index]:elite?(run.Level>=7&&
              run.Difficulty==Difficulty.Infernal?3:2):1});
      }
      return plans.ToArray();
    }

    public static float AltarHealth(RunState run)=>(900f+run.Stage*500f)*
        (1f+0.5f*(run.BattleRoster.Count-1));
    public static float AltarHealthForParty(RunState run)=>(900f+run.Stage*500f)*
        (1f+0.5f*(run.Members.FindAll(x=>x.Present&&x.Connected).Count-1));
    public static int MaterialRewardCount(RunState run,int materialIndex){
      Expedition.Require(materialIndex>=0&&materialIndex<StageCatalog.Stages[run.Stage].Materials.Length,
          "Unknown reward material.");
      return Math.Max(1,(int)Math.Round((materialIndex==2?3:6)*StageCatalog.RewardFactor(run.Difficulty)));
    }
  }
}
