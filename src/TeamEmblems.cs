/*
 * Draws a trait emblem into a rectangle. Swarm and Hive Mind use textures of their own, the first
 * twelve keys use a four-by-three grid, and the cosmic traits use a three-by-two grid. Textures
 * load lazily and are cached. Unknown traits draw nothing.
 */
using System;
using UnityEngine;

namespace Valrerex {
    internal static class TeamEmblems {
        internal static readonly string[] Keys = { "vanguard","marksman","siege","mage","brawler","support","swarm","stationary",
            "fire","water","earth","electric","astral","celestial","hivemind","quantum","titanforge" };
        static readonly string[] cosmicKeys = { "Astral","Celestial","Hive Mind","Quantum","Titanforge" };
        static Texture2D atlas, cosmic, swarm, hive;
        internal static void Draw(Rect rect,string trait) {
            if (string.Equals(trait,"Swarm",StringComparison.OrdinalIgnoreCase)) {
                if (!swarm) swarm=Resources.Load<Texture2D>("Avatars/swarm");
                // If the texture is missing, drawing falls through to the atlas lookup.
                if (swarm) { MacInterface.DrawTexture(rect,swarm,ScaleMode.ScaleToFit,true); return; }
            }
            if (string.Equals(trait,"Hive Mind",StringComparison.OrdinalIgnoreCase)||
                string.Equals(trait,"hivemind",StringComparison.OrdinalIgnoreCase)) {
                if (!hive) hive=Resources.Load<Texture2D>("Avatars/hivemind");
                if (hive) { MacInterface.DrawTexture(rect,hive,ScaleMode.ScaleToFit,true); return; }
            }
            int i=Array.FindIndex(Keys,k=>string.Equals(k,trait,StringComparison.OrdinalIgnoreCase));
            if (i<0||i>=12) {
                // Cosmic keys, index 12 and up, are mapped to display names and then looked up
                // again. Example: quantum maps to index 3, the bottom-left cell.
                if (i>=12) trait=cosmicKeys[i-12];
                i=Array.FindIndex(cosmicKeys,k=>string.Equals(k,trait,StringComparison.OrdinalIgnoreCase));
                if (i<0) return;
                if (!cosmic) cosmic=Resources.Load<Texture2D>("Avatars/Cosmic");
                if (cosmic) MacInterface.DrawTextureWithTexCoords(rect,cosmic,new Rect(i%3/3f,i<3?.5f:0,1f/3,.5f));
                return;
            }
            if (!atlas) atlas=Resources.Load<Texture2D>("Avatars/Teams");
            if (!atlas) return;
            // Example: mage, index 3, has left 1088, top 1 and bottom 357, normalized by 1448 and
            // 1086 with v flipped.
            float left=i%4*362+2, top=i<4?1:i<8?363:722, bottom=i<4?357:i<8?717:1079;
            MacInterface.DrawTextureWithTexCoords(rect,atlas,new Rect(left/1448,1-bottom/1086,358/1448f,(bottom-top)/1086f));
        }
    }
}
