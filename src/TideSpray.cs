/*
 * Adds a mesh-particle spray cone and sets its emission each frame from LeafRate.
 */
using UnityEngine;

namespace Valrerex {
    public sealed class TideSpray : MonoBehaviour {
        ParticleSystem spray;
        public void Bind(Material glint,float width) {
            spray=gameObject.AddComponent<ParticleSystem>();
            // Halting and clearing means playback starts only after configuration.
            spray.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=spray.main; main.prewarm=true; main.maxParticles=84;
            main.startLifetime=new ParticleSystem.MinMaxCurve(.18f,.51f);
            main.startSpeed=new ParticleSystem.MinMaxCurve(.51f,2.21f);
            main.gravityModifier=.87f;
            main.startSize=new ParticleSystem.MinMaxCurve(.008f,.034f);
            var shape=spray.shape; shape.shapeType=ParticleSystemShapeType.Cone; shape.rotation=new Vector3(-90,0,0); shape.radius=width; shape.angle=57;
            var size=spray.sizeOverLifetime; size.enabled=true;
            // Particles shrink smoothly to zero size over their lifetime.
            size.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.EaseInOut(0,1,1,0));
            var r=GetComponent<ParticleSystemRenderer>(); r.renderMode=ParticleSystemRenderMode.Mesh;
            r.mesh=Forge.Gem; r.sharedMaterial=glint; r.receiveShadows=false; r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            // Emission is set before Play.
            Update();
            spray.Play();
        }
        /// <summary>
        /// Emission is written only when the rate changes, and −1 forces the first write. Example:
        /// LeafRate .5 gives 57.5 per second.
        /// </summary>
        float rate=-1; void Update() { float rate=CourtSettings.LeafRate*115f; if (rate==this.rate) return; this.rate=rate; var emit=spray.emission; emit.rateOverTime=rate; }
    }
}
