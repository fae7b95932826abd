/*
 * Switches a building between inside and outside views: each tent is told the mode, exterior
 * objects stay active only outside, and interior objects stay active only inside.
 */
using UnityEngine;

namespace FieldHospital;

public class BuildingRenderer : MonoBehaviour
{
    [SerializeField] private TentBlendState[] tents;
    [SerializeField] private GameObject[] exteriors;
    [SerializeField] private GameObject[] interiors;
    
    public void SetState(bool isInside)
    {
        foreach (var tentState in tents)
            tentState.SetInside(isInside);
        foreach (var exterior in exteriors)
            exterior.SetActive(!isInside);
        foreach (var interior in interiors)
            interior.SetActive(isInside);
    }
}
