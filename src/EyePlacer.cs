/*
 * Holds the eye prefab list and placement settings, and keeps a record of placed eyes grouped by
 * the surface object each eye sits on. Callers get a surface's group through GetOrCreateGroup and
 * add eyes to it, while TotalEyeCount reports how many recorded eyes still exist. Both methods
 * prune destroyed entries as a side effect, so the stored lists shrink whenever they are called.
 */
using UnityEngine;
using System.Collections.Generic;

public class EyePlacer : MonoBehaviour
{
    [Header("Prefabs d'Yeux")]
    [Tooltip("Liste de prefabs d'yeux disponibles pour le placement")]
    public List<GameObject> eyePrefabs = new List<GameObject>();

    [Header("Réglages de Placement")]
    [Tooltip("Index du prefab actuellement sélectionné dans la liste")]
    public int selectedPrefabIndex = 0;

    [Tooltip("Décalage de l'œil par rapport à la surface")]
    public float surfaceOffset = -0.01f;

    [Tooltip("Échelle minimale des yeux posés")]
    public Vector3 minEyeScale = new Vector3(25f, 25f, 25f);

    [Tooltip("Échelle maximale des yeux posés")]
    public Vector3 maxEyeScale = new Vector3(50f, 50f, 50f);

    [Tooltip("Rotation additionnelle locale après alignement à la normale (en degrés)")]
    public Vector3 additionalRotation = Vector3.zero;

    [Tooltip("Rendre les yeux posés enfants du maillage sur lequel ils sont posés")]
    public bool parentToSurface = true;

    [Header("Yeux Posés (Groupés par Surface)")]
    public List<SurfaceGroup> surfaceGroups = new List<SurfaceGroup>();

    [System.Serializable]
    public class SurfaceGroup
    {
        public string surfaceName;
        public GameObject surfaceObject;
        public List<GameObject> eyes = new List<GameObject>();
    }

    public SurfaceGroup GetOrCreateGroup(GameObject surfaceObj)
    {
        // Clean up empty groups for destroyed surfaces
        surfaceGroups.RemoveAll(g => g.surfaceObject == null && (g.eyes == null || g.eyes.TrueForAll(e => e == null)));

        foreach (var group in surfaceGroups)
        {
            if (group.surfaceObject == surfaceObj) return group;
        }

        // No match was found, so a new group is appended, named after the surface at the time of
        // creation.
        var newGroup = new SurfaceGroup
        {
            surfaceName = surfaceObj.name,
            surfaceObject = surfaceObj,
            eyes = new List<GameObject>()
        };
        surfaceGroups.Add(newGroup);
        return newGroup;
    }

    public int TotalEyeCount()
    {
        int total = 0;
        foreach (var group in surfaceGroups)
        {
            if (group.eyes != null)
            {
                // Counting also removes destroyed eyes from each list, so this call changes the
                // stored groups; a group with a null list adds zero.
                group.eyes.RemoveAll(e => e == null);
                total += group.eyes.Count;
            }
        }
        return total;
    }
}
