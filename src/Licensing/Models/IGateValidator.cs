namespace TorteFen.Licensing.Models;

internal interface IGateValidator
{
    bool IsValid(int featureFlag);
}
