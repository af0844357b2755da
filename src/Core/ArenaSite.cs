/*
 * Tracks one arena reservation per stage on the run: Reserve adds a site with a finite origin,
 * SetReady checks the full layout and marks it ready, and ApplyPreparedCheckpoint then uses the
 * ready site's checkpoint for admission.
 */
using System;
using System.Linq;

namespace DreadRifts.Core {
  [Serializable]
  public sealed class ArenaSite {
    public string Id="";
    public int Stage,Biome,LayoutVersion=1;
    public bool Ready;
    public Position Origin=new Position();
    public Position Checkpoint=new Position();
    public Position Altar=new Position();
    public System.Collections.Generic.List<Position> Floors=new System.Collections.Generic.List<Position>();
    public System.Collections.Generic.List<Position> Services=new System.Collections.Generic.List<Position>();
    public Position ReadyCircle;
  }

  public static class ArenaSites {
    public static ArenaSite Current(RunState run)=>run.ArenaSites.FirstOrDefault(x=>x.Stage==run.Stage);

    public static void Reserve(RunState run,ArenaSite site){
      Expedition.Require(site!=null&&site.Stage==run.Stage&&site.LayoutVersion==1&&site.Id.Length>0,
          "Invalid arena reservation.");
      Expedition.Require(site.Origin!=null&&Valid(site.Origin.X)&&Valid(site.Origin.Y)&&Valid(site.Origin.Z),
          "Invalid arena coordinates.");
      // Current finds the first site for the stage, so this keeps at most one reserved site per
      // stage.
      Expedition.Require(Current(run)==null,"This stage already has an arena.");
      run.ArenaSites.Add(site);
    }

    public static void SetReady(RunState run,ArenaSite site){
      Expedition.Require(site!=null&&Current(run)==site,"The arena is not reserved for this stage.");
      Expedition.Require(site.Floors.Count>=20&&site.Services.Count==4,"The arena layout is incomplete.");
      // Every floor, service, checkpoint and altar position must be finite, within 30 units of the
      // origin horizontally (900 is 30 squared) and less than 15 units above or below it; a point
      // 18 and 24 units off on X and Z gives exactly 900 and passes.
      Expedition.Require(site.Floors.Concat(site.Services).Concat(new[]{site.Checkpoint,site.Altar}).All(p=>
          p!=null&&Valid(p.X)&&Valid(p.Y)&&Valid(p.Z)&&
          (p.X-site.Origin.X)*(p.X-site.Origin.X)+(p.Z-site.Origin.Z)*(p.Z-site.Origin.Z)<=900f&&
          Math.Abs(p.Y-site.Origin.Y)<15f),"The arena layout contains an unsafe position.");
      site.Ready=true; run.ArenaStatus="";
    }

    public static void ApplyPreparedCheckpoint(RunState run){
      ArenaSite site=Current(run);
      Expedition.Require(site!=null&&site.Ready,"The arena is not ready for admission.");
      if(!Expedition.IsCombat(run))Expedition.SetCheckpoint(run,site.Id,site.Checkpoint);
      else {
        // During combat an existing checkpoint is kept; the first one is written directly as a
        // copy, so it does not share the site's Position object.
        Expedition.Require(!run.HasCheckpoint,"An active combat checkpoint cannot be replaced.");
        run.ArenaId=site.Id; run.Checkpoint=site.Checkpoint.Copy(); run.HasCheckpoint=true;
      }
    }

    private static bool Valid(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
  }
}
