/// <summary>
/// Holds the module name FMVLI as a compile-time string constant.
/// </summary>
internal struct Defines
{
    public const string ModuleName = "FMVLI";
}
