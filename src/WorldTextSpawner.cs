using UnityEngine;

/// <summary>
/// Composant des prefabs de textes flottants. TraumaManager le retire des textes de peur qu'il fait
/// apparaître, pour être seul à écrire leur texte.
/// </summary>
public class WorldTextSpawner : MonoBehaviour
{
}
