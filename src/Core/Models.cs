/*
 * Holds the serializable state shared by the rules and the store: a world with gates and runs, and
 * each run's members, enemy records, arena sites and reward lists. Each type keeps public fields
 * and a public parameterless constructor, as XmlSerializer needs.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DreadRifts.Core {
  [Serializable]
  public sealed class Position {
    public float X,Y,Z;
    /// <summary>
    /// The parameterless constructor is kept for XmlSerializer, which cannot use the three-argument
    /// one.
    /// </summary>
    public Position(){}
    public Position(float x,float y,float z){X=x;Y=y;Z=z;}
    public Position Copy()=>new Position(X,Y,Z);
  }

  [Serializable]
  public sealed class Member {
    public long PlayerId;public string Name="";public bool Connected,Present,Dead,Ready;
    public long RespawnAtMs;
    public Position ReturnPosition=new Position();
    public List<string> RewardClaims=new List<string>();
  }

  [Serializable]
  public sealed class EnemyRecord {
    public string Id="";public string Prefab="";public bool Dead,Boss;
    /// <summary>
    /// Empty means no actor is bound; Bind sets it and a boss phase change clears it.
    /// </summary>
    public string NetworkId="";
    public bool AwaitingNextPhase;
    public int Wave,PhaseIndex,PortalSlot;
    public long PortalOpensAtMs;
    public int PortalGapMs;
    /// <summary>
    /// -1 means no portal; Bind sets PortalReleased only for records with an index of 0 or more.
    /// </summary>
    public int PortalIndex=-1;
    public bool PortalReleased;
    public Position PhasePosition;
  }

  public enum ActorDeathResult { Ignored, AwaitingNextPhase, Defeated }

  [Serializable]
  public sealed class RunState {
    public string Id="", GateId="", ArenaId="";
    /// <summary>
    /// CombatRules 1 selects the legacy enemy budget; Seed, Stage, Level and Attempt all feed wave
    /// generation.
    /// </summary>
    public int Seed, Stage, ArenaSlot, Level=1, Attempt=1, HighestCompletedStage=-1, CombatRules=1;
    public Difficulty Difficulty;
    public RunPhase Phase,PhaseBeforePause;
    public bool HasCheckpoint,WarehouseLocked;
    public int LockStage,LockLevel,CurrentWave,TotalWaves;
    public float AltarHealth,AltarMaxHealth;
    public long StartedAtMs,NextWaveAtMs,PortalClockMs,PortalClockAtMs;
    public int NextPortal;
    public Position Checkpoint=new Position();
    public string ArenaStatus="";
    /// <summary>
    /// Reserve allows at most one site per stage.
    /// </summary>
    public List<ArenaSite> ArenaSites=new List<ArenaSite>();
    /// <summary>
    /// Player ids frozen for the encounter; the wave budget and AltarHealth use its count, and Wave
    /// refuses to run while it is empty.
    /// </summary>
    public List<long> BattleRoster=new List<long>();
    public List<Member> Members=new List<Member>();
    public List<EnemyRecord> Enemies=new List<EnemyRecord>();
    public List<BankEntry> Warehouse=new List<BankEntry>();
    public List<PersonalReward> Rewards=new List<PersonalReward>();
    public List<Transfer> Transfers=new List<Transfer>();
    public List<ArenaLootEntry> ArenaLoot=new List<ArenaLootEntry>();
    public List<string> ClearedLootRounds=new List<string>();
    public List<string> LootSources=new List<string>();
    public bool LootSettled=true;
    public string CircleMessage="";
    public List<Position> LootOrigins=new List<Position>();
    public long LootCollectAfterMs,LootCollectedAtMs;
    public long CircleEndsAtMs;
    public int LootCollectedUnits;
  }

  [Serializable]
  public sealed class GateState {
    public string Id="", GuardianNetworkId="", RunId="";
    public bool Unlocked,GuardianAlive;
    public int GuardianGeneration;
    public long RecallAvailableAtMs, GuardianSpawnAtMs;
    public Position Position=new Position();
    public List<string> IssuedGuardianDeaths=new List<string>();
    public List<KeyGrant> KeyGrants=new List<KeyGrant>();
  }

  [Serializable]
  public sealed class WorldState {
    public int SchemaVersion=1;
    public string WorldId="";
    public long Revision;
    public int NextArenaSlot;
    public List<GateState> Gates=new List<GateState>();
    public List<RunState> Runs=new List<RunState>();
  }
}
