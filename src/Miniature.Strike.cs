/*
 * What a strike moves on a figure. Position places the figure, lifted by Bob, and reads back the
 * centre of its unit's tile, where a strike's recovery returns it. body is the figure's skinned
 * mesh; render holds every renderer that draws the body's material, which the strike tints
 * from BaseColor, the body's resting colour, and back.
 */
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class Miniature : MonoBehaviour
    {
        /// <summary>
        /// Height in world units added to every Position the figure is given; 0 at rest.
        /// </summary>
        internal float Bob;
        internal Vector3 Position
        {
            get => Arena.Point(Unit.Tile);
            set => transform.position = value + Vector3.up * Bob;
        }
        internal Renderer body => GetComponentInChildren<SkinnedMeshRenderer>();
        internal Renderer[] render => GetComponentsInChildren<Renderer>().Where(r => r.sharedMaterial == body.sharedMaterial).ToArray();
        internal Color BaseColor => body.sharedMaterial.color;
    }
}
