/*
 * Serializable pairing of an item with its count for inspector editing.
 */
using UnityEngine;

[System.Serializable]
public class LoadoutItemEntry
{
    public ItemData itemData;
    public int quantity;
}
