using UnityEngine;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        private static float OppositeWallX => 2.5f;

        /// <summary>The room's furniture: a stool with a radio, and a chair.</summary>
        private void BuildFurniture(GameObject room, int cell, int layer)
        {
            // Materials are made first, then both builders run with the same room, cell and layer.
            EnsureFurnitureMaterials();
            BuildStoolAndRadio(room, cell, layer);
            BuildChair(room, cell, layer);
        }
    }
}
