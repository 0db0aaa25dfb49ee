/*
 * Holds a closet rail's root transform together with the colliders that belong to it, both fixed
 * at construction.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BagOfHolding
{
    /// The closet rail's contents, with their colliders.
    internal sealed class HomeWardrobe
    {
        public readonly Transform Root;
        public readonly List<Collider> Colliders;
        public HomeWardrobe(Transform root, List<Collider> colliders)
        {
            Root = root;
            Colliders = colliders;
        }
    }
}
