/*
 * Attachment slot kinds that a weapon lists in its availableSlots.
 */
using UnityEngine;

public enum AttachmentArchetype
{
    None,
    Sight,
    Grip,
    Muzzle,
    Stock,
    Laser
}
