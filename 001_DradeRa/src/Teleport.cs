/*
 * Keeps the cave and return destination names for an entrance, readable through properties and
 * replaceable by ConfigureEntry.
 */
using UnityEngine;

// Holds the destination names for a cave entrance and its return point.
public class Teleport : MonoBehaviour
{
    [SerializeField] private string caveDestinationName = "GreatCrystal_01_a";
    [SerializeField] private string mainReturnDestinationName = "GreatCrystal_02_a";

    public string CaveDestinationName => caveDestinationName;
    public string MainReturnDestinationName => mainReturnDestinationName;

    public void ConfigureEntry(string caveDestination, string returnDestination)
    {
        // Null, empty or whitespace input falls back to the field defaults, so ConfigureEntry(" ",
        // "X") yields cave "GreatCrystal_01_a" and return "X".
        caveDestinationName = string.IsNullOrWhiteSpace(caveDestination) ? "GreatCrystal_01_a" : caveDestination;
        mainReturnDestinationName = string.IsNullOrWhiteSpace(returnDestination) ? "GreatCrystal_02_a" : returnDestination;
    }
}
