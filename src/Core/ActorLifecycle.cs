/*
 * Validates and applies the server's view of encounter actors: Bind attaches a network identity to
 * a live enemy record for its current phase, and Died accepts a death report only from that bound
 * identity. A boss death before its last phase advances PhaseIndex and clears the identity, so the
 * next phase needs a fresh Bind before another death counts.
 */
using System.Linq;

namespace DreadRifts.Core {
  /// <summary>Pure authority rules for server-observed encounter actors.</summary>
  public static class ActorLifecycle {
    public static string ExpectedPrefab(RunState run,EnemyRecord actor){
      // Bosses take the prefab for their current phase from the stage's BossPhases; other actors
      // keep their stored prefab.
      return actor.Boss?StageCatalog.Stages[run.Stage].BossPhases[actor.PhaseIndex]:actor.Prefab;
    }

    /// <summary>Return true only when a fresh actor generation is authorised for this ticket.</summary>
    public static bool Bind(RunState run,string actorId,int phaseIndex,string prefab,string networkId){
      Expedition.Require(Expedition.IsCombat(run),"This encounter is not active.");
      EnemyRecord enemy=run.Enemies.FirstOrDefault(x=>x.Id==actorId);
      Expedition.Require(enemy!=null&&!enemy.Dead,"Unknown live encounter actor.");
      Expedition.Require(enemy.PhaseIndex==phaseIndex&&ExpectedPrefab(run,enemy)==prefab,
          "Incorrect encounter actor phase.");
      Expedition.Require(!string.IsNullOrWhiteSpace(networkId),"Missing actor network identity.");
      // A repeat Bind with the same identity returns false and changes nothing; a different
      // identity throws.
      if(enemy.NetworkId.Length!=0){
        Expedition.Require(enemy.NetworkId==networkId,"Another actor already owns this spawn ticket.");
        return false;
      }
      enemy.NetworkId=networkId;
      if(enemy.PortalIndex>=0)enemy.PortalReleased=true;
      enemy.AwaitingNextPhase=false;
      return true;
    }

    /// <summary>Report a death only once for the currently owned actor generation.</summary>
    public static ActorDeathResult Died(RunState run,string actorId,int phaseIndex,string networkId){
      if(!Expedition.IsCombat(run))return ActorDeathResult.Ignored;
      EnemyRecord enemy=run.Enemies.FirstOrDefault(x=>x.Id==actorId);
      if(enemy==null||enemy.Dead||enemy.AwaitingNextPhase||enemy.PhaseIndex!=phaseIndex
          ||enemy.NetworkId.Length==0||enemy.NetworkId!=networkId)return ActorDeathResult.Ignored;
      // With three boss phases, a death at phase 1 moves to phase 2 since 2<3; a death at phase 2
      // fails 3<3 and is recorded as a real defeat.
      if(enemy.Boss&&phaseIndex+1<StageCatalog.Stages[run.Stage].BossPhases.Length){
        enemy.PhaseIndex++; enemy.AwaitingNextPhase=true; enemy.NetworkId="";
        return ActorDeathResult.AwaitingNextPhase;
      }
      return Expedition.RecordEnemyDeath(run,enemy.Id)?ActorDeathResult.Defeated:ActorDeathResult.Ignored;
    }
  }
}
