/*
 * Declares the enum types nested in the partial EnemyAI network behaviour: temperament, tier,
 * movement, fire pattern, action state and combat role, plus two private sets, car-ambush style
 * and tactical maneuver, that only EnemyAI's own code can use.
 */
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;

public partial class EnemyAI : NetworkBehaviour
{
    public enum AIState { Peaceful, Aggressor, Ambusher, Trickster, Kamikaze }
    public enum EnemyTier { Tier1_Scavenger, Tier2_Mercenary, Tier3_Elite }
    public enum MovementModifier { Normal, Jumper }
    public enum FirePattern { Single, Burst, Auto }
    public enum ActionState { Seated, Exiting, Combat, Prone, Dead, Traversing, Throwing, Healing, Searching }
    
    /// <summary>
    /// Each role has an explicit integer, so a stored or cast number keeps meaning the same role if
    /// members are reordered.
    /// </summary>
    public enum CombatRole 
    { 
        Civilian = 0,
        Breacher_Rusher = 1,
        Heavy_Suppressor = 2, 
        Ghost_Flanker = 3, 
        Marksman_Sniper = 4,
        Grenadier_Demo = 5,
        Stalker_Ambusher = 6,
        Riot_Tactician = 7,
        Kamikaze_Bomber = 8
    }

    private enum CarAmbushStyle
    {
        StandardWatch,      
        SneakyBackstabber,  
        CloseTrap,          
        Opportunist         
    }

    private enum TacticalManeuver
    {
        AdvanceOrFlank,     
        CombatStrafe,       
        AggressivePush,     
        MoveToCover,        
        HideInCover,        
        PeekFromCover,      
        HoldCornerAngle,    
        InvestigateLKP      
    }
}
