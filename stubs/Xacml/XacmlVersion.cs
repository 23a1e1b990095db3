// Stand-in for the Lagash XACML library (Lagash.Xacml.Core): only what PolicyHelper and
// AdministrativeFunctions use.
namespace Lagash.Xacml.Core
{
    /// <summary>
    /// The XACML versions a document or element is written for.
    /// </summary>
    public enum XacmlVersion
    {
        Version10,
        Version11,
        Version20
    }
}
