/*
 * Declares a contract returning a version number and a build number, both as strings.
 */
namespace Valbedor
{
    public interface IDependencyVersionNumber
    {
        string GetVersionNumber();
        string GetBuildNumber();
    }
}
