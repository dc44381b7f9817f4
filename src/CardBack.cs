/*
 * Catalogs the card-back designs, which ones unlock at a commander level, and which two are
 * offered in the store. It draws the chosen back either through IMGUI or as a texture for a mesh.
 * Resolve picks the back id for a deck. TextureForMesh and Draw both let season art take over
 * first. Otherwise they load the design's texture once from Resources and cache it on the shared
 * CardBack entry. Animated backs are one 8×8 sheet of 64 frames, played at 16 frames per second.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    [Serializable]
    internal sealed class DeckBack{public string deckId,back;}

    internal sealed class CardBack
    {
        internal readonly string id,name;internal readonly int level;
        readonly bool animated;Texture image;
        CardBack(string id,string name,int level=0,bool animated=false){this.id=id;this.name=name;this.level=level;this.animated=animated;}
        /// <summary>
        /// Level 0 marks backs that are not tied to a level, so At never returns them. The first
        /// entry is the fallback for unknown ids in TextureForMesh.
        /// </summary>
        internal static readonly CardBack[] All={new("classic","Forty Sigils Classic"),new("classic-sapphire","Forty Sigils Sapphire",3),new("classic-crimson","Forty Sigils Crimson",6),
            new("classic-emerald","Forty Sigils Emerald",8),new("classic-amethyst","Forty Sigils Amethyst",11),new("classic-frost","Forty Sigils Frost",14),
            new("classic-ember","Forty Sigils Ember",17),new("classic-rose","Forty Sigils Rose",24),new("classic-obsidian","Forty Sigils Obsidian",32),
            new("royal-standard","Royal Standard",40),new("twin-citadels","Twin Citadels",80),new("eternal-convergence","Eternal Convergence",100,true),
            new("s1-first","First Standard"),new("s1-elements","Elemental Confluence"),new("s1-stars","Celestial Orbit"),new("s1-realms","Three Realms"),
            new("muddles-hoard","Muddle's Hoard"),new("malachars-grimoire","Malachar's Grimoire",0,true)};
        internal static CardBack At(int n)=>Array.Find(All,b=>b.level==n&&n>0);
        /// <summary>
        /// This relies on All being initialized first, which its earlier declaration guarantees.
        /// First throws if an id is missing from All.
        /// </summary>
        internal static readonly ShopOffer[] Store={new(){id="muddles-hoard",name=All.First(b=>b.id=="muddles-hoard").name,group=5,gold=750,gems=75,quote="750-75"},
            new(){id="malachars-grimoire",name=All.First(b=>b.id=="malachars-grimoire").name,group=5,gems=125,quote="0-125"}};
        /// <summary>
        /// A per-deck override wins, then the commander's own cardBack, then classic. A null state
        /// also yields classic.
        /// </summary>
        internal static string Resolve(CommanderState s,string deck=null)=>s?.backOverrides?.FirstOrDefault(x=>x.deckId==deck)?.back??s?.cardBack??"classic";

        internal static Texture TextureForMesh(string id,out Rect region)
        {
            Texture seasonFace=SeasonArt.CardSurface(id,out region);
            if(seasonFace)return seasonFace;
            CardBack b=Array.Find(All,x=>x.id==id)??All[0];
            if(!b.image)b.image=Resources.Load<Texture2D>(b.id=="classic"?"CardBack":"Backs/"+b.id+(b.animated?"-motion":""));
            region=new(0,0,1,1);
            if(!b.image)return Resources.Load<Texture2D>("CardBack");
            if(b.animated)
            {
                int frame=Mathf.FloorToInt(Time.unscaledTime*16f)%64;
                // Example: frame 10 lands in column 2, row 7-1=6, so x=2.004/8≈.2505. Each .124
                // sample starts .0005 inside its .125-wide cell and ends inside it.
                region=new((frame%8+.004f)/8f,(7-frame/8+.004f)/8f,.124f,.124f);
            }
            return b.image;
        }

        internal static void Draw(Rect r,string id,bool stretch=false)
        {
            if(SeasonArt.Draw(r,id))return;
            CardBack b=Array.Find(All,x=>x.id==id)??Array.Find(All,x=>x.id=="classic");
            if(!b.image)b.image=Resources.Load<Texture2D>(b.id=="classic"?"CardBack":"Backs/"+b.id+(b.animated?"-motion":""));
            // A missing non-classic texture is redrawn as classic. A missing classic draws
            // nothing, which ends the recursion.
            if(!b.image){if(b.id!="classic")Draw(r,"classic",stretch);return;}
            // Fits a 1:1.4 card inside r and centers it. Example: a 100×200 rect gives
            // z=min(200,140)=140, so the card is 100×140.
            if(!stretch){float z=Mathf.Min(r.height,r.width*1.4f);r=new(r.center.x-z/2.8f,r.center.y-z/2,z/1.4f,z);}
            if(!b.animated){MacInterface.DrawTexture(r,b.image,ScaleMode.StretchToFill,true);return;}
            int f=Mathf.FloorToInt(Time.unscaledTime*16)%64;
            MacInterface.DrawTextureWithTexCoords(r,b.image,new((f%8+.004f)/8,(7-f/8+.004f)/8,.124f,.124f));
        }
    }
}
