/// <summary>
/// The four operator classes: Breacher, Trooper, Overwatch and Gunner.
/// </summary>
public enum OperatorClass
{
    Breacher,
    Trooper,
    Overwatch,
    Gunner
}
