/*
 * Animates battle actions as coroutines on the director. Strike plays one attacker-on-target
 * exchange in three eased phases: wind-up, travel and recovery, with impact effects fired between
 * travel and recovery. TitanRocket flies one rocket of a barrage along a cubic Bézier curve. On
 * landing it either paints a tile capture or calls a landing callback supplied by the caller. Both
 * are iterators, so they only run when started with StartCoroutine or yielded from another
 * coroutine. Strike writes lastVictim and casting, which later strikes read. TitanRocket reuses
 * one flare per index from forgeVolley, so rockets that fly at the same time need distinct
 * indices.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class BattleDirector : MonoBehaviour
    {
        IEnumerator Strike(BattleAction e, Vector3 start, Vector3 end, bool feedback, bool ramVolley, bool rangedVolley)
        {
            // Both pieces are read with the indexer, so both ids must be present. TitanRocket uses
            // TryGetValue instead and tolerates a missing actor.
            Miniature actor=Pieces[e.Actor.Id],target=Pieces[e.Target.Id];
            Vector3 delta=(end-start).normalized;
            lastVictim[e.Actor.Id]=e.To;
            bool apprentice=e.Actor.HasTrait("Mage");
            // The actor is added to casting only after this test. So without the Echo trait, a
            // Mage's first strike never echoes here; a later ranked strike does, if its side has
            // at least three Mages.
            bool crossArts=e.Trait=="Echo"||(Ranked&&apprentice&&Match.TraitCount(e.Actor.Side,"Mage")>=3&&casting.Contains(e.Actor.Id));
            if(apprentice) casting.Add(e.Actor.Id);
            if(crossArts)
            {
                Stage.Echo(actor,"Mage",-delta*0.18f,0.53f);
                Stage.CueAt("Mage",start+0.55f*Vector3.up,end+0.38f*Vector3.up,Match.TraitCount(e.Actor.Side,"Mage")>=7,false,0.74f,true);
                AbilityText(e.Actor,start,"Echo","C8A6FF");
            }
            // before is kept so that recovery can slerp the actor back to its original facing.
            Quaternion before=actor.transform.rotation,face=Quaternion.LookRotation(delta);
            bool timberTip=actor.UsesTimber,reach=e.Actor.Range>1;
            CompanyMotion performer=actor.Performer;
            bool featured=performer&&performer.Enhanced;
            if(featured) performer.PlanHeading(before,face);
            bool royalCharge=featured&&!reach&&(e.Actor.Card.ability=="BrawlerConquest"||e.Actor.Card.ability=="Charge");
            // Ranged actors stay put. Melee actors step toward the target by a measured contact
            // distance, 0.44 or 0.31. Example: start (0,0,0) and end (0,0,2) give delta (0,0,1),
            // so a plain melee spacedStart is (0,0,0.31).
            Vector3 spacedStart=reach?start:start+delta*(royalCharge?performer.MeasureContact(Vector3.Distance(start,end),target):actor.UsesStormhorn?0.44f:0.31f);
            if(timberTip)
            {
                // The actor is posed fully swung, just long enough to sample where the ram tip
                // lands. spacedStart is then shifted so that the tip plus 0.31 along delta ends
                // 0.12 short of end.
                actor.transform.rotation=face; actor.Swing=1; actor.RamReady=1; actor.SampleTimber(); spacedStart+=end-delta*0.12f-(actor.RamTip+delta*0.31f);
                // The pose is restored straight after sampling, and the height is kept at the
                // start height so the shift never lifts or sinks the piece.
                spacedStart.y=start.y; actor.transform.rotation=before; actor.Swing=0; actor.RamReady=0;
            }
            // back is the wind-up pull-back point; ranged actors have none.
            Vector3 back=reach?start:start-delta*(timberTip?0.065f:0.095f);
            if(e.Actor.Card.ability=="Deadeye"||e.Actor.Card.ability=="FarShot")
            {
                effects.Foley("BrassClack",0.19f);
                lightEffects.Sightline(start+0.73f*Vector3.up,end+target.LabelHeight*0.55f*Vector3.up,e.Actor.Card.ability=="Deadeye",Battle.Distance(e.From,e.To));
            }
            if(actor.Character?.Mobile??false)
                actor.Character.Begin("Strike",0);
            string school=e.Actor.Card.ability;bool spellOne=school=="Spark"||school=="Burn"||school=="Freeze"||school=="StormFork"||school=="Astral"||school=="RuneHeal"||school=="Guardian"||school=="Mastermind";
            // Aim height is clamped. A LabelHeight of 2 gives 1.1, which is clamped to 0.65.
            Vector3 destination=end+Vector3.up*Mathf.Clamp(target.LabelHeight*0.55f,0.23f,0.65f);
            // Spells aim slightly in front of the target. A LabelHeight of 1 gives 0.18, which
            // lies inside [0.1, 0.23].
            if(spellOne) destination-=delta*Mathf.Clamp(target.LabelHeight*0.18f,0.1f,0.23f);
            bool celestial=reach&&e.Actor.Card.setName=="Cosmic Convergence";
            // Spells leave the caster's hand, or a point 0.6 of its height above the figure;
            // elemental breath leaves the rig's source, or the figure's bolt origin.
            Vector3 CastPoint()=>actor.CastOrigin(actor.transform.position+Vector3.up*(0.6f*actor.LabelHeight));
            Vector3 MouthPoint()=>actor.Character?.Source??actor.BoltOrigin;
            // Picks a school name from the card trait, falling back to "Transfer".
            string portal=e.Actor.Card.trait=="Quantum"?"Mastermind":e.Actor.Card.trait=="Celestial"?"Guardian":e.Actor.Card.trait=="Astral"?"Astral":e.Actor.Card.trait=="Hive Mind"?"Earth":"Transfer";
            bool portrait=featured&&CourtSettings.LeafRate>=0.48f;
            if(featured) effects.Performance(school,"Gather",performer.FocusPoint);
            // magic is a spell school cast from CastPoint, or the portal school for ranged cards
            // of that set, or otherwise null. Every later magic call is null-conditional.
            var magic=spellOne?Magic.Begin(school,CastPoint(),destination,null,portrait?e.Actor.Card.name:null):celestial?
                Magic.Begin(portal,actor.Character?.Source??actor.BoltOrigin,destination,actor.Character?.Tint ?? "85CEFF",e.Actor.Card.name):null;
            bool royalMelee=!reach&&(e.Actor.Card.trait=="Earth"||e.Actor.Card.trait=="Fire"||e.Actor.Card.trait=="Water"||e.Actor.Card.trait=="Electric");
            string elementSchool=e.Actor.Card.trait=="Fire"?"Burn":e.Actor.Card.trait=="Electric"?"StormFork":e.Actor.Card.trait;
            string elementTint=e.Actor.Card.trait=="Fire"?"FF561B":e.Actor.Card.trait=="Electric"?"8BCFFF":e.Actor.Card.trait=="Water"?"36DDD8":"AFBA58";
            // regent exists only for a royal charge with portrait quality. Whether it is null
            // later decides if the plain melee strike and the Brawler effects run.
            var regent=royalCharge&&portrait?Magic.Begin("Royal impact",performer.FocusPoint,end+Vector3.up*(school=="Charge"?0.401f:0.559f)-delta*0.165f,school=="Charge"?"EFB85A":"FC692A",e.Actor.Card.name):null;
            var sweep=royalMelee?Magic.Begin(elementSchool,MouthPoint(),destination-delta*0.13f,elementTint,e.Actor.Card.name):null;
            bool dusk=reach&&e.Actor.Card.name=="Dusk Owl";
            // This replaces any magic chosen above.
            if(dusk) magic=Magic.Begin("Transfer",CastPoint(),destination,"AAB3EE",e.Actor.Card.name);
            // Wind-up eases rotation, bob and the body colour, and moves the piece toward back
            // while lifting it by up to 0.31.
            yield return Ease(BattlePace.Windup(ramVolley,rangedVolley),v=>
            {
                actor.transform.rotation=Quaternion.Slerp(before,face,v);
                actor.Bob=0.36f*v;
                // A new property block is filled each frame and applied to every renderer.
                var body=new MaterialPropertyBlock();
                body.SetColor("_BaseColor",Color.Lerp(actor.BaseColor,actor.body.material.color,v));
                foreach(var part in actor.render) part.SetPropertyBlock(body);
                actor.Position=(spacedStart*(1-v)+back*v)+0.31f*v*Vector3.up;
                if(timberTip) actor.RamReady=v;
                else if(actor.Character==null)
                {
                    // Pieces without a Character move their transform directly, with an extra
                    // 0.075 pull along delta.
                    actor.transform.position=back+0.31f*v*Vector3.up-0.075f*v*delta;
                }
                else actor.Swing=Mathf.Max(actor.Swing,v);
                // A company performer winds its strike pose through the first 0.34 of its phase.
                if(performer)performer.StrikePhase=0.34f*v;
                magic?.Charge(CastPoint(),v);
            });
            // The heading planned before wind-up is cleared once wind-up ends.
            if(featured) performer.ClearHeading();
            if(timberTip||e.Actor.Card.name=="Soldier")
                effects.Foley("AirRush",timberTip?0.39f:0.25f);
            if(actor.Blade) StartCoroutine(effects.BladeSweep(actor.Blade));
            if(e.Actor.Card.name=="Battering Ram") effects.Foley("RopeStrain",0.32f);
            Transform bolt=null;
            var origin=Vector3.zero;
            if(magic!=null)
            {
                actor.PrepareRelease();
                origin=CastPoint();
                if(portrait) magic.Gather(origin,performer.Palm(11),1);else magic.Charge(origin,1);
                if(school=="RuneHeal"||school=="Guardian") effects.Foley(school=="RuneHeal"?"RuneCrack":"SunLance",0.7f);
                else if(spellOne&&school!="Mastermind"&&(!featured||!effects.Performance(school,"Release",origin))) effects.Foley("Mage"+school,0.72f,origin);
                if(dusk) effects.Foley("AirRush",0.35f);
            }
            else if(reach)
            {
                if(actor.UsesHunter) {actor.SampleHunter();effects.Foley("RopeStrain",0.22f);}
                origin=actor.BoltOrigin;
                // Archers are the one Marksman card treated as non-firearm.
                bool firearm=e.Actor.Card.HasTrait("Marksman")&&e.Actor.Card.name!="Archer";
                string tracerTint=e.Actor.Card.ability=="Deadeye"?"F34D40":e.Actor.Card.ability=="FarShot"?"ACC788":"FFC47A";
                if(firearm)
                {
                    effects.Foley(e.Actor.Card.ability=="ArmourPierce"?"MusketReport":"RifleReport",0.76f);
                    // The burst grows with distance. Distance 3 gives 12 particles.
                    effects.Burst(origin,tracerTint,9+Battle.Distance(e.From,e.To),1.4f);
                    StartCoroutine(effects.PowderSmoke(origin,(destination-origin).normalized));
                }
                else effects.LooseBolt(origin);
                // The projectile is built under the director and destroyed at impact.
                bolt=Valrerex.Forge.Node("Crossbow bolt",transform);
                bolt.position=origin;bolt.rotation=Quaternion.LookRotation(destination-origin);
                Valrerex.Forge.Part(bolt,"Shaft",Valrerex.Forge.Block,Vector3.zero,new Vector3(0.023f,0.023f,firearm?0.48f:0.32f),Valrerex.Forge.Metal(firearm?tracerTint:"DBAC66",0.22f,firearm?2:0));
                if(!firearm)Valrerex.Forge.Part(bolt,"Fletching",Valrerex.Forge.Block,Vector3.back*0.14f,new Vector3(0.058f,0.025f,0.076f),Valrerex.Forge.Metal("EADCCA",0.09f,0));
            }
            // The team cue needs at least two Marksmen; at five it is flagged stronger.
            if(reach&&e.Actor.HasTrait("Marksman")&&Match.TraitCount(e.Actor.Side,"Marksman")>=2)
                Stage.CueAt("Marksman",origin,destination,Match.TraitCount(e.Actor.Side,"Marksman")>=5,false,0.24f,false);
            // Travel lunges melee actors from back out to spacedStart while any bolt flies from
            // origin to destination.
            yield return Ease(BattlePace.Travel(ramVolley,rangedVolley),v=>
            {
                if(!reach) actor.Position=Vector3.Lerp(back,spacedStart,v);
                if(bolt) bolt.position=Vector3.Lerp(origin,destination,v);
            });
            if(ConquestCard(e.Actor.Card)) effects.CharacterCue(ConquestModel.Bank(e.Actor.Card),"Impact",end);
            actor.HunterKick=0;
            if(royalCharge&&regent==null) actor.PrepareRelease();
            // Royal charges use the performer's contact point, featured spellcasters use the spell
            // destination, and everything else uses a point 0.4 above end.
            Vector3 contact=royalCharge?performer.MomentOfContact(delta):featured&&magic!=null?destination:end+0.4f*Vector3.up;
            magic?.Land(false);
            regent?.Meet(contact,delta);
            // True only when a featured performer handled the impact itself. It is passed to Hit
            // to tell it so.
            bool portraitLanding=featured&&effects.Performance(school,"Impact",contact);
            if(e.Damage>0) Arena.Echo(end,featured?1:0.51f,featured);
            sweep?.Land(false);
            if(bolt)Destroy(bolt.gameObject);
            // A timber actor resamples its pose so that contact sits at the ram tip.
            if(timberTip)
            {
                actor.SampleTimber();contact=actor.RamTip;
            }
            else if(actor.UsesStormhorn)
            {
                actor.StormContact(contact);
                lightEffects.Strike(e.Actor,start,end);
            }
            else if(!reach&&regent==null)
                lightEffects.Strike(e.Actor,start,end);
            if(actor.Character?.Mobile??false)
            {
                actor.Character.Sample(Time.time);
                actor.Character.Contact();
                string skyBank=CosmicRig.SkyBank(e.Actor.Card.name)??CosmicRig.BroodBank(e.Actor.Card.name)??CosmicRig.RiftBank(e.Actor.Card.name);
                if(skyBank!=null)Stage.SkyContact(skyBank,contact);
                if(CourtSettings.LeafRate>0)effects.Burst(actor.Character.Source,actor.Character.Swimming?"AD86FF":actor.Character.Tint,15,0.85f);
            }
            else effects.Hit(e.Actor.Card,e.Target.Card,end,portraitLanding);
            // Contact effects and the target's answering blow need positive damage; AnswerBlow
            // also needs feedback.
            if(e.Damage>0)
            {
                effects.Contact(e.Target.Card,contact,delta);
                if(feedback) AnswerBlow(target,delta,contact);
            }
            if(e.Actor.Card.name=="Fire Elemental")
            {
                AbilityText(e.Actor,start,"Flame strike","FFA464");
                effects.Burst(contact,"FF6324",21,1.15f);
            }
            else if(e.Actor.Card.ability=="ArmourPierce"||(e.Actor.Card.ability=="Deadeye"&&Battle.Distance(e.From,e.To)>1))
                AbilityText(e.Actor,start,e.Actor.Card.ability=="Deadeye"?"Distance bonus":"Armor piercing","F6C889");
            if(e.Actor.Card.cost==10&&CourtInlay.Showcase(e.Actor.Card))Arena.Controls.DeadeyeImpact();
            if(e.Actor.Card.HasTrait("Marksman"))
            {
                string shot=e.Actor.Card.ability=="Deadeye"?"ED5341":e.Actor.Card.ability=="ArmourPierce"?"E4AA61":"8CCF83";
                // Particle count is 8 plus twice the distance, so distance 2 gives 12.
                effects.Burst(contact,shot,8+Battle.Distance(e.From,e.To)*2,1.25f);
                if(e.Actor.Card.ability=="ArmourPierce"||e.Actor.Card.ability=="Deadeye")StartCoroutine(effects.Ring(end,shot,0.51f));
            }
            if(e.Actor.Card.HasTrait("Brawler")&&regent==null)
            {
                effects.Burst(contact,e.Actor.Card.ability=="KillGrowth"?"FA6632":"D8A17E",10,0.84f);
                StartCoroutine(effects.Ring(end,"C4865A",0.51f));
                StartCoroutine(effects.Debris(end,true));
            }
            if(timberTip||e.Actor.Card.name=="Battering Ram")
            {
                StartCoroutine(effects.Debris(contact,false));
                if(e.Target.Card.name=="Soldier") effects.Burst(contact,"E4BD88",4,0.66f);
            }
            else if(!target.UsesTimber&&!portrait) effects.Burst(contact,"FFD494",16,1.85f);
            // The target is nudged 0.055 along delta. The nudge and Recoil are reset after
            // recovery.
            if(feedback)
            {
                hud.ShowHealthChange(target,e.Value);
                target.Recoil=0.52f;
                if(target.Character==null)target.transform.position=end+delta*0.055f;
                if(target.UsesTimber){target.SampleTimber();effects.Foley("BarkBlock",0.44f);StartCoroutine(effects.Debris(target.LogCenter,false));}
            }
            yield return new WaitForSeconds(BattlePace.Contact);
            LastAction=e.Actor.Card.name+" struck "+e.Target.Card.name+" for "+e.Damage+".";
            // Recovery lasts 0.57 for hunters, 0.36 for timber and 0.348 otherwise. It unwinds
            // rotation, swing, recoil and colour, and recedes each effect.
            yield return Ease(actor.UsesHunter?0.57f:timberTip?0.36f:BattlePace.Recovery,v=>
            {
                actor.Bob=Mathf.Lerp(0.36f,0,v);
                actor.transform.rotation=Quaternion.Slerp(face,before,v);
                if(timberTip)
                {
                    actor.Swing=0;actor.RamReady=1-v;actor.Recoil=Mathf.Lerp(0.32f,0,v);
                }
                else if(actor.Character==null)
                {
                    actor.Position=Vector3.Lerp(actor.transform.position,actor.Position,v);
                }
                else
                {
                    actor.Character.Sample(Time.time);actor.Swing=1-v;actor.Recoil=Mathf.Lerp(0.32f,0,v);
                }
                // and settles from contact, 0.55, to the end of its phase, then leaves the pose.
                if(performer)performer.StrikePhase=v<1?Mathf.Lerp(0.55f,1,v):-1;
                magic?.Recede(v);
                regent?.Recede(v);
                sweep?.Recede(v);
                var restore=new MaterialPropertyBlock();
                restore.SetColor("_BaseColor",Color.Lerp(actor.body.material.color,actor.BaseColor,v));
                foreach(var part in actor.render) part.SetPropertyBlock(restore);
            });
            actor.Reload=0;
            // Feedback moved the target during impact, so only then is it put back on end.
            if(feedback){target.transform.position=end;target.Recoil=0;}
        }

        /// <summary>
        /// index must lie in [0, count) and count must be positive, since count divides. land must
        /// be non-null for spell impacts, because it is invoked unconditionally there.
        /// </summary>
        IEnumerator TitanRocket(BattleAction e,int index,int count,System.Action<BattleAction> land=null)
        {
            bool spell=e.Kind==ActionKind.SpellImpact;
            int side=spell?e.Actor.Side:e.TerritorySide;
            // Spell rockets start off the board at x -7 or 7 by side, spread in z over [-2, 2].
            // Index 0 of 4 gives lane 0.125, so z is -1.5.
            Vector3 start=spell?new Vector3(side==0?-7:7,0.25f,Mathf.Lerp(-2,2,(index+0.5f)/count)):Arena.Point(e.From),end=Arena.Point(e.To);
            // A spell volley staggers its launches by min(0.083, 0.72/count). Twelve rockets give
            // 0.06, so all twelve launch within 0.72 seconds.
            float interval=spell?Mathf.Min(0.083f,0.72f/count):0.061f;
            string tint=spell?"FF7821":Arena.Team(side);
            Pieces.TryGetValue(e.Actor.Id,out var actor);
            // The flare for each index is created on first use and kept for later barrages.
            var flare=forgeVolley[index]??(forgeVolley[index]=new ForgeFlare(transform));
            // Only the first rocket of a territory barrage announces it, so the text and sound
            // play once.
            if(index==0&&!spell)
            {
                actor?.Character?.Begin("Pulse",1.18f);
                AbilityText(e.Actor,start,"Titanforge Barrage","FFCE72");
                effects.Foley("BrassClack",0.56f);
                LastAction="Titanforge Barrage  ·  "+count+(count==1?" tile":" tiles");
            }
            if(index>0) yield return new WaitForSeconds(interval*index);
            // The sideways bulge alternates with index parity and flips with side, so neighbouring
            // rockets arc apart.
            int sign=(index%2==0?-1:1)*(side==0?1:-1);Vector3 across=Vector3.forward*sign;
            Vector3 launch=start+0.89f*Vector3.up+across*0.21f,landing=end+Vector3.up*(spell?0.42f:0.065f);
            float lane=(index+0.5f)/count,span=Vector3.Distance(start,end);
            // Later lanes rise higher and swing wider.
            Vector3 rise=launch+Vector3.up*(1.42f+0.53f*lane)+across*(0.65f+lane);
            // The second control point sits above the 75% point of the chord, higher for longer
            // spans.
            Vector3 fall=Vector3.Lerp(launch,landing,0.75f)+Vector3.up*(1.26f+0.09f*span)+0.38f*across;
            // Cubic Bézier: At(0) is launch and At(1) is landing.
            Vector3 At(float t){float u=1-t;return u*u*u*launch+3*u*u*t*rise+3*u*t*t*fall+t*t*t*landing;}
            // A span of 10 gives a travel time of 0.82 seconds.
            float travel=0.59f+0.023f*span;
            // Everything is hidden except the halo at the launch point, ready for the charge-up.
            flare.body.gameObject.SetActive(false);flare.mark.gameObject.SetActive(false);flare.flame.enabled=flare.core.enabled=false;
            flare.glow.enabled=false;flare.flash.localScale=Vector3.zero;flare.halo.position=At(0);flare.root.gameObject.SetActive(true);
            // The halo grows quadratically to 0.55 over about 0.24 seconds.
            for(float ready=0;ready<1;ready+=Time.deltaTime/0.24f)
            {
                flare.halo.rotation=Arena.View.transform.rotation;
                flare.halo.localScale=Vector3.one*(0.55f*ready*ready);
                yield return null;
            }
            flare.flame.enabled=flare.core.enabled=true;flare.body.gameObject.SetActive(true);
            flare.sparks.Clear();flare.sparks.transform.position=At(1);flare.sparks.transform.rotation=Quaternion.Euler(-90,0,0);
            // Only every third rocket gets a light, and only when accents are enabled.
            flare.mark.position=At(1);flare.mark.gameObject.SetActive(false);flare.glow.enabled=index%3==0&&CourtSettings.KeepAccents>0;
            effects.Burst(At(0),"FFBE50",11,0.94f);if(index%3==0)effects.Foley("AirRush",0.26f);
            bool impacted=false;
            for(float elapsed=0;;elapsed+=Time.deltaTime)
            {
                // s equals r times (0.91 + 0.09r), a mild acceleration: r 0.5 gives 0.4775 and r 1
                // gives 1.
                float rawTravel=Mathf.Clamp01(elapsed/travel),s=rawTravel*(0.91f+0.09f*rawTravel);
                // The heading is a central difference, clamped to the curve's ends.
                Vector3 at=At(s),ahead=(At(Mathf.Min(1,s+0.004f))-At(Mathf.Max(0,s-0.004f))).normalized;
                flare.body.position=at;flare.body.up=ahead;
                flare.jet.localScale=new Vector3(0.12f,0.31f+0.07f*Mathf.Sin(74*elapsed+index),0.12f);
                // For the first 0.24 seconds burnBehind is 0, so the trail reaches back to launch.
                // After that its tail chases the head.
                float burnBehind=Mathf.Max(0,(elapsed-0.24f)/travel);
                // The 24 trail points run from the head back to the tail, offset behind the head
                // by an amount that shrinks to zero at landing.
                for(int j=0;j<24;j++)flare.path[j]=At(Mathf.Lerp(s,Mathf.Min(s,burnBehind),j/23f))-ahead*(0.16f*(1-rawTravel));
                flare.flame.SetPositions(flare.path);flare.core.SetPositions(flare.path);
                // burst ramps from 0 to 1 over the 0.24 seconds after landing.
                float pulse=1+0.11f*Mathf.Sin(81*elapsed+index),burst=Mathf.Clamp01((elapsed-travel)/0.24f);
                flare.halo.rotation=flare.flash.rotation=Arena.View.transform.rotation;
                flare.halo.position=rawTravel>=1?landing:at-ahead*0.19f;
                flare.halo.localScale=Vector3.one*(rawTravel>=1?1.58f*(1-burst):0.64f*pulse);
                flare.flash.position=rawTravel>=1?landing:At(0);
                // Before landing, the launch flash fades over 0.13 seconds. After landing, the
                // impact flash fades over about 0.42 seconds.
                float flashAge=rawTravel>=1?Mathf.Max(0,1-2.4f*burst):Mathf.Max(0,1-elapsed/0.13f);
                flare.flash.localScale=new Vector3(1.75f,0.46f,1)*flashAge;
                flare.glow.transform.position=at+0.23f*Vector3.up;
                // The light jumps to 3.2 at impact and fades out over 0.18 seconds.
                flare.glow.intensity=impacted?3.2f*Mathf.Clamp01(1-(elapsed-travel)/0.18f):1.45f;
                // Past 56% of travel the target mark shrinks from 1.35 to 0.48 and untwists to
                // zero yaw.
                if(rawTravel>0.56f&&!impacted)
                {
                    flare.mark.gameObject.SetActive(true);
                    flare.mark.localScale=Vector3.one*Mathf.Lerp(1.35f,0.48f,Mathf.InverseLerp(0.56f,1,rawTravel));
                    flare.mark.rotation=Quaternion.Euler(0,65*(1-rawTravel),0);
                }
                // impacted makes the landing run exactly once, even though the loop keeps going
                // afterwards.
                if(rawTravel>=1&&!impacted)
                {
                    impacted=true;flare.body.gameObject.SetActive(false);flare.mark.gameObject.SetActive(false);
                    if(spell)land.Invoke(e);else Arena.PaintCapture(e.To,e.TerritorySide,start,null);
                    // Sparks scale with LeafRate. A rate of 0.5 gives 18.
                    if(CourtSettings.LeafRate>0){flare.sparks.Play();flare.sparks.Emit(Mathf.CeilToInt(36*CourtSettings.LeafRate));}
                    // The impact sound plays only on every third rocket and on the last one.
                    effects.Burst(At(1),"FFAC35",12,1.38f);effects.Burst(At(1),tint,10,0.72f);if(index%3==0||index==count-1)effects.Foley("SteelImpact",0.26f);
                    StartCoroutine(effects.Ring(end,tint,0.46f));
                }
                // The loop runs 0.34 seconds past landing so that the flash and halo can fade. The
                // root is then hidden, freeing the flare for reuse.
                if(elapsed>=travel+0.34f) break;
                yield return null;
            }
            flare.root.gameObject.SetActive(false);
        }
    }
}
