// Stand-in for the game: the stormy weather (StormyWeather). Every couple of seconds it lists the
// metal items lying about; lightning aims at the first of them that is not inside the facility.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StormyWeather : MonoBehaviour
{
    public List<GrabbableObject> metalObjects = new List<GrabbableObject>();
    public GrabbableObject targetingMetalObject;
    public GrabbableObject setStaticGrabbableObject;

    private float nextLook;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        targetingMetalObject = null;
        foreach (GrabbableObject item in metalObjects)
        {
            if (item != null && !item.isInFactory && !item.isHeld)
            {
                targetingMetalObject = item;
                break;
            }
        }
        if (Time.time < nextLook)
        {
            return;
        }
        nextLook = Time.time + 2f;
        metalObjects.Clear();
        foreach (GrabbableObject item in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (item.itemProperties != null && item.itemProperties.isConductiveMetal)
            {
                metalObjects.Add(item);
            }
        }
    }
}
