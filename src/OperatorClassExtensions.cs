/*
 * Extension method that turns an OperatorClass into an uppercase label, returning "UNKNOWN" for
 * any value without its own case.
 */
using UnityEngine;

public static class OperatorClassExtensions
{
    public static string ToDisplayString(this OperatorClass opClass)
    {
        switch (opClass)
        {
            case OperatorClass.Breacher: return "BREACHER";
            case OperatorClass.Trooper: return "TROOPER";
            case OperatorClass.Overwatch: return "OVERWATCH";
            case OperatorClass.Gunner: return "GUNNER";
            default: return "UNKNOWN";
        }
    }
}
